/*
 * Makes a 32-bit ARGB grayscale copy of a bitmap by drawing it through a color matrix that leaves
 * alpha unchanged.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace MISAZO.Utility
{
	/// <summary>
	/// 画像のグレースケール化
	/// </summary>
	public static class BitmapGrayScale
	{
		/// <summary>
		/// 画像のグレースケールのコピーを作る(透明度はそのまま)
		/// </summary>
		/// <param name="src">元の画像</param>
		/// <returns>グレースケールの画像</returns>
		public static Bitmap Convert(Bitmap src)
		{
			Bitmap dst = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
			// Each of the first three rows gives one input channel's weight, applied equally to
			// output R, G and B, so pure red (255,0,0) becomes about (76,76,76); the alpha row
			// passes alpha through.
			ColorMatrix cm = new ColorMatrix(new float[][] {
				new float[] { 0.299f, 0.299f, 0.299f, 0, 0 },
				new float[] { 0.587f, 0.587f, 0.587f, 0, 0 },
				new float[] { 0.114f, 0.114f, 0.114f, 0, 0 },
				new float[] { 0, 0, 0, 1, 0 },
				new float[] { 0, 0, 0, 0, 1 },
			});
			using (ImageAttributes ia = new ImageAttributes())
			using (Graphics g = Graphics.FromImage(dst)) {
				ia.SetColorMatrix(cm);
				g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
			}
			return dst;
		}
	}
}
