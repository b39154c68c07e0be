/*
 * Builds one page of lists from a parsed JSON object. TwitterLists reads the numeric cursors and
 * passes each element of the lists array to TwitterList, which copies known keys into public
 * fields. In both constructors a null JSON value skips its key, so the field keeps its default.
 * Unknown keys, id_str and the string cursors are ignored.
 */
using System;
using System.Collections.Generic;

namespace MISAZO.Utility
{
  ///<summary>プロパティ <see href="http://dev.twitter.com/pages/api_data_format_lists">lists<see>へのアクセスによって返される
  ///リスト集合です</summary>
  public class TwitterLists
  {
    /// <summary>
    /// Lists is already created by its field initializer when this body runs, so an empty lists
    /// array just leaves it empty.
    /// </summary>
    public TwitterLists(MISAZO.JsonParser.JsonObject tag)
    {
      foreach (KeyValuePair<string, MISAZO.JsonParser.JsonItem> i in tag.ObjectEx)
      {
        if (i.Value.Kind != MISAZO.JsonParser.JsonKind.Null)
          switch (i.Key)
          {
            case "next_cursor":
              NextCursor = i.Value.Long;
              break;
            case "next_cursor_str":
              break;
            case "previous_cursor":
              PreviousCursor = i.Value.Long;
              break;
            case "previous_cursor_str":
              break;
            case "lists":
              foreach (MISAZO.JsonParser.JsonItem item in i.Value.Array)
                Lists.Add(new TwitterList(item as MISAZO.JsonParser.JsonObject));
              break;
          }
      }
    }

    public long NextCursor;
    public long PreviousCursor;
    public List<TwitterList> Lists = new List<TwitterList>();
  }

  public class TwitterList
  {
    /// <summary>
    /// Unknown is the first member and so the default value, so a list whose mode key is absent or
    /// null also reports Unknown.
    /// </summary>
    public enum ModeKind
    {
      Unknown,  ///<summary>不明なキーです</summary>
      Public,   ///<summary>パブリックなリストを示すキーです</summary>
      Private,  ///<summary>プライベートなリストを示すキーです</summary>
    }

    public TwitterList(MISAZO.JsonParser.JsonObject tag)
    {
      foreach (KeyValuePair<string,MISAZO.JsonParser.JsonItem> i in tag.ObjectEx)
      {
        if (i.Value.Kind != MISAZO.JsonParser.JsonKind.Null)
          switch (i.Key)
          {
            case "id":
              Id = i.Value.Long;
              break;
            case "name":
              Name = i.Value.String;
              break;
            case "full_name":
              FullName = i.Value.String;
              break;
            case "slug":
              Slug = i.Value.String;
              break;
            case "description":
              Description = i.Value.String;
              break;
            case "subscriber_count":
              SubscriberCount = i.Value.Int;
              break;
            case "member_count":
              MemberCount = i.Value.Int;
              break;
            case "uri":
              Uri = i.Value.String;
              break;
            case "following":
              Following = i.Value.Bool;
              break;
            case "mode":
              // The match is exact, so any string other than public or private (for example
              // "Public" in capitals) maps to Unknown.
              switch (i.Value.String)
              {
                case "public":
                  Mode = ModeKind.Public;
                  break;
                case "private":
                  Mode = ModeKind.Private;
                  break;
                default:
                  Mode = ModeKind.Unknown;
                  break;
              }
              break;
            case "user":
              // A user object that throws while being parsed is dropped. User then stays null,
              // while the remaining keys are still read.
              try
              {
                User = new TwitterUser(i.Value as MISAZO.JsonParser.JsonObject);
              }
              catch (Exception)
              {
              }
              break;
            case "id_str":
              break;
          }
      }
    }

    public long Id;
    public string Name;
    public string FullName;
    public string Slug;
    public string Description;
    public int SubscriberCount;
    public int MemberCount;
    public bool Following;
    public string Uri;
    public ModeKind Mode;
    public TwitterUser User;
  }
}
