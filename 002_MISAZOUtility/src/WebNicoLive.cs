/*
 * Fetches a broadcast's player status XML with the inherited _Parser and turns it into a
 * ChannelInformationLive. The status attribute of the root getplayerstatus element picks the path.
 * On ok, the stream, user and ms sections are walked into fields. On fail, the code child becomes
 * a NotLogin or Error exception, and any other status throws Error. User id, premium value, seat
 * number and the result are also copied to inherited fields. The method ends by requiring a
 * message server, port and thread, like the JK variant.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MISAZO.Utility;
using MISAZO.XmlSerializerSetting;
using MISAZO.BouyomiChanApp;
using MISAZO.HtmlParser;

namespace MISAZO.Utility
{
	// http://live.nicovideo.jp/watch/lvXXXXXX
	public class WebNicoLive : WebNicoBase
	{
		public override string TopPage { get { return "http://live.nicovideo.jp"; } }

		public override ChannelInformation GetChannelInformation(string videoid)
		{
			// Same login guard as the JK variant.
			if (_Loggedin == false)
				throw new NicoException(NicoExceptionType.NotLogin, "ログインしていません");

			ChannelInformationLive info = new ChannelInformationLive();

			string url = string.Format("{0}/api/getplayerstatus?v={1}", this.TopPage, videoid);
			
			_Parser.LoadHtml(new Uri(url), "UTF-8");
			_Parser.ParseTree();
			
			// status[0] throws if the response has no getplayerstatus element.
			List<HtmlItem> status = _Parser.Find("getplayerstatus");
			HtmlItem item = status[0];

			string state = item.GetAttributeValue("status");
			
			if (state.Equals("ok")) {
				// time is an attribute of the root, not a child element; a non-numeric value
				// leaves Time at 0.
				long.TryParse(item.GetAttributeValue("time"), out info.Time);
				
				foreach (HtmlItem section in item.Items)
				{
					switch (section.Name) {
						case "stream":
							foreach (HtmlItem i in section.Items) {
								// Elements with no children are skipped in every section, so their
								// fields keep their default values.
								if (i.Items.Count > 0) {
									// Numbers use TryParse, so bad values leave zeros instead of
									// aborting. The many empty cases below are recognised but not
									// stored.
									switch (i.Name) {
										case "watch_count":
											int.TryParse(i.Items[0].Text, out info.WatchCount);
											break;

										case "comment_count":
											int.TryParse(i.Items[0].Text, out info.CommentCount);
											break;

										case "title":
											info.Title = i.Items[0].Text;
											break;

										case "description":
											info.Description = i.Items[0].Text;
											break;

										case "default_community":
											info.DefaultCommunity = i.Items[0].Text;
											break;

										case "is_owner":
											// bool.TryParse accepts only true or false text in any
											// case; a value of 1 or 0 leaves IsOwner false.
											bool.TryParse(i.Items[0].Text, out info.IsOwner);
											break;

										case "owner_id":
											long.TryParse(i.Items[0].Text, out info.OwnerId);
											break;

										case "base_time":
											long.TryParse(i.Items[0].Text, out info.BaseTime);
											break;

										case "open_time":
											long.TryParse(i.Items[0].Text, out info.OpenTime);
											break;

										case "start_time":
											long.TryParse(i.Items[0].Text, out info.StartTime);
											break;

										// ■■■不明■■■
										case "id":
											break;

										case "danjo_comment_mode":
											break;

										case "relay_comment":
											break;

										case "bourbon_url":
											break;

										case "full_video":
											break;

										case "after_video":
											break;

										case "before_video":
											break;

										case "kickout_video":
											break;

										case "header_comment":
											break;

										case "footer_comment":
											break;

										case "plugin_delay":
											break;
										
										case "plugin_url":
											break;

										case "parkstate":
											break;

										case "provider_type":
											break;

										case "archive":
											break;
										
										case "is_dj_stream":
											break;

										case "twitter_tag":
											break;

										case "telop":
											break;

										case "press":
											break;

										case "ichiba_notice_enable":
											break;

										case "comment_lock":
											break;
										
										case "background_comment":
											break;

										case "contents_list":
											break;
									}
								}
							}
							break;

						// このユーザの情報
						case "user":
							foreach (HtmlItem i in section.Items) {
								if (i.Items.Count > 0) {
									switch (i.Name) {
										case "nickname":
											info.NickName = i.Items[0].Text;
											break;

										case "is_premium":
											int.TryParse(i.Items[0].Text, out info.Premium);
											// Copied to inherited fields as well as to the
											// returned object.
											_Premium = info.Premium;
											break;

										case "user_id":
											info.UserId = i.Items[0].Text;
											_UserId = info.UserId;
											break;

										case "room_label":
											info.RoomLabel = i.Items[0].Text;
											break;

										// The tag is matched as room_seetno exactly as written;
										// any other spelling falls through and leaves RoomSeatNo
										// at 0.
										case "room_seetno":
											int.TryParse(i.Items[0].Text, out info.RoomSeatNo);
											_SeatNo = info.RoomSeatNo;
											break;

										// ■■■不明■■■
										case "userage":
											break;

										case "usersex":
											break;

										case "userprefecture":
											break;

										case "is_join":
											break;

										case "can_broadcast":
											break;

										case "can_forcelogin":
											break;

										case "twitter_info":
											break;
									}
								}
							}
							break;

						// rtmp and twitter children are matched, but nothing is kept from them.
						case "rtmp":
							foreach (HtmlItem i in section.Items) {
								if (i.Items.Count > 0) {
									switch (i.Name) {
										case "url":
											break;

										case "ticket":
											break;
									}
								}
							}
							break;

						// コメントサーバ情報
						case "ms":
							// These three values are the ones the final check demands.
							foreach (HtmlItem i in section.Items) {
								if (i.Items.Count > 0) {
									switch (i.Name) {
										case "addr":
											info.MessageServer = i.Items[0].Text;
											break;

										case "port":
											int.TryParse(i.Items[0].Text, out info.MessageServerPort);
											break;

										case "thread":
											long.TryParse(i.Items[0].Text, out info.ThreadId);
											break;
									}
								}
							}
							break;

						// twitter
						case "twitter":
							foreach (HtmlItem i in section.Items) {
								if (i.Items.Count > 0) {
									switch (i.Name) {
										case "live_enabled":
											break;

										case "live_api_url":
											break;
									}
								}
							}
							break;
					}
				}
			}
			// エラー
			else if (state.Equals("fail")) {
				// Takes the first code element found under the root and reads its first child as
				// the code text.
				List<HtmlItem> codes = item.Find("code", true);
				
				// If fail comes without a readable code, nothing is thrown here; the empty info
				// then fails the final check with ConnectFailed.
				if (codes.Count > 0 && codes[0].Items.Count > 0) {
					string code = codes[0][0].Text;
					
					// 未ログイン
					if (code.Equals("notlogin"))
						throw new NicoException(NicoExceptionType.NotLogin, "ログインしていません(サーバレスポンス)");
					
					// Every code other than notlogin becomes Error, with the code appended to the
					// message.
					throw new NicoException(NicoExceptionType.Error, "サーバからエラーが返されました-A : " + code);
				}
			}
			else
				throw new NicoException(NicoExceptionType.Error, "サーバからエラーが返されました-B : " + state);

			// Reached on ok, or on fail without a code. Stored before validation, so
			// _ChannelInformation is replaced even if the check throws.
			_ChannelInformation = info;

			// Example: a status ok response with no ms section leaves MessageServer null, so this
			// throws ConnectFailed with the raw body.
			if (_ChannelInformation.MessageServer == null || _ChannelInformation.MessageServerPort == 0 || _ChannelInformation.ThreadId == 0)
				throw new NicoException(NicoExceptionType.ConnectFailed, "接続に必要な情報を取得できませんでした:" + _Parser.Html);

		
			return _ChannelInformation;
		}
	}
}
