/*
 * Builds a user ID list from a parsed JSON object: the constructor walks every key, takes the
 * numeric next and previous cursors and appends each entry of the ids array, ignoring the string
 * cursors, unknown keys and null values.
 */
using System;
using System.Collections.Generic;

namespace MISAZO.Utility
{
  ///<summary>プロパティ <see href="http://dev.twitter.com/pages/api_data_format_friendsfollowers">friends,printfollowers<see>へのアクセスによって返される
  ///ユーザIDリストです</summary>
  public class TwitterIdList
  {
    /// <summary>
    /// Null-valued keys are skipped, so a missing or null cursor stays 0 and Ids stays empty.
    /// </summary>
    public TwitterIdList(MISAZO.JsonParser.JsonObject tag)
    {
      foreach (KeyValuePair<string,MISAZO.JsonParser.JsonItem> i in tag.ObjectEx)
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
            case "ids":
              foreach (MISAZO.JsonParser.JsonItem item in i.Value.Array)
                Ids.Add(item.Long);
              break;
          }
      }
    }

    public long NextCursor;
    public long PreviousCursor;
    /// <summary>
    /// Initialised before the constructor body runs, so Ids.Add there never meets a null list.
    /// </summary>
    public List<long> Ids = new List<long>();
  }
}
