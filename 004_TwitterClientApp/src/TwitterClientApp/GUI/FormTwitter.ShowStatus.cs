using System;
using System.Collections.Generic;
using System.Media;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using TwitterClientApp.Model;
using TwitterClientApp.Plugin;
using MISAZO.BouyomiChanApp;
using MISAZO.Controls;
using MISAZO.Utility;
using MISAZO.ObjectDB;
using MISAZO.IEController;
using AxSHDocVw;

namespace TwitterClientApp.GUI
{
  public sealed partial class FormTwitter : Form
  {
    /// <summary>
    /// Marks the status as opened if asked, then rebuilds the detail pane unless this exact status
    /// is already shown. Any exception is logged and swallowed. If it is thrown before the end,
    /// _NowViewOdbStatus is not updated, so the next call for the same status renders again.
    /// </summary>
    internal void ShowStatus(OdbStatus os, bool setOpened)
    {
      try
      {
        //webBrowserスクロール位置を変更するもの
        bool reload = _BrowserNeedReloadNext;
        _BrowserNeedReloadNext = false;
        webBrowser.ScrollTop = 0; //先頭に上げる

        // Opening runs even when the status is already on screen, because the equality check comes
        // after. The row is pinned to its current height before OpenStatus and restyled
        // afterwards.
        if (!os.Opened)
        {
          if (setOpened)
          {
            DataGridViewRow row = null;
            _RowStatusDic.TryGetValue(os.Id, out row);
            if (row != null) { row.MinimumHeight = row.Height; }
            _Client.OpenStatus(os);
            if (row != null) { SetCellStyle(row); }
          }
        }
        //表示済みのステータスは表示しない
        //※ユーザ、返信は取得しなおしたい場合もあるのでOpenは処理に関係しない
        if (os != _NowViewOdbStatus)
        {
          // Receives the cached reply-target status when InReplyToStatusId is found in StatusDic.
          OdbStatus os2 = null;
          OdbUser ou = os.User;

          //情報の切り替え
          var urls = new HashSetEx<string>();

          //返信元
          string reply1HeadHtml = null;
          string reply1HeadStyle = null;
          string reply1Html = null;
          string reply1Style = null;

          // InReplyToStatusId 0 means the status is not a reply. In that case the first section
          // shows the retweet source, or is hidden when there is none.
          if (os.InReplyToStatusId == 0)
          {
            if (os.RetweetedStatus != null)
            {
              reply1HeadHtml = "選択中のツイートのリツイート先";
              reply1HeadStyle = "";
              // The selected status's Id is passed along with the retweet source, unlike the
              // reply-target call below, which passes 0.
              reply1Html = CreateTableTag(os.RetweetedStatus, true, setOpened, 0, os.Id, webBrowser.Browser, urls);
              reply1Style = "";
            }
            else
            {
              reply1HeadStyle = "display:none;";
              reply1Style = "display:none;";
            }
          }
          else
          {
            // The reply target is only rendered when it is already cached locally; nothing is
            // fetched here.
            if (_Client.StatusDic.TryGetValue(os.InReplyToStatusId, out os2))
            {
              reply1HeadHtml = "選択中のツイートの返信先";
              reply1HeadStyle = "";
              reply1Html = CreateTableTag(os2, true, setOpened, 0, 0, webBrowser.Browser, urls);
              reply1Style = "";
            }
            else
            {
              reply1HeadHtml = "選択中のツイートの返信先 ： " + HttpUtility.HtmlEncode(os.InReplyToScreenName) + " - " + os.InReplyToStatusId;
              reply1HeadStyle = "";
              reply1Html = "<a href='cmd://getres@null' title='このツイートを取得します'>取得する</a>";
              reply1Style = "";
            }
          }

          //本文
          string messageHeadHtml = "選択中のツイート"
            + (os.FullInformation ? "" : " <a href='cmd://getfull@" + os.Id.ToString()
            + "' title='ツイートの全文を取得します。（キーワード検索等の結果は一部情報が不足しています）'>[FULL取得]</a>");
          string messageHeadStyle = "";
          string messageHtml = CreateTableTag(os, false, setOpened, 0, 0, webBrowser.Browser, urls);
          string messageStyle = "";

          //返信先
          string reply2HeadHtml = null;
          string reply2HeadStyle = null;
          string reply2Html = null;
          string reply2Style = null;

          // ReplyStatusDic maps a status id to the statuses that point at it. Those include both
          // replies and retweets, which are separated below.
          List<OdbStatus> replyOses = new List<OdbStatus>();
          List<OdbStatus> retweetOses = new List<OdbStatus>();
          OdbCollection<OdbStatus> osc;
          if (_Client.ReplyStatusDic.TryGetValue(os.Id, out osc))
          {
            // foreach keeps enumerating the original collection even though osc is reassigned by
            // the TryGetValue inside the loop.
            foreach (var osTmp in osc)
            {
              //リツイートの判定はなるべく厳密に
              if (osTmp.RetweetedStatus != null && osTmp.RetweetedStatus.Id == os.Id)
              {
                retweetOses.Add(osTmp);
                if (_Client.ReplyStatusDic.TryGetValue(osTmp.Id, out osc))
                {
                  // A retweet is listed among the replies only when other statuses in turn point
                  // at that retweet.
                  replyOses.Add(osTmp);
                }
              }
              else
              {
                replyOses.Add(osTmp);
              }
            }
          }

          if (replyOses.Count > 0)
          {
            // Replies are listed in ascending Id order.
            replyOses.Sort((a, b) => { return a.Id.CompareTo(b.Id); });
            reply2HeadHtml = "選択中のツイートに対する返信";
            reply2HeadStyle = "";
            StringBuilder sb = new StringBuilder();
            foreach (var osTmp in replyOses)
            {
              // The separator goes between entries, not before the first: three replies give two
              // <hr> lines.
              if (sb.Length > 0) { sb.AppendLine("<hr>"); }
              // Each reply is rendered with 10 as the fourth argument, where the main and
              // reply-target blocks pass 0.
              sb.AppendLine(CreateTableTag(osTmp, true, setOpened, 10, 0, webBrowser.Browser, urls));
            }
            reply2Html = sb.ToString();
            reply2Style = "";
          }
          else
          {
            reply2HeadStyle = "display:none;";
            reply2Style = "display:none;";
          }

          //ユーザ情報
          StringBuilder userSb = new StringBuilder();
          {
            // The additional variable starts as null and is passed both in and out. The div below
            // is written only if ConvertToHtml hands back preview markup.
            string additional = null;
            string sAdditionalTagId = null;
            if (ou.Description != null)
            {
              userSb.AppendLine(
                  ConvertToHtml(
                      ou.Description,
                      UrlExpandExtensionView.Profile,
                      _Setting.ExpandShortenUrlOnBrowse,
                      webBrowser.Browser,
                      urls,
                      additional,
                      out additional,
                      out sAdditionalTagId
                  )
              );
            }
            if (additional != null)
            {
              userSb.AppendLine(string.Format(
                  "<div class='additional' id='{0}'>{1}</div>",
                  sAdditionalTagId,
                  additional));
            }
          }
          StringBuilder pSb = new StringBuilder();
          // Each profile row is added only when its field is non-empty, and all values are
          // HTML-encoded before insertion.
          if (!string.IsNullOrEmpty(ou.Name))
            pSb.AppendLine("<tr><td>名前</td><td>" + HttpUtility.HtmlEncode(ou.Name) + "</td></tr>");
          if (!string.IsNullOrEmpty(ou.ScreenName))
            pSb.AppendLine("<tr><td>スクリーンネーム</td><td>" + HttpUtility.HtmlEncode(ou.ScreenName) + "</td></tr>");
          if (!string.IsNullOrEmpty(ou.Location))
            pSb.AppendLine("<tr><td>現在地</td><td>" + HttpUtility.HtmlEncode(ou.Location) + "</td></tr>");
          if (!string.IsNullOrEmpty(ou.TimeZone))
            pSb.AppendLine("<tr><td>タイムゾーン</td><td>" + HttpUtility.HtmlEncode(ou.TimeZone) + "</td></tr>");
          if (!string.IsNullOrEmpty(ou.Lang))
            pSb.AppendLine("<tr><td>言語</td><td>" + HttpUtility.HtmlEncode(ou.Lang) + "</td></tr>");
          // DateTime.MinValue is treated as "no date", so the registration row is skipped.
          if (ou.CreatedAt != DateTime.MinValue)
            pSb.AppendLine("<tr><td>登録日</td><td>" + ou.CreatedAt.ToString("yyyy/MM/dd") + "</td></tr>");
          if (ou.Id != 0)
            pSb.AppendLine("<tr><td>ID</td><td>" + ou.Id.ToString() + "</td></tr>");
          if (!string.IsNullOrEmpty(ou.Url))
          {
            Uri userUri;
            // Only absolute http or https URLs become clickable. Anything else, such as a
            // javascript: or relative value, is shown as encoded text.
            if (Uri.TryCreate(ou.Url, UriKind.Absolute, out userUri)
              && (userUri.Scheme == Uri.UriSchemeHttp || userUri.Scheme == Uri.UriSchemeHttps))
              pSb.AppendLine("<tr><td>URL</td><td><a href='" + HttpUtility.HtmlEncode(ou.Url) + "' target='_blank'>" + HttpUtility.HtmlEncode(ou.Url) + "</a></td></tr>");
            else
              pSb.AppendLine("<tr><td>URL</td><td>" + HttpUtility.HtmlEncode(ou.Url) + "</td></tr>");
          }
          // Each table is emitted only when it has at least one row, so a user with no profile
          // fields produces no empty table.
          if (pSb.Length > 0) { userSb.AppendLine("<table class=information border=1 cellspacing=0 cellpadding=2 align=center>"); userSb.AppendLine("<tr><th width=100></th><th width=*></th></tr>"); userSb.AppendLine(pSb.ToString()); userSb.AppendLine("</table>"); }
          StringBuilder nSb = new StringBuilder();
          // -1 marks an unknown count. A count of 0 still shows as a row.
          if (ou.FriendsCount > -1)
            nSb.AppendLine("<tr><td>フォローしてる</td><td>" + ou.FriendsCount + "</td></tr>");
          if (ou.FollowersCount > -1)
            nSb.AppendLine("<tr><td>フォローされてる</td><td>" + ou.FollowersCount + "</td></tr>");
          if (ou.ListedCount > -1)
            nSb.AppendLine("<tr><td>リストされてる</td><td>" + ou.ListedCount + "</td></tr>");
          if (ou.StatusesCount > -1)
            nSb.AppendLine("<tr><td>投稿数</td><td>" + ou.StatusesCount + "</td></tr>");
          if (ou.FavouritesCount > -1)
            nSb.AppendLine("<tr><td>お気に入り登録数</td><td>" + ou.FavouritesCount + "</td></tr>");
          if (nSb.Length > 0) { userSb.AppendLine("<table class=information border=1 cellspacing=0 cellpadding=2 align=center>"); userSb.AppendLine("<tr><th width=100></th><th width=*></th></tr>"); userSb.AppendLine(nSb.ToString()); userSb.AppendLine("</table>"); }
          StringBuilder etcSb = new StringBuilder();
          if (ou.ContributorsEnabled)
            etcSb.AppendLine("<tr><td>Contributors</td><td>true</td></tr>");
          if (ou.Protected)
            etcSb.AppendLine("<tr><td>Protected</td><td>true</td></tr>");
          if (ou.Notifications)
            etcSb.AppendLine("<tr><td>Notifications</td><td>true</td></tr>");
          if (ou.Verified)
            etcSb.AppendLine("<tr><td>Verified</td><td>true</td></tr>");
          if (etcSb.Length > 0) { userSb.AppendLine("<table class=information border=1 cellspacing=0 cellpadding=2 align=center>"); userSb.AppendLine("<tr><th width=100></th><th width=*></th></tr>"); userSb.AppendLine(etcSb.ToString()); userSb.AppendLine("</table>"); }
          string userHeadHtml = null;
          string userHeadStyle = null;
          string userHtml = null;
          string userStyle = null;
          // The user section is hidden when there is no content or when the user Id is 0, even if
          // some text was gathered.
          if (userSb.Length > 0 && ou.Id != 0)
          {
            userHeadHtml = "ユーザ情報";
            userHeadStyle = "";
            userHtml = userSb.ToString();
            userStyle = "";
          }
          else
          {
            userHeadStyle = "display:none;";
            userStyle = "display:none;";
          }

          //その他
          StringBuilder osSb = new StringBuilder();
          StringBuilder osSb2 = new StringBuilder();
          if (os.Id != 0)
            osSb2.AppendLine("<tr><td>StatusId</td><td>" + os.Id + "</td></tr>");
          if (!string.IsNullOrEmpty(os.InReplyToScreenName))
            osSb2.AppendLine("<tr><td>InReplyToScreenName</td><td>" + HttpUtility.HtmlEncode(os.InReplyToScreenName) + "</td></tr>");
          if (os.InReplyToUserId != 0)
            osSb2.AppendLine("<tr><td>InReplyToUserId</td><td>" + os.InReplyToUserId + "</td></tr>");
          if (os.InReplyToStatusId != 0)
            osSb2.AppendLine("<tr><td>InReplyToStatusId</td><td>" + os.InReplyToStatusId + "</td></tr>");
          // Geo is shown when either coordinate is non-zero, formatted with eight decimals. For
          // example, 35.5 becomes 35.50000000.
          if (os.GeoX != 0 || os.GeoY != 0)
            osSb2.AppendLine("<tr><td>Geo</td><td>" + os.GeoX.ToString("F8") + " , " + os.GeoY.ToString("F8") + "</td></tr>");
          if (osSb2.Length > 0) { osSb.AppendLine("<table class=information border=1 cellspacing=0 cellpadding=2 align=center>"); osSb.AppendLine("<tr><th width=100></th><th width=*></th></tr>"); osSb.AppendLine(osSb2.ToString()); osSb.AppendLine("</table>"); }
          string otherHeadHtml = null;
          string otherHeadStyle = null;
          string otherHtml = null;
          string otherStyle = null;
          // osSb is empty only when none of the rows above applied, for example a status with Id 0
          // and no reply or geo data.
          if (osSb.Length > 0)
          {
            otherHeadHtml = "その他";
            otherHeadStyle = "";
            otherHtml = osSb.ToString();
            otherStyle = "";
          }
          else
          {
            otherHeadStyle = "display:none;";
            otherStyle = "display:none;";
          }

          //本文を表示
          lock (_IESync)
          {
            // Each element is looked up by its fixed id in the page template, updated, and its COM
            // DOM object released immediately, so no wrapper survives the call.
            MethodInvoker action = () =>
             {
               HtmlElement he;
               he = _IE.Document.GetElementById("message_head"); he.InnerHtml = messageHeadHtml; he.Style = messageHeadStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("message"); he.InnerHtml = messageHtml; he.Style = messageStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("reply1_head"); he.InnerHtml = reply1HeadHtml; he.Style = reply1HeadStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("reply1"); he.InnerHtml = reply1Html; he.Style = reply1Style; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("reply2_head"); he.InnerHtml = reply2HeadHtml; he.Style = reply2HeadStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("reply2"); he.InnerHtml = reply2Html; he.Style = reply2Style; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("user_head"); he.InnerHtml = userHeadHtml; he.Style = userHeadStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("user"); he.InnerHtml = userHtml; he.Style = userStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("other_head"); he.InnerHtml = otherHeadHtml; he.Style = otherHeadStyle; Marshal.ReleaseComObject(he.DomElement);
               he = _IE.Document.GetElementById("other"); he.InnerHtml = otherHtml; he.Style = otherStyle; Marshal.ReleaseComObject(he.DomElement);
               he = null;
               // _TagElement holds the page's "time" element across calls. The previous one is
               // released before it is replaced, so only one is held at a time.
               if (_TagElement != null) { Marshal.ReleaseComObject(_TagElement.DomElement); }
               _TagElement = _IE.Document.GetElementById("time");
             };
            // When a reload was requested, the DOM update is passed to InitHtml instead of running
            // directly against the current page.
            if (reload) { InitHtml(null, action); }
            else { action(); }
          }

          //表示完了
          _NowViewOdbStatus = os;
          _NowViewOdbStatusNum++;
          _NowViewOdbDirectMessage = null;
          _NowViewOdbDirectMessageNum++;
        }
      }
      catch (Exception ex)
      {
        Log.Add("ShowStatus", ex.ToString(), LogType.Error);
      }
    }

    /// <summary>
    /// Uses the same open-and-restyle step as ShowStatus, then resets the pane by re-initialising
    /// the page instead of rendering message content. Exceptions outside the invoked lambda are not
    /// caught here.
    /// </summary>
    internal void ShowDirectMessage(OdbDirectMessage od, bool setOpened)
    {
      //webBrowserスクロール位置を変更するもの
      webBrowser.ScrollTop = 0; //先頭に上げる

      if (!od.Opened)
      {
        if (setOpened)
        {
          DataGridViewRow row = null;
          _RowDirectMessageDic.TryGetValue(od.Id, out row);
          if (row != null) { row.MinimumHeight = row.Height; }
          _Client.OpenDirectMessage(od);
          if (row != null) { SetCellStyle(row); }
        }
      }

      //表示済みのステータスは表示しない
      //※ユーザ、返信は取得しなおしたい場合もあるのでOpenは処理に関係しない
      if (od == _NowViewOdbDirectMessage) { return; }

      // InitHtml runs through SmartBeginInvoke, and its own failures are logged under "InitHTML".
      this.SmartBeginInvoke(() =>
      {
        try
        {
          InitHtml(null, null);
        }
        catch (Exception ex)
        {
          Log.Add("InitHTML", ex.ToString(), LogType.Error);
        }
      });

      // Clearing _NowViewOdbStatus makes the next ShowStatus render even the status that was on
      // screen before.
      _NowViewOdbStatus = null;
      _NowViewOdbStatusNum++;
      _NowViewOdbDirectMessage = od;
      _NowViewOdbDirectMessageNum++;
    }

    /// <summary>
    /// Replaces matches of _RegexConvertHtml in sText through a TextHtmlConverter and returns the
    /// HTML. When additionalTagIn is non-null it also returns accumulated preview markup and a div
    /// id to host it. When it is null, both out values are null.
    /// </summary>
    internal string ConvertToHtml(string sText, UrlExpandExtensionView view, bool expandShortenUrl, AxWebBrowser browser, HashSetEx<string> existUrls, string additionalTagIn, out string additionalTagOut, out string additionalTagDivId)
    {
      int countCrLf = 0;
      int countTab = 0;
      StringBuilder sbAdditional = null;
      string sAdditionalTagId = null;
      // The preview buffer exists only when the caller supplies initial markup. Interlocked gives
      // each call a distinct id such as "urladd7", even across threads.
      if (additionalTagIn != null)
      {
        sbAdditional = new StringBuilder(additionalTagIn);
        sAdditionalTagId = "urladd" + Interlocked.Increment(ref _ParallelDelayTagId);
      }

      Dlg<string, string, string, string> func = (url, title, linkText) =>
      {
        // A link whose text equals its URL is treated as having no separate text.
        if (linkText == url) { linkText = null; }
        TwitterClient.UrlAddition addition = null;
        const int imageSize = 20;
        const int wideImageWidth = imageSize*2+5;
        // Expansion needs all three: the setting on, the URL recognised as shortened, and a
        // preview buffer present. The short form is then kept as link text while url becomes the
        // fixed-up target.
        if (expandShortenUrl && TwitterClient.IsShortenedUrl(url, out addition) && sbAdditional != null)
        {
          linkText = url;
          url = TwitterClient.FixedShortenedUrl(url, addition);
          if(url==null){url="";}
          // {0} is replaced with the div id and {1} with the image URL. The template pairs a small
          // loading image with a wider image at the URL, each with a red border.
          string template = @"<img id='{0}' alt='loading' style='border:solid 1px red;' width='" + imageSize + "' height='"+imageSize+"'"
            + @" src='data:image/gif;base64,R0lGODlhFAAUAIAAAP///21t/CH/C05FVFNDQVBFMi4wAwEAAAAh/hpDcmVhdGVkIHdpdGggYWpheGxvYWQuaW5mbwAh+QQJCgABACwAAAAAFAAUAAAChoSPqct9AJyMWnLCpoyyqj6cVwEaYZqkmppsKnptp3qOjMEabvFbuP03v8+J9HáizKfIy+jokhAJ+Ji4AjugolkYt4Kxt7sVSzqcTNk4nkGj5/MbrepAnXI5HV2DJcfy/oAEpoX0g0Pkl6ColrjSMzXZ2AjkGBSoqVkJmqm5gJnYWVlZ+TlJ6ilpmroqmgrT+Xq6+EcomputayuWatSWr+nl7mSn7+BRraeZrPCqDDIAAA7' />"
            + @" <img style='border:solid 1px red' width='" + wideImageWidth + "' height='" + imageSize + "' src='{1}' />&nbsp;";
          string additional = string.Format(template, sAdditionalTagId, url);
          sbAdditional.AppendLine(additional);
        }
        if (Uri.IsWellFormedUriString(url, UriKind.Absolute))
        {
          // For absolute URLs the text is hidden in an HTML comment, so the visible link text is
          // the URL itself.
          if (linkText != null) { linkText = "<!--" + linkText + "-->"; } else { linkText = ""; }
          return "<a href='" + url + "' target='_blank' title='" + title + "'>" + linkText + url + "</a>";
        }
        else
        {
          // Non-absolute URLs are recorded in existUrls and resolved against the service's base
          // address.
          if (existUrls != null) { existUrls.Add(url); }
          Uri tmpUri = new Uri(new Uri("http://twitter.com/"), url);
          if (linkText != null)
          {
            // Text of 41 or more characters is cut to 40 plus "..". For example, 50 characters
            // become 42.
            if (linkText.Length >= 41)
              linkText = linkText.Substring(0, 40) + "..";
            // Text of more than 11 characters starting with "Not Found" gets a Japanese "page does
            // not exist" prefix in place of those 9 characters.
            if (11 < linkText.Length && linkText.Substring(0, 9) == "Not Found")
              linkText = "存在しないページです.." + linkText.Substring(9);
            if (47 < linkText.Length && linkText.Substring(0, 45) == "Sorry, but we couldn't find the page you requested")
              linkText = "存在しないページです.." + linkText.Substring(45);
            if (linkText == "")
              linkText = null;
          }
          // Remaining text follows the URL after a colon, for example "path:title".
          if (linkText != null) { linkText = ":" + linkText; } else { linkText = ""; }
          //外部画像対応
          if (TwitterClient.IsShortenUrl(url) && sbAdditional != null)
          {
              string urlStr;
              // A path starting with '/' uses the resolved absolute form. Any other value is used
              // as written.
              if (url.Length > 0 && url[0] == '/')
                  urlStr = tmpUri.ToString();
              else
                  urlStr = url;

              string additional;
           
              // goo.gl/photos links get a script and an img tag carrying the URL. Every other
              // short URL gets a plain link.
              if (urlStr.Contains("goo.gl/photos"))
              {
                  // goo.gl/photosを含む場合」、画像タグを書き込む
                  additional = string.Format(@"<script src='/plugin_resource/expand_img.js'></script><img class='my-tw-image' alt='{0}' url='{0}'/>", urlStr);
              }
              else
              {
                  // 含まない場合、リンクを生成する。
                  additional = string.Format(@"<a href='{0}' target='_blank' title='{0}'>{0}</a>", urlStr);
              }
              sbAdditional.AppendLine(additional);
          }

          return "<a href='" + tmpUri.ToString() + "' target='_blank'>" + url + linkText + "</a>";
        }
      };

      // The converter receives copies of the local state. The values it accumulates are read back
      // below.
      var converter = new TextHtmlConverter { countCrLf = countCrLf, countTab = countTab, sbAdditional = sbAdditional, sAdditionalTagId = sAdditionalTagId,
        Owner = this, view = view, expandShortenUrl = expandShortenUrl, browser = browser, existUrls = existUrls };
      converter.func = converter.ConvertUrl;
      string replaceText = _RegexConvertHtml.Replace(sText, converter.ConvertMatch);
      countCrLf = converter.countCrLf; countTab = converter.countTab; sbAdditional = converter.sbAdditional; sAdditionalTagId = converter.sAdditionalTagId;
      // The result is wrapped in <pre> only when the text had at least two tabs and at least two
      // line breaks. One tab with five line breaks stays unwrapped.
      if (countTab >= 2 && countCrLf >= 2)
      {
        replaceText = "<pre>" + replaceText + "</pre>";
      }
      if (sbAdditional == null)
      {
        additionalTagOut = null;
        additionalTagDivId = null;
      }
      else
      {
        additionalTagOut = sbAdditional.ToString();
        additionalTagDivId = sAdditionalTagId;
      }
      return replaceText;
    }

    internal string ConvertToSimpleScreenName(string any)
    {
      string screenName = any.Replace("@", "").Trim();
      try
      {
        //PCから投稿されたText分析
        var m = Regex.Match(screenName, @"twitter\.com((/)|(/#!/))(?<id>[0-9a-z_]+)", RegexOptions.IgnoreCase);
        if (m.Success)
        {
          screenName = m.Groups["id"].Value;
        }
      }
      catch
      {
      }
      return screenName;
    }

    internal void BeforeNavigateAction(DWebBrowserEvents2_BeforeNavigate2Event e, AxWebBrowser browser)
    {
      try
      {
        e.cancel = true;

        string url = (e.uRL as string);

        Match m = Regex.Match(url, @"cmd://([^@]*)@(.*)", RegexOptions.IgnoreCase);
        if (m.Success)
        {
          string command = m.Groups[1].Value;
          string value = m.Groups[2].Value;
          if (value.Length > 0 && value[value.Length - 1] == '/') { value = value.Substring(0, value.Length - 1); }
          using (var ie = MISAZO.IEController.IE.GetIE(browser.Document))
          {
            var element = ie.Document.ActiveElement;
            // The clicked element's hrefadd attribute is appended to the value, so a link can
            // carry extra data outside its href.
            value = value + element.GetAttribute("hrefadd");
            Marshal.ReleaseComObject(element.DomElement);
          }

          switch (command)
          {
            case "focusstatus":
              OdbStatus os;
              long osId = long.Parse(value);
              if (_Client.StatusDic.TryGetValue(osId, out os))
              {
                ShowStatus(os, true);
              }
              // The window is activated and focus moves to the browser whether or not the id was
              // found.
              ActivateEx();
              webBrowser.Select();
              break;

            case "focusdm":
              OdbDirectMessage od;
              long odId = long.Parse(value);
              if (_Client.DirectMessageDic.TryGetValue(odId, out od))
              {
                ShowDirectMessage(od, true);
              }
              ActivateEx();
              webBrowser.Select();
              break;

            // The value is ignored, since the reply target comes from the currently shown status.
            case "getres":
              GetReplySrc();
              break;

            case "getfull":
              GetFull(long.Parse(value));
              break;

            case "showuser":
              ShowUser(long.Parse(value), true);
              ActivateEx();
              dataGridView.Select();
              break;

            // Both variants treat the value as a screen name rather than a numeric id.
            case "showuser2":
            case "showuser2a":
              ShowUser(/*スクリーンネームを指定*/value, true);
              ActivateEx();
              dataGridView.Select();
              break;

            case "searchhashtag":
              // Puts "#tag" in the search box, selects the search-engine menu item, then runs the
              // search.
              toolStripComboBoxSearch.Text = "#" + value;
              ToolStripMenuItemTwitterで検索.PerformClick();
              toolStripSplitButtonSearch.PerformButtonClick();
              break;

            case "openmenu":
              OpenMenu(long.Parse(value));
              break;

            case "writeres":
              {
                //val1：ScreenName
                //val2：ReplyId
                string[] vals = value.Split('&');
                SetCommentBox(vals[0], long.Parse(vals[1]), "@" + vals[0] + " ", -1);
              }
              break;

            // The "D name " prefix turns the comment box into a direct message to that screen
            // name.
            case "writedm":
              //val1：ScreenName
              SetCommentBox(value, 0, "D " + value + " ", -1);
              break;

            case "retweet":
              PostRetweet(long.Parse(value));
              break;

            case "favorite":
              PostFavorite(long.Parse(value));
              break;

            case "quickbrowser":
              ExecuteQuickViewLinkCommand(value);
              break;

            case "extension":
              try
              {
                // The value has the form "hash_key" and is split at the first underscore only. For
                // example, "42_a%20b" gives 42 and "a b". The hash finds the extension through
                // TryGetReverse.
                string[] vals = value.Split(new char[] { '_' }, 2);
                int hashCode = int.Parse(vals[0]);
                string key = Uri.UnescapeDataString(vals[1]);
                ILinkCommandExtension ext;
                if (_LinkCommandExtensions.TryGetReverse(hashCode, out ext))
                {
                  try
                  {
                    ext.ExecuteCommand(key, browser);
                  }
                  catch (Exception ex)
                  {
                    // Failures inside an extension are logged under that extension's type name and
                    // do not stop other handling.
                    Log.Add("LinkCommandExtension-" + ext.GetType().Name, key + "\n" + ex.ToString(), LogType.Error);
                  }
                }
                else
                {
                  Log.Add("LinkCommandExtension-A", "未登録です:" + key, LogType.Error);
                }
              }
              catch (Exception ex)
              {
                Log.Add("LinkCommandExtension-B", ex.ToString(), LogType.Error);
              }
              break;

            // Unknown commands do nothing, and the navigation stays cancelled.
            default:
              break;
          }
        }
        else
        {
          OpenBrowser(e.uRL as string);
        }
      }
      catch (Exception ex)
      {
        Log.Add("Twitter-BeforeNavigate", ex.ToString());
      }
    }

    /// <summary>
    /// Shows the title in the status area and runs the action under a loading indicator, making at
    /// most two attempts. It returns true if an attempt succeeded. Otherwise it shows the last
    /// recorded error message, if any, in a box.
    /// </summary>
    internal bool WebExceptionHandlingInvoke(Form form, string title, string forbidden, string notFound, string unauthorized, DlgVoidVoid action)
    {
      bool hasTitle = !string.IsNullOrEmpty(title);

      if (hasTitle)
      {
        this.SmartBeginInvoke(() => { SetMessageB(title); });
      }
      bool ret = false;

      string errorMessage = null;

      LoadingCircleForm.LoadingAction(form, true,
        () =>
        {
          // i runs 0 and 1: the second attempt happens only after a web exception that does not
          // break out of the loop.
          for (int i = 0 ; i <= 1 ; i++)
          {
            try
            {
              action();
              ret = true;
            }
            catch (System.Net.WebException webEx)
            {
              System.Net.HttpWebResponse hres = (webEx.Response as System.Net.HttpWebResponse);
              if (hres == null)
              {
                // No HTTP response means a connection-level failure: a timeout gets a fixed
                // message, anything else the exception text, and the attempt is retried.
                if (webEx.Status == System.Net.WebExceptionStatus.Timeout)
                {
                  errorMessage = "Twitterが応答しないので処理を中断しました・・(Timeout)\n※処理が成功したか失敗したか不明です";
                }
                else
                {
                  errorMessage = webEx.Message;
                }
              }
              else if (hres.StatusCode == System.Net.HttpStatusCode.BadGateway
                || hres.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable
                || hres.StatusCode == System.Net.HttpStatusCode.InternalServerError
                || hres.StatusCode == System.Net.HttpStatusCode.GatewayTimeout)
              {
                errorMessage = webEx.Message;
              }
              else
              {
                // Forbidden, NotFound and Unauthorized stop retrying at once. A caller-supplied
                // message is used when non-null, otherwise a default.
                if (hres.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                  errorMessage = forbidden == null ? "非公開のようです・・(Forbidden)" : forbidden;
                  break;
                }
                else if (hres.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                  errorMessage = notFound == null ? "存在しないようです・・(NotFound)" : notFound;
                  break;
                }
                else if (hres.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                  errorMessage = unauthorized == null ? "許可されていないようです・・(Unauthorized)" : unauthorized;
                  break;
                }
                else
                {
                  errorMessage = webEx.Message;
                }
              }
              // Retries after server errors (500, 502, 503, 504) and any other status not matched
              // above.
              continue;
            }
            catch (Exception ex)
            {
              // A non-web exception is logged and ends the loop. No box appears unless an earlier
              // web error had set errorMessage.
              Log.Add("WebExceptionHandlingInvoke-A", ex.ToString(), LogType.Error);
            }
            break;
          }
        }
      );

      // The message is shown only on failure. A timeout followed by a successful retry shows
      // nothing.
      if (!ret)
      {
        if (errorMessage != null)
        {
          MessageBox.Show(this, errorMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }
      }

      //読込完了
      if (hasTitle)
      {
        // The title is cleared from the status area once the work is done.
        this.SmartBeginInvoke(() => { SetMessageB(null); });
      }

      return ret;
    }

    /// <summary>
    /// Leaves the current list view first if one is active, then opens the settings dialog. It
    /// returns the new provider on OK and null on cancel.
    /// </summary>
    internal TwitterClientApp.GUI.FormTwitter.ViewProviderList AddTargetList(string listName)
    {
      ViewProviderList viewProvider = null;
      if (_NowViewProvider is ViewProviderList)
      {
        EnterViewProvider(null);
      }
      using (var cont = new ControlTargetSettingList(listName))
      using (var form = new FormTargetSetting(this, cont, true, false, false, true, true, 3600, TargetList.DefaultOpenPointValue, TargetList.DefaultTalkPointValue))
      {
        if (form.ShowDialog() == DialogResult.OK)
        {
          viewProvider = AddTargetList(
              form.AdvancedMode,
              form.Alias,
              cont.ListId,
              form.Timer,
              form.TimerSpan,
              form.OpenPointA,
              form.TalkPointA
          );
        }
      }
      return viewProvider;
    }

    internal TwitterClientApp.GUI.FormTwitter.ViewProviderList AddTargetList(bool advancedMode, string alias, string listId, bool timer, int timerSpan, int openPoint, int talkPoint)
    {
      // The new node goes under the currently selected tree node. The target is initialised with
      // the client before the provider that displays it is built.
      TreeNode listNode = AddItemNode(TopicIds.List, treeView.SelectedNode);
      var target = new TargetList(advancedMode, listId, timer, timerSpan, openPoint, talkPoint);
      target.Initialize(_Client);
      //表示プロバイダ
      var vpl = new ViewProviderList(this,
          listNode,
          alias,
          target);
      vpl.UpdateNode();
      treeView.SelectedNode = listNode; listNode.EnsureVisible();
      return vpl;
    }

    internal TwitterClientApp.GUI.FormTwitter.ViewProviderUser AddTargetUser(string userName)
    {
      ViewProviderUser viewProvider = null;
      // While a temporary view is shown, the User topic node is selected first, so that the
      // AddItemNode call in the overload uses it as the parent.
      if (NowShowTempViewProvider)
      {
        treeView.SelectedNode = _TopicNodes[TopicIds.User];
      }

      if (_NowViewProvider is ViewProviderUser
        || _NowViewProvider is ViewProviderUserReply
        || _NowViewProvider is ViewProviderUserAboutMe)
      {
        EnterViewProvider(null);
      }
      using (var cont = new ControlTargetSettingUser(userName))
      using (var form = new FormTargetSetting(this, cont, false, true, true, true, false, 3600, TargetUser.DefaultOpenPointValue, TargetUser.DefaultTalkPointValue))
      {
        if (form.ShowDialog() == DialogResult.OK)
        {
          // The A, B and C point pairs map to the overload's normal, unknown and reply parameters,
          // in that order.
          viewProvider = AddTargetUser(
              form.AdvancedMode,
              form.Alias,
              cont.UserId,
              form.Streaming,
              form.Timer,
              form.TimerSpan,
              form.OpenPointA,
              form.TalkPointA,
              form.OpenPointB,
              form.TalkPointB,
              form.OpenPointC,
              form.TalkPointC
          );
        }
      }
      return viewProvider;
    }

    /// <summary>
    /// One TargetUser backs three providers: the user node plus two child nodes, for tweets
    /// addressed to the user and for tweets about me. The children are updated before the parent,
    /// and the parent is selected and scrolled into view.
    /// </summary>
    internal TwitterClientApp.GUI.FormTwitter.ViewProviderUser AddTargetUser(bool advancedMode, string alias, long userId, bool streaming, bool timer, int timerCheckSpan, int openPoint, int talkPoint, int openPointUnknown, int talkPointUnknown, int openPointReply, int talkPointReply)
    {
      TreeNode userNode = AddItemNode(TopicIds.User, treeView.SelectedNode);
      var target = new TargetUser(advancedMode, userId, streaming, timer, timerCheckSpan, openPoint, talkPoint, openPointUnknown, talkPointUnknown, openPointReply, talkPointReply);
      target.Initialize(_Client);

      var vpuUser = new ViewProviderUser(this,
          userNode,
          alias,
          target);
      TreeNode userChildNodeReply = new TreeNode();
      userNode.Nodes.Add(userChildNodeReply);

      var vpuUserReply = new ViewProviderUserReply(this,
          userChildNodeReply,
          "ユーザ宛",
          target);
      vpuUserReply.UpdateNode();

      TreeNode userChildNodeAboutMe = new TreeNode();
      userNode.Nodes.Add(userChildNodeAboutMe);

      var vpuUserAboutMe = new ViewProviderUserAboutMe(this,
          userChildNodeAboutMe,
          "自分関連",
          target);
      vpuUserAboutMe.UpdateNode();

      //表示プロバイダ
      vpuUser.UpdateNode();
      treeView.SelectedNode = userNode; userNode.EnsureVisible();
      return vpuUser;
    }

    internal TwitterClientApp.GUI.FormTwitter.ViewProviderKeyword AddTargetKeyword(string keyword)
    {
      ViewProviderKeyword viewProvider = null;
      // Leaves any active keyword view first. The dialog's keyword, queries and language are
      // passed to the overload on OK, and the method returns null on cancel.
      if (_NowViewProvider is ViewProviderKeyword)
      {
        EnterViewProvider(null);
      }
      using (var cont = new ControlTargetSettingKeyword(keyword))
      using (var form = new FormTargetSetting(this, cont, true, true, true, true, true, 3600, TargetKeyword.DefaultOpenPointValue, TargetKeyword.DefaultTalkPointValue))
      {
        if (form.ShowDialog() == DialogResult.OK)
        {
          viewProvider = AddTargetKeyword(
              form.AdvancedMode,
              form.Alias,
              cont.Kind,
              cont.Keyword,
              cont.SearchQuery,
              cont.StreamingQuery,
              cont.SearchLang,
              form.Streaming,
              form.Timer,
              form.TimerSpan,
              form.OpenPointA,
              form.TalkPointA
          );
        }
      }
      return viewProvider;
    }
  }
}
