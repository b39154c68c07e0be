/*
 * Toolbar button whose image can be drawn greyed while the button stays enabled and clickable.
 * When Gray is set and there is an image and an owner, OnPaint draws the normal background through
 * the owner's renderer, then the image centred in disabled style.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MISAZO.Controls
{
	/// <summary>
	/// 灰色(無効風)表示を切り替えられるツールバーボタン
	/// 機能がオフの状態を表すのに使い、Grayでもクリックはできる
	/// </summary>
	public class ToolStripButtonGray : ToolStripButton
	{
		private bool _Gray;

		/// <summary>灰色で表示する</summary>
		[DefaultValue(false)]
		public bool Gray
		{
			get { return _Gray; }
			set
			{
				if (_Gray == value)
					return;
				_Gray = value;
				Invalidate();
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			if (!_Gray || Image == null || Owner == null)
			{
				base.OnPaint(e);
				return;
			}
			// 背景は通常通り、画像だけ灰色で描く
			Owner.Renderer.DrawButtonBackground(new ToolStripItemRenderEventArgs(e.Graphics, this));
			Image image = Image;
			int x = (Width - image.Width) / 2;
			int y = (Height - image.Height) / 2;
			ControlPaint.DrawImageDisabled(e.Graphics, image, x, y, Color.Transparent);
		}
	}
}
