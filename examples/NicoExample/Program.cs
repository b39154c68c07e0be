/*
 * Walks through the utility library against the niconico web API. It signs in to jikkyo, lists the
 * channels with their threads and prints the first channel's comment-server details. It then signs
 * in to live and prints one broadcast's player status. Last, it checks two sample chat messages
 * against an NG list of an id, a tag, a word, a unified word and a regex.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using MISAZO.Utility;

namespace NicoExample
{
	/// <summary>
	/// MISAZO.Utilityの使い方の例
	/// 使い方: NicoExample.exe [proxy-url] [mail password]   (proxy-urlを省くとhttp_proxyに従う)
	/// </summary>
	static class Program
	{
		static int Main(string[] args)
		{
			int a = 0;
			if (args.Length % 2 == 1)
				WebRequest.DefaultWebProxy = new WebProxy(args[a++]);
			// Mail and password are taken from the arguments only when both are present. With a
			// single remaining argument, both fall back to the built-in values.
			string mail = args.Length > a + 1 ? args[a] : "viewer@example.jp";
			string password = args.Length > a + 1 ? args[a + 1] : "nico-pass";

			// 実況: ログイン → チャンネル一覧 → チャンネル情報
			WebNicoJK jk = new WebNicoJK();
			if (!jk.Login(mail, password)) {
				Console.WriteLine("login failed: " + mail);
				return 1;
			}
			Console.WriteLine("logged in as " + mail);

			Channels channels = jk.GetChannels();
			foreach (Channel ch in channels)
				Console.WriteLine("  {0,-6} {1,-7} no={2,-5} {3}  threads: {4}", ch.Kind, ch.Video, ch.No, ch.Name,
					string.Join(", ", ch.Threads.ConvertAll(t => string.Format("{0} last_res={1} force={2}", t.Id, t.LastRes, t.Force))));

			ChannelInformationJK jkInfo = (ChannelInformationJK)jk.GetChannelInformation(channels[0].Video);
			Console.WriteLine("{0}: {1} (no {2}) comment server {3}:{4} thread {5}, user {6} premium {7}",
				channels[0].Video, jkInfo.ChannelName, jkInfo.ChannelNo, jkInfo.MessageServer, jkInfo.MessageServerPort, jkInfo.ThreadId, jkInfo.UserId, jkInfo.Premium);

			// 生放送: ログイン → 番組情報
			WebNicoLive live = new WebNicoLive();
			live.Login(mail, password);
			ChannelInformationLive lvInfo = (ChannelInformationLive)live.GetChannelInformation("lv1000001");
			Console.WriteLine("lv1000001: \"{0}\" ({1}) community {2}, watch {3}, comments {4}, started {5}",
				lvInfo.Title, lvInfo.Description, lvInfo.DefaultCommunity, lvInfo.WatchCount, lvInfo.CommentCount, lvInfo.StartTime);
			Console.WriteLine("  me: {0} (user {1}, premium {2}) room {3} seat {4}; comment server {5}:{6} thread {7}",
				lvInfo.NickName, lvInfo.UserId, lvInfo.Premium, lvInfo.RoomLabel, lvInfo.RoomSeatNo, lvInfo.MessageServer, lvInfo.MessageServerPort, lvInfo.ThreadId);

			// NGリスト
			NGList ng = new NGList();
			ng.Ids.Add("troll01", new NGId { Id = "troll01" });
			ng.Tags.Add(new NGTag { Tag = "big" });
			ng.Words.Add(new NGWord { Text = "宣伝" });
			ng.WordCs.Add(new NGWordC { Text = StringUtility.Unify("ｗｗｗ") });
			ng.WordRs.Add(new NGWordR { Regex = new Regex(@"https?://") });

			ChatMessage[] chats = {
				new ChatMessage { UserId = "troll01", Mail = "184 big", Text = "宣伝です http://example.invalid WWW", Thread = jkInfo.ThreadId, No = 1 },
				new ChatMessage { UserId = "fan02", Mail = "184", Text = "こんばんは", Thread = jkInfo.ThreadId, No = 2 },
			};
			foreach (ChatMessage cm in chats) {
				List<string> hits;
				bool ngHit = ng.Check(cm, out hits);
				Console.WriteLine("chat {0} \"{1}\": {2}", cm.No, cm.Text, ngHit ? "NG " + string.Join(" ", hits) : "ok");
			}
			return 0;
		}
	}
}
