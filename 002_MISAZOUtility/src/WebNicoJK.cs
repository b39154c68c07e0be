/*
 * Talks to the TopPage host once logged in. GetChannels fetches the channel list XML and maps each
 * channel element and its thread children into Channel objects. GetChannelInformation fetches a
 * key=value response and fills a ChannelInformationJK. Both methods share the inherited _Parser,
 * so each call replaces whatever the previous call loaded. GetChannelInformation also stores the
 * user id, premium value and its result in inherited fields, then checks that server, port and
 * thread are all present.
 */
using System;
using System.Windows.Forms;

using MISAZO.Utility;
using System.Web;
using MISAZO.HtmlParser;
using System.Threading;

namespace MISAZO.Utility
{
	public class WebNicoJK : WebNicoBase
	{
		public override string TopPage { get { return "http://jk.nicovideo.jp"; } }

		public Channels GetChannels()
		{
			// Fails at once with NotLogin unless the inherited _Loggedin flag is set.
			if (_Loggedin == false)
				throw new NicoException(NicoExceptionType.NotLogin, "ログインしていません");

			string url = string.Format("{0}/api/v2_app/getchannels", this.TopPage);

			_Parser.LoadHtml(new Uri(url), "UTF-8");
			_Parser.ParseTree();
			
			Channels chs = new Channels();

			// Assumes the response has at least one channels element. Only its direct children are
			// walked, and names other than the four channel kinds are skipped.
			foreach (HtmlItem channel in _Parser.Find("channels")[0].Items)
			{
				switch (channel.Name) {
					// 放送中の番組チャンネル
					case "user_channel":
					case "radio_channel":
					case "event_channel":
					case "channel":
						Channel ch = new Channel();
						chs.Add(ch);
						
						// Any name other than the three checked here is the plain channel element,
						// which maps to Tv.
						if (channel.Name.Equals("user_channel"))
							ch.Kind = Channel.ChannelKind.User;
						else if (channel.Name.Equals("radio_channel"))
							ch.Kind = Channel.ChannelKind.Radio;
						else if (channel.Name.Equals("event_channel"))
							ch.Kind = Channel.ChannelKind.Event;
						else
							ch.Kind = Channel.ChannelKind.Tv;
						
						foreach (HtmlItem i in channel.Items) {
							switch (i.Name) {
								case "id":
									// int.Parse throws on a non-numeric value, so a malformed id
									// or no aborts the whole list.
									ch.Id = int.Parse(i[0].Text);
									break;

								case "no":
									ch.No = int.Parse(i[0].Text);
									break;

								case "name":
									ch.Name = i[0].Text;
									break;

								case "video":
									ch.Video = i[0].Text;
									break;

								case "thread":
									Channel.Thread th = new Channel.Thread();
									ch.Threads.Add(th);

									foreach (HtmlItem j in i.Items) {
										switch (j.Name) {
											case "id":
												th.Id = int.Parse(j[0].Text);
												break;

											case "last_res":
												// An empty last_res element has no children, so
												// LastRes is set to an empty string instead of
												// reading a child.
												if (j.Items.Count > 0)
													th.LastRes = j[0].Text;
												else
													th.LastRes = "";
												break;

											case "force":
												// Unlike id, a bad force value leaves Force at 0
												// instead of throwing.
												int.TryParse(j[0].Text, out th.Force);
												break;
										}
									}
									break;
							}
						}
						break;
				}
			}

			return chs;
		}
		
		public override ChannelInformation GetChannelInformation(string videoid)
		{
			if (_Loggedin == false)
				throw new NicoException(NicoExceptionType.NotLogin, "ログインしていません");

			ChannelInformationJK info = new ChannelInformationJK();

			string url = string.Format("{0}/api/getflv?v={1}", this.TopPage, videoid);
			
			_Parser.LoadHtml(new Uri(url), "UTF-8");
			
			// The getflv body is split as a query string, not parsed as markup. For example,
			// thread_id=1&ms_port=2 yields the keys thread_id and ms_port with the values 1 and 2.
			string[] pairs = _Parser.Html.Split('&');

			foreach (string pair in pairs)
			{
				// 分解
				string[] v = pair.Split('=');
				
				// 要素
				string key = v[0];
				// Every pair is expected to contain '=', because v[1] is read unconditionally.
				string val = HttpUtility.UrlDecode(v[1]);

				switch (key) {
					case "error":
						// An error key ends parsing at once: notlogin maps to NotLogin and any
						// other value maps to Error.
						if (val.Equals("notlogin"))
							throw new NicoException(NicoExceptionType.NotLogin, "ログインしていません(サーバレスポンス)");
						else
							throw new NicoException(NicoExceptionType.Error, "サーバからエラーが返されました : " + val);

					// チャンネルの状態を示す
					case "closed":
						// A closed key ends parsing with a Closed exception, whatever its value.
						throw new NicoException(NicoExceptionType.Closed, "指定された部屋は既に閉じています");

					// 終端値?
					case "done":
						break;

					case "thread_id":
						info.ThreadId = long.Parse(val);
						break;

					case "ms":
						info.MessageServer = HttpUtility.UrlDecode(val);
						break;

					case "ms_port":
						info.MessageServerPort = int.Parse(val);
						break;

					// 改行が続きすぎるとWinFormのTextBoxの改行に不具合が出るので、4回続いたら、捨て子をつけて
					// 次の行になるように区切っている
					case "dummy_data_for_avoid_line_feed":
						break;

					// 謎の空白が続きすぎると、次の行の文字列が表示されない対策
					case "dummy_data_for_avoid_head_spaces":
						break;

					case "user_id":
						info.UserId = val;
						// Also stored in the inherited _UserId field, outside the returned object.
						_UserId = info.UserId;
						break;

					case "is_premium":
						info.Premium = int.Parse(val);
						_Premium = info.Premium;
						break;

					case "channel_name":
						info.ChannelName = val;
						break;

					case "channel_no":
						// TryParse leaves ChannelNo at 0 when the value is not numeric.
						int.TryParse(val, out info.ChannelNo);
						break;
					
					// ■■■不明■■■
					case "archive":
						// These keys are ignored, as are keys not listed in the switch at all.
						break;

					case "base_time":
						break;

					case "end_time":
						break;

					case "http_port":
						break;

					case "open_time":
						break;

					case "start_time":
						break;

				}
			}

			// Stored before validation, so _ChannelInformation holds the new object even when the
			// check below throws.
			_ChannelInformation = info;

			// If the server, port or thread is missing (null or 0), the response lacked connection
			// data; the raw body goes into the message.
			if (_ChannelInformation.MessageServer == null || _ChannelInformation.MessageServerPort == 0 || _ChannelInformation.ThreadId == 0)
				throw new NicoException(NicoExceptionType.ConnectFailed, "接続に必要な情報を取得できませんでした:" + _Parser.Html);

			return _ChannelInformation;
		}
	}
}
