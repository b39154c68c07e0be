using System;
using System.Text.RegularExpressions;

namespace TwitterClientApp.Model
{
	public partial class TwitterClient
	{
		/// <summary>
		/// 画像サービスの短いURLから分かるサムネイルの情報
		/// </summary>
		public class UrlAddition
		{
			/// <summary>サービス（ホスト名）</summary>
			public string Service;
			/// <summary>サービス内のID</summary>
			public string Id;
		}

		//サムネイルを作れる画像サービスのURL
		private static readonly Regex _RegexImageService = new Regex(
			@"^http://(www\.)?(?<service>twitpic\.com|yfrog\.com|youtu\.be|instagr\.am)/(p/)?(?<id>[0-9a-zA-Z_-]+)/?$",
			RegexOptions.Compiled | RegexOptions.IgnoreCase);

		/// <summary>
		/// サムネイルを作れる画像サービスの短いURLか
		/// </summary>
		/// <param name="url">URL</param>
		/// <param name="addition">サムネイルの情報（偽ならnull）</param>
		public static bool IsShortenedUrl(string url, out UrlAddition addition)
		{
			Match m = _RegexImageService.Match(url);
			if (m.Success)
			{
				addition = new UrlAddition();
				addition.Service = m.Groups["service"].Value.ToLower();
				addition.Id = m.Groups["id"].Value;
				return true;
			}
			addition = null;
			return false;
		}

		/// <summary>
		/// 画像サービスの短いURLのサムネイル画像のURL（分からなければnull）
		/// </summary>
		public static string FixedShortenedUrl(string url, UrlAddition addition)
		{
			if (addition == null)
				return null;
			switch (addition.Service)
			{
				case "twitpic.com": return "http://twitpic.com/show/thumb/" + addition.Id;
				case "yfrog.com": return "http://yfrog.com/" + addition.Id + ".th.jpg";
				case "youtu.be": return "http://i.ytimg.com/vi/" + addition.Id + "/default.jpg";
				case "instagr.am": return "http://instagr.am/p/" + addition.Id + "/media/?size=t";
				default: return null;
			}
		}

		/// <summary>
		/// 短縮URLサービスのURLか（展開できるもの）
		/// </summary>
		public static bool IsShortenUrl(string url)
		{
			return _RegexUrlShortenerA.IsMatch(url) || _RegexUrlShortenerB.IsMatch(url);
		}
	}
}
