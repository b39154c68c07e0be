using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web;

namespace TwitterClientApp.Plugin
{
	/// <summary>
	/// 既定で組み込まれるURL拡張
	/// </summary>
	internal static class DefaultUrlExpandExtensions
	{
		/// <summary>
		/// 既定のURL拡張を登録する
		/// </summary>
		internal static void AddExtensions()
		{
			Common.AddUrlExpandExtension(new GoogleMaps());
		}

		/// <summary>
		/// GoogleマップのURL（ツイートの位置情報を含む）に地図の画像を付ける
		/// </summary>
		internal class GoogleMaps : IUrlExpandExtension
		{
			private static readonly Regex _RegexUrl = new Regex(@"^http://maps\.google\.(com|co\.jp)/maps\?(.*&)?q=(?<lat>-?[0-9.]+)(\+|%20|,)(?<lng>-?[0-9.]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			private GoogleMapsSetting _Setting = new GoogleMapsSetting();

			public string Id { get { return "GoogleMaps"; } }
			public string Title { get { return "Googleマップ"; } }
			public object Setting { get { return _Setting; } }

			public string SerializeSetting()
			{
				return string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", _Setting.Zoom, _Setting.Width, _Setting.Height);
			}

			public void DeserializeSetting(string settingText)
			{
				string[] items = settingText.Split(',');
				_Setting.Zoom = int.Parse(items[0], CultureInfo.InvariantCulture);
				_Setting.Width = int.Parse(items[1], CultureInfo.InvariantCulture);
				_Setting.Height = int.Parse(items[2], CultureInfo.InvariantCulture);
			}

			public ExpandUrlResult ExpandUrl(string href, string text, UrlExpandExtensionView view, object cacheData)
			{
				Match m = _RegexUrl.Match(href);
				if (!m.Success)
					return null;
				string center = m.Groups["lat"].Value + "," + m.Groups["lng"].Value;
				string src = string.Format("http://maps.google.com/maps/api/staticmap?center={0}&zoom={1}&size={2}x{3}&markers={0}&sensor=false",
					center, _Setting.Zoom, _Setting.Width, _Setting.Height);
				string additional = "<a href='" + HttpUtility.HtmlAttributeEncode(href) + "' target='_blank' title='Googleマップで開く'>"
					+ "<img src='" + HttpUtility.HtmlAttributeEncode(src) + "' width='" + _Setting.Width + "' height='" + _Setting.Height + "' alt='" + center + "'></a>";
				return new ExpandUrlResult(null, additional);
			}

			public ExpandUrlParallelResult ExpandUrlParallel(object arg)
			{
				return null;
			}
		}

		/// <summary>GoogleMapsの設定（設定画面のPropertyGridに出る）</summary>
		internal class GoogleMapsSetting
		{
			public int Zoom { get; set; } = 13;
			public int Width { get; set; } = 200;
			public int Height { get; set; } = 150;
		}
	}
}
