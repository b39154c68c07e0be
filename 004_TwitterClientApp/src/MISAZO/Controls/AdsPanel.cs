// Stand-in for the ad panel: the ad service behind it is not rebuilt. The panel shows nothing;
// asked to show an ad, it reports at once that it closed without a click.
using System;
using System.Windows.Forms;
using AxSHDocVw;

namespace MISAZO.Controls
{
	/// <summary>
	/// 広告パネル(の代わり)。何も表示せず、クリックも報告しない
	/// </summary>
	public class AdsPanel : UserControl
	{
		/// <summary>広告が閉じたイベントの引数</summary>
		public class AdsClosedEventArgs : EventArgs
		{
			private bool _Clicked;
			private DWebBrowserEvents2_BeforeNavigate2Event _NavigateArg;

			public AdsClosedEventArgs(bool clicked, DWebBrowserEvents2_BeforeNavigate2Event navigateArg)
			{
				_Clicked = clicked;
				_NavigateArg = navigateArg;
			}

			/// <summary>広告がクリックされて閉じた</summary>
			public bool Clicked { get { return _Clicked; } }

			/// <summary>クリックされた時の移動先</summary>
			public DWebBrowserEvents2_BeforeNavigate2Event NavigateArg { get { return _NavigateArg; } }
		}

		/// <summary>広告が閉じたイベントのハンドラ</summary>
		public delegate void AdsClosedEventHandler(object sender, AdsClosedEventArgs e);

		/// <summary>
		/// 広告パネルの設定(XmlSerializer用)。代わりのパネルには保存するものが無い
		/// </summary>
		public class XssAdsPanel
		{
			public void ReadSetting(AdsPanel panel)
			{
			}

			public void WriteSetting(AdsPanel panel)
			{
			}
		}

		/// <summary>広告が閉じた</summary>
		public event AdsClosedEventHandler AdsClosed;

		/// <summary>初期化(代わりのパネルでは読み込む広告が無い)</summary>
		public void Initialize()
		{
		}

		/// <summary>
		/// 広告を表示する。代わりのパネルには表示する広告が無いので、クリックされずに閉じたことを報告する
		/// </summary>
		public void ShowAds(bool animation, int closeSeconds)
		{
			Visible = false;
			if (AdsClosed != null)
				AdsClosed(this, new AdsClosedEventArgs(false, null));
		}
	}
}
