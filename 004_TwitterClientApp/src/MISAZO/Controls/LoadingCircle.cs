/*
 * Busy indicator that paints _CircleCount filled circles on a ring. While LoadingAnimation is on,
 * a leading index advances every 100 ms, so the highlight travels round the ring. Each circle's
 * color is interpolated from ColorA at the leading circle to ColorB at the circle furthest behind.
 * Sizes come from the smaller client dimension so the ring always fits.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>
	/// 通信中などを表す、円を輪に並べて回すアニメーション
	/// 先頭の円がColorA、そこから後ろへColorBに近づいていく
	/// </summary>
	public class LoadingCircle : Control
	{
		private int _CircleCount = 8;
		private float _CircleRate = 0.8f;
		private Color _ColorA = Color.DarkCyan;
		private Color _ColorB = Color.White;
		private int _Step;
		private Timer _Timer;

		public LoadingCircle()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
			_Timer = new Timer();
			_Timer.Interval = 100;
			_Timer.Tick += delegate
			{
				// Wraps, so _Step stays in 0.._CircleCount-1.
				_Step = (_Step + 1) % _CircleCount;
				Invalidate();
			};
		}

		/// <summary>円の数</summary>
		[DefaultValue(8)]
		public int CircleCount { get { return _CircleCount; } set { _CircleCount = Math.Max(1, value); _Step = 0; Invalidate(); } }

		/// <summary>円の大きさ(隣の円との間隔に対する直径の割合)</summary>
		[DefaultValue(0.8f)]
		public float CircleRate { get { return _CircleRate; } set { _CircleRate = value; Invalidate(); } }

		/// <summary>先頭の円の色</summary>
		public Color ColorA { get { return _ColorA; } set { _ColorA = value; Invalidate(); } }

		/// <summary>最後の円の色</summary>
		public Color ColorB { get { return _ColorB; } set { _ColorB = value; Invalidate(); } }

		/// <summary>回す(falseなら止めて表示だけする)</summary>
		[DefaultValue(false)]
		public bool LoadingAnimation
		{
			get { return _Timer.Enabled; }
			set { _Timer.Enabled = value; }
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				_Timer.Dispose();
			base.Dispose(disposing);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			float size = Math.Min(ClientSize.Width, ClientSize.Height);
			if (size <= 0)
				return;
			// 輪の半径rと円の直径dは r + d/2 = size/2, d = 2πr/n * rate から決まる
			float pitch = (float)(2 * Math.PI / _CircleCount);
			// Worked example: size 48, 8 circles, rate 0.8 gives pitch ≈ 0.785, r = 24 / 1.314 ≈
			// 18.3 and d ≈ 11.5, so the outer edge sits at 18.3 + 5.7 ≈ 24, the half size.
			float r = size / 2 / (1 + pitch * _CircleRate / 2);
			float d = r * pitch * _CircleRate;
			float cx = ClientSize.Width / 2f;
			float cy = ClientSize.Height / 2f;
			e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
			for (int i = 0; i < _CircleCount; i++)
			{
				// 先頭(_Step)からの遅れ
				int lag = (_Step - i + _CircleCount) % _CircleCount;
				// t runs from 0 at the leading circle to 1 at lag n-1. For example, with 8 circles
				// and _Step 3, circle 3 gets ColorA and circle 4 (lag 7) gets ColorB. A single
				// circle uses 0 to avoid dividing by zero.
				float t = (_CircleCount == 1) ? 0 : (float)lag / (_CircleCount - 1);
				Color color = Color.FromArgb(
					(int)(_ColorA.A + (_ColorB.A - _ColorA.A) * t),
					(int)(_ColorA.R + (_ColorB.R - _ColorA.R) * t),
					(int)(_ColorA.G + (_ColorB.G - _ColorA.G) * t),
					(int)(_ColorA.B + (_ColorB.B - _ColorA.B) * t));
				// Subtracting π/2 puts circle 0 at the top; later indices go clockwise because
				// screen y grows downward.
				double angle = pitch * i - Math.PI / 2;
				float x = cx + (float)(r * Math.Cos(angle)) - d / 2;
				float y = cy + (float)(r * Math.Sin(angle)) - d / 2;
				using (SolidBrush brush = new SolidBrush(color))
					e.Graphics.FillEllipse(brush, x, y, d, d);
			}
		}
	}
}
