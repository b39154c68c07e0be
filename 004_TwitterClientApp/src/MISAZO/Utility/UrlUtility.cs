/*
 * Turns a URL into a fixed-length cache file name. An absolute URL is first normalized through
 * Uri.AbsoluteUri, and any other string is hashed as given. The MD5 of the UTF-8 bytes is appended
 * as lowercase hex after "cache_", giving 6 + 32 = 38 characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// URLに関する処理
	/// </summary>
	public static class UrlUtility
	{
		/// <summary>
		/// URLを正規化してから、キャッシュ用のファイル名(cache_ + MD5の16進)にする。
		/// 同じURLは(表記ゆれがあっても)同じ名前になり、長さとファイル名に使えない文字の心配がない
		/// </summary>
		public static string UrlToFileName(string url)
		{
			Uri uri;
			string normalized = Uri.TryCreate(url, UriKind.Absolute, out uri) ? uri.AbsoluteUri : url;
			byte[] hash;
			using (MD5 md5 = MD5.Create())
			{
				hash = md5.ComputeHash(Encoding.UTF8.GetBytes(normalized));
			}
			StringBuilder sb = new StringBuilder("cache_", 6 + hash.Length * 2);
			foreach (byte b in hash)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}
	}
}
