/*
 * Builds an Icon from any image by scaling it into a 32-bit ARGB bitmap, copying its rows
 * bottom-up, and writing a complete single-image icon stream in memory that Icon then reads.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace MISAZO.Utility
{
	/// <summary>
	/// アイコンに関する処理
	/// </summary>
	public static class IconUtility
	{
		/// <summary>
		/// 画像を指定サイズに縮小(拡大)して、32bit(アルファつき)のアイコンにする。
		/// アイコンファイルの形をメモリ上に作って読むので、ハンドルの後始末は要らない
		/// </summary>
		public static Icon FromImage(Image image, int width, int height)
		{
			byte[] pixels = new byte[width * height * 4];
			using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb))
			{
				using (Graphics g = Graphics.FromImage(bmp))
				{
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;
					g.DrawImage(image, 0, 0, width, height);
				}
				//下の行から順に並べる(BMPの並び)
				BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
				try
				{
					for (int y = 0; y < height; y++)
					{
						// Stride may exceed width*4, so each row is copied separately; row y lands
						// at row height-1-y because bitmap data is stored bottom-up.
						Marshal.Copy(new System.IntPtr(data.Scan0.ToInt64() + (long)data.Stride * y), pixels, (height - 1 - y) * width * 4, width * 4);
					}
				}
				finally
				{
					bmp.UnlockBits(data);
				}
			}

			// The AND mask has one bit per pixel, padded to whole 4-byte units per row: width 16
			// gives (16+31)/32*4 = 4 bytes, and a 16x16 image totals 40+1024+64 = 1128 bytes.
			int maskStride = (width + 31) / 32 * 4;
			int imageSize = 40 + pixels.Length + maskStride * height;

			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			//ICONDIR
			w.Write((short)0);
			w.Write((short)1);
			w.Write((short)1);
			//ICONDIRENTRY
			w.Write((byte)(width >= 256 ? 0 : width));
			w.Write((byte)(height >= 256 ? 0 : height));
			w.Write((byte)0);
			w.Write((byte)0);
			w.Write((short)1);
			w.Write((short)32);
			w.Write(imageSize);
			// Image data starts after the 6-byte header and the single 16-byte entry written
			// above.
			w.Write(22);
			//BITMAPINFOHEADER(高さはXORとANDの2枚分)
			w.Write(40);
			w.Write(width);
			w.Write(height * 2);
			w.Write((short)1);
			w.Write((short)32);
			w.Write(0);
			w.Write(pixels.Length + maskStride * height);
			w.Write(0);
			w.Write(0);
			w.Write(0);
			w.Write(0);
			//XOR(色とアルファ)、AND(すべて0: 透明度はアルファで表す)
			w.Write(pixels);
			w.Write(new byte[maskStride * height]);
			w.Flush();

			ms.Position = 0;
			return new Icon(ms);
		}
	}
}
