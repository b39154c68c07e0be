/*
 * Sends an already configured HttpWebRequest and reads the whole response body as text in the
 * given encoding. The using blocks close the reader and the response even when reading throws.
 */
using System.IO;
using System.Net;
using System.Text;

namespace MISAZO.Utility
{
	/// <summary>
	/// WebClientでは設定できない要求(HttpWebRequest)のままダウンロードする処理
	/// </summary>
	public static class WebClientEx
	{
		/// <summary>
		/// 要求を送り、応答本文を指定の文字コードで文字列にして返す
		/// </summary>
		public static string DownloadString(HttpWebRequest request, Encoding encoding)
		{
			using (WebResponse response = request.GetResponse())
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), encoding))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
