using System;

namespace MISAZO.Utility
{
	/// <summary>
	/// 署名方式
	/// </summary>
	public enum OAuthSignatureType
	{
		HMAC_SHA1,
	}

	/// <summary>
	/// OAuthクラスの通信開始・終了イベント
	/// </summary>
	public delegate void OAuthReceiveEventHandler(object sender, OAuthReceiveEventArgs arg);

	/// <summary>
	/// OAuthクラスの通信開始・終了イベント引数
	/// </summary>
	public class OAuthReceiveEventArgs : EventArgs
	{
		private string _Url;

		public OAuthReceiveEventArgs(string url)
		{
			_Url = url;
		}

		/// <summary>
		/// 通信先のURL(クエリ文字列なし)
		/// </summary>
		public string Url
		{
			get { return _Url; }
		}
	}
}
