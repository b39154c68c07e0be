/*
 * Base for classes that use the site's pages and APIs. Login posts mail and password to the login
 * page through the shared _Parser, whose cookie store then carries the session for later calls.
 * Derived classes supply TopPage, which is used to look up the session cookie, and
 * GetChannelInformation.
 */
using System;
using System.Collections.Generic;
using System.Net;
using MISAZO.HtmlParser;

namespace MISAZO.Utility
{
	/// <summary>
	/// ニコニコのページ/APIを使うクラスの元
	/// Loginでログインしてから、各APIを呼ぶ(セッションのCookieは_Parserが保持する)
	/// </summary>
	public abstract class WebNicoBase
	{
		// ログインページ
		private const string LoginPage = "https://secure.nicovideo.jp/secure/login?site=niconico";

		protected bool _Loggedin;
		protected Parser _Parser = new Parser();

		// 最後に取得した番組情報から
		protected string _UserId;
		protected int _Premium;
		protected int _SeatNo;
		protected ChannelInformation _ChannelInformation;

		public abstract string TopPage { get; }

		public abstract ChannelInformation GetChannelInformation(string videoid);

		/// <summary>
		/// メールアドレスとパスワードでログインする
		/// サイトがセッションのCookie(user_session)を返した時だけログイン済みになる
		/// </summary>
		public bool Login(string mail, string password)
		{
			// The flag is reset before posting, so a post that throws leaves the object marked as
			// logged out.
			_Loggedin = false;

			Dictionary<string, string> postData = new Dictionary<string, string>();
			postData.Add("mail", mail);
			postData.Add("password", password);

			_Parser.PostAndLoadHtml(new Uri(LoginPage), postData);

			// 失敗した時はCookieが返されないか、"deleted"が返される
			Cookie session = _Parser.Cookies.GetCookies(new Uri(this.TopPage))["user_session"];
			// A login counts only when the cookie exists, has not expired, and has a non-empty
			// value.
			_Loggedin = session != null && !session.Expired && session.Value.Length > 0 && session.Value != "deleted";

			return _Loggedin;
		}
	}
}
