/*
 * Blurs a 32bpp ARGB bitmap in place with a two-pass running-sum box blur. A horizontal pass
 * averages each row into separate red, green and blue arrays, and a vertical pass averages those
 * arrays down each column. It then scales every channel by darkenBy and writes opaque pixels back
 * over the original. At the image edges, sample positions are clamped to the first or last pixel.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;


namespace MyMediaEchoService
{
	/// <summary>
	/// Fast box blur of a bitmap, optionally darkening the result.
	/// </summary>
	public class Blur
	{
		public static void FastBlur(Bitmap SourceImage, int radius, double darkenBy)
		{
			// get the image
			Rectangle sourceRect = new Rectangle(0, 0, SourceImage.Width, SourceImage.Height);
			int[] blurred = new int[sourceRect.Width * sourceRect.Height];
			int[] pixels = new int[sourceRect.Width * sourceRect.Height];
			BitmapData sourceData = SourceImage.LockBits(sourceRect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			System.Runtime.InteropServices.Marshal.Copy(sourceData.Scan0, pixels, 0, pixels.Length);
			SourceImage.UnlockBits(sourceData);
			// With radius below 1 the method returns before the write-back, so the image is left
			// unchanged.
			if (radius < 1)
				return;
			int w = sourceRect.Width;
			int h = sourceRect.Height;
			int wm = w - 1;
			int hm = h - 1;
			int wh = w * h;
			int div = radius + radius + 1;
			int[] r = new int[wh];
			int[] g = new int[wh];
			int[] b = new int[wh];
			int rsum, gsum, bsum, x, y, i, p, yp, yi, yw;
			int[] vmin = new int[max(w, h)];
			int[] vmax = new int[max(w, h)];
			// Lookup table from a window sum to its average; the largest sum is 255 * div, so it
			// always fits. For example, radius 2 gives div 5, and a sum of 1000 maps to 200.
			int[] dv = new int[256 * div];
			for (i = 0; i < 256 * div; i++)
			{
				dv[i] = (i / div);
			}

			yw = yi = 0;
			for (y = 0; y < h; y++)
			{
				rsum = 0;
				gsum = 0;
				bsum = 0;
				for (i = -radius; i <= radius; i++)
				{
					// Positions outside the row clamp to its ends, so with radius 2 the first
					// window counts pixel 0 three times.
					int pixel = pixels[yi + min(wm, max(i, 0))];
					rsum += (pixel & 0xff0000) >> 16;
					gsum += (pixel & 0x00ff00) >> 8;
					bsum += (pixel & 0x0000ff);
				}
				for (x = 0; x < w; x++)
				{
					r[yi] = dv[rsum];
					g[yi] = dv[gsum];
					b[yi] = dv[bsum];
					if (y == 0)
					{
						// These bounds depend only on x, so they are filled once on the first row
						// and reused; vmin is the pixel entering the window, vmax the one leaving
						// it.
						vmin[x] = min(x + radius + 1, wm);
						vmax[x] = max(x - radius, 0);
					}
					int pix1 = pixels[yw + vmin[x]];
					int pix2 = pixels[yw + vmax[x]];
					// Each step adds the entering pixel and removes the leaving one, so the cost
					// per pixel does not grow with radius.
					rsum += ((pix1 & 0xff0000) - (pix2 & 0xff0000)) >> 16;
					gsum += ((pix1 & 0x00ff00) - (pix2 & 0x00ff00)) >> 8;
					bsum += (pix1 & 0x0000ff) - (pix2 & 0x0000ff);
					yi++;
				}
				yw += w;
			}

			for (x = 0; x < w; x++)
			{
				rsum = gsum = bsum = 0;
				yp = -radius * w;
				for (i = -radius; i <= radius; i++)
				{
					// Row offsets are clamped between the first row and the start of the last row.
					yi = max(0, min(yp, hm * w)) + x;
					rsum += r[yi];
					gsum += g[yi];
					bsum += b[yi];
					yp += w;
				}
				yi = x;
				for (y = 0; y < h; y++)
				{
					// Alpha is forced to 0xff, and each channel average is multiplied by darkenBy
					// before packing.
					blurred[yi] = unchecked((int)0xff000000) | (unchecked((int)(dv[rsum] * darkenBy)) << 16) | (unchecked((int)(dv[gsum] * darkenBy)) << 8) | (unchecked((int)(dv[bsum] * darkenBy)));
					if (x == 0)
					{
						// Vertical bounds are stored premultiplied by w, so they add directly to
						// the column index x.
						vmin[y] = min(y + radius + 1, hm) * w;
						vmax[y] = max(y - radius, 0) * w;
					}
					p = x + vmin[y];
					int p2 = x + vmax[y];
					rsum += r[p] - r[p2];
					gsum += g[p] - g[p2];
					bsum += b[p] - b[p2];
					yi += w;
				}
			}

			sourceData = SourceImage.LockBits(sourceRect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
			System.Runtime.InteropServices.Marshal.Copy(blurred, 0, sourceData.Scan0, blurred.Length);
			SourceImage.UnlockBits(sourceData);
		}

		private static int min(int a, int b)
		{
			return Math.Min(a, b);
		}
		private static int max(int a, int b)
		{
			return Math.Max(a, b);
		}
	}
}
