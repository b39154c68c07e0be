/*
 * A settings panel for a geographic target, holding a west longitude, a south latitude, a width
 * and a height. The width and height are each limited to 0 to 1 degree. Both constructors first
 * build the spinners and then load a rectangle into them: either the initial value passed in, or
 * the area of an existing target. The owning form calls Initialize and then calls Accept on OK.
 * Accept refuses a zero width or height and writes the area back only when an existing target is
 * being edited. For a new target the result stays in Area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TwitterClientApp.Model;

namespace TwitterClientApp.GUI
{
	/// <summary>
	/// 取得対象の設定部品：位置（経度・緯度の範囲。幅と高さは1度以内）
	/// </summary>
	public class ControlTargetSettingGeo : UserControl, ITargetSettingControl
	{
		/// <summary>【p-s】オーナー画面</summary>
		private FormTargetSetting _Owner;
		/// <summary>【p】表示対象（新規ならnull）</summary>
		private FormTwitter.ViewProviderGeo _ViewProvider;

		private NumericUpDown numericUpDownX;
		private NumericUpDown numericUpDownY;
		private NumericUpDown numericUpDownWidth;
		private NumericUpDown numericUpDownHeight;

		/// <summary>
		/// 新しい位置を追加する
		/// </summary>
		/// <param name="rect">範囲の初期値（X:経度 Y:緯度）</param>
		public ControlTargetSettingGeo(RectangleF rect)
		{
			InitializeComponent();
			SetArea(rect);
		}

		/// <summary>
		/// 既存の位置の設定
		/// </summary>
		public ControlTargetSettingGeo(FormTwitter.ViewProviderGeo viewProvider)
		{
			InitializeComponent();
			_ViewProvider = viewProvider;
			// The provider's target is cast to TargetGeo, so a provider wrapping any other target
			// type throws here.
			SetArea(((TargetGeo)viewProvider.Target).Area);
		}

		/// <summary>範囲（X:経度 Y:緯度）</summary>
		public RectangleF Area
		{
			get { return new RectangleF((float)numericUpDownX.Value, (float)numericUpDownY.Value, (float)numericUpDownWidth.Value, (float)numericUpDownHeight.Value); }
		}

		public FormTwitter.ViewProviderTarget ViewProvider { get { return _ViewProvider; } }
		/// <summary>
		/// Latitude comes first and longitude second, each with three decimals: X=139.7 and Y=35.68
		/// give "位置 35.680,139.700".
		/// </summary>
		public string Title { get { return "位置 " + numericUpDownY.Value.ToString("F3") + "," + numericUpDownX.Value.ToString("F3"); } }
		public string Description { get { return "指定した範囲で投稿されたツイートが抽出されます。\r\nストリーミングでのみ取得できます。"; } }
		public string PointDescriptionA { get { return "範囲内のツイートに対する処理"; } }
		public string PointDescriptionB { get { return null; } }
		public string PointDescriptionC { get { return null; } }

		public void Initialize(FormTargetSetting owner)
		{
			_Owner = owner;
		}

		public bool Accept()
		{
			RectangleF area = Area;
			// Only zero is checked, because the spinner minimum of 0 already rules out negative
			// sizes.
			if (area.Width == 0 || area.Height == 0)
			{
				MessageBox.Show(this, "範囲の幅と高さを指定してください。", "確認", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			if (_ViewProvider != null)
			{
				((TargetGeo)_ViewProvider.Target).Area = area;
			}
			return true;
		}

		public void Cancel()
		{
		}

		private void SetArea(RectangleF rect)
		{
			// Setting Value outside a spinner's Minimum..Maximum throws
			// ArgumentOutOfRangeException. So a rectangle wider than 1 degree, or outside
			// -180..180 or -90..90, fails here.
			numericUpDownX.Value = (decimal)rect.X;
			numericUpDownY.Value = (decimal)rect.Y;
			numericUpDownWidth.Value = (decimal)rect.Width;
			numericUpDownHeight.Value = (decimal)rect.Height;
		}

		private NumericUpDown CreateNumeric(int x, int y, decimal min, decimal max)
		{
			NumericUpDown n = new NumericUpDown();
			n.DecimalPlaces = 5;
			// The arrows step by 0.001, while typed values keep up to five decimals.
			n.Increment = 0.001m;
			n.Minimum = min;
			n.Maximum = max;
			n.Location = new Point(x, y);
			n.Width = 100;
			this.Controls.Add(n);
			return n;
		}

		/// <summary>
		/// Labels are placed two per row, 180 px apart: i=0 at (0,3), i=1 at (180,3), i=2 at
		/// (0,29), i=3 at (180,29). Each label sits just left of its spinner at x 70 or 250, and
		/// the +3 lines the text up with the spinner.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			string[] labels = new string[] { "経度(西端)", "緯度(南端)", "幅(経度)", "高さ(緯度)" };
			for (int i = 0; i < labels.Length; i++)
			{
				Label label = new Label();
				label.Text = labels[i];
				label.AutoSize = true;
				label.Location = new Point((i % 2) * 180, (i / 2) * 26 + 3);
				this.Controls.Add(label);
			}
			numericUpDownX = CreateNumeric(70, 0, -180, 180);
			numericUpDownY = CreateNumeric(250, 0, -90, 90);
			numericUpDownWidth = CreateNumeric(70, 26, 0, 1);
			numericUpDownHeight = CreateNumeric(250, 26, 0, 1);
			this.Name = "ControlTargetSettingGeo";
			this.Size = new Size(360, 52);
			this.ResumeLayout(false);
		}
	}
}
