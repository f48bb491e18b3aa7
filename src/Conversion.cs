using System;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows;
using System.IO;

namespace CoefficientViewer
{
	static class Conversion
	{
		/// <summary>
		/// Converts the given coefficients to an array of RGB values.
		/// </summary>
		/// <param name="coeffs">The coefficients. The first dimension is the the channel (0 = Y, 1 = Cb, 2 = Cr).</param>
		/// <param name="width">The width of the resulting image.</param>
		/// <param name="height">The height of the resulting image.</param>
		/// <returns>An array containing the RGB values as bytes, in linear RGB fashion.</returns>
		public static byte[] ConvertCoefficientsToRGB(double[][] coeffs, int width, int height)
		{
			// Each channel is inverse-transformed separately before the colour conversion, which
			// needs pixel-domain Y, Cb and Cr.
			double[][] noJPGChannels = new double[][] { new double[width * height], new double[width * height], new double[width * height], };
			Interop.InverseDCT(coeffs[0], noJPGChannels[0], width, height);
			Interop.InverseDCT(coeffs[1], noJPGChannels[1], width, height);
			Interop.InverseDCT(coeffs[2], noJPGChannels[2], width, height);
			byte[] rgb = new byte[width * height * 3];
			Interop.YcbcrToRgb(noJPGChannels[0], noJPGChannels[1], noJPGChannels[2], rgb, width * height);
			return rgb;
		}

		/// <summary>
		/// Converts the given array of YCbCr coefficients to an array of RGB values.
		/// </summary>
		/// <param name="coefficients">The array of YCbCr coefficients.
		/// The first dimension encodes the 8x8 block the coefficients belongs to.
		/// The second dimension encodes the row index of the block.
		/// The third dimension encodes the channel.
		/// The fourth dimension encodes the coefficient.</param>
		/// <returns>An array containing the RGB values as bytes, in RGB fashion.</returns>
		public static byte[] ConvertCoefficientsToRGB(double[, , ,] coefficients)
		{
			// Dimension 0 is the horizontal block count and dimension 1 the vertical one, as the
			// loop indexing uses them.
			int itemsH = coefficients.GetLength(0);
			int itemsV = coefficients.GetLength(1);

			// convert back to RGB
			double[][] predRGB = new double[][] { new double[itemsH * itemsV * 64], new double[itemsH * itemsV * 64], new double[itemsH * itemsV * 64] };
			int c = 0;
			for (int row = 0; row < itemsV; row++)
			{
				for (int col = 0; col < itemsH; col++)
				{
					for (int coefficient = 0; coefficient < 64; coefficient++)
					{
						for (int channel = 0; channel < 3; channel++)
						{
							predRGB[channel][c] = coefficients[col, row, channel, coefficient];
						}
						// Advances once per coefficient, not per channel, since all three channels
						// share the same position c.
						c++;
					}
				}
			}
			return Conversion.ConvertCoefficientsToRGB(predRGB, 8 * itemsH, 8 * itemsV);
		}

		/// <summary>
		/// Converts an array of RGB values in linear RGB fashion to a WriteableBitmap.
		/// </summary>
		/// <param name="rgb">The array of bytes encoding the RGB values in linear RGB fashion.</param>
		/// <param name="width">The width of the resulting image.</param>
		/// <param name="height">The height of the resulting image.</param>
		/// <returns>A new WriteableBitmap containing a representation of the given RGB values.</returns>
		public static BitmapSource ConvertRGBToBitmap(byte[] rgb, int width, int height)
		{
			var ret = new WriteableBitmap(width, height, 96, 96, PixelFormats.Rgb24, null);
			// Stride is 3 bytes per pixel with no padding, so rgb must hold exactly width × height
			// × 3 bytes.
			ret.WritePixels(new Int32Rect(0, 0, ret.PixelWidth, ret.PixelHeight), rgb, 3 * ret.PixelWidth, 0);
			return ret;
		}

		/// <summary>
		/// Converts an RGB bitmap to an array of YCbCr values.
		/// </summary>
		/// <param name="bmp">The bitmap to convert. It must be in RGB format.</param>
		/// <returns>An array containing the YCbCr values as double channel wise.</returns>
		public static double[][] ConvertBitmapToYCbCr(BitmapSource bmp)
		{
			int total = bmp.PixelWidth * bmp.PixelHeight;
			byte[] rgb = new byte[total * 3];
			// Assumes 3 bytes per pixel; a bitmap in another format gives a wrong stride or buffer
			// size.
			bmp.CopyPixels(rgb, 3 * bmp.PixelWidth, 0);
			double[][] YCbCr = new double[3][];
			for (int channel = 0; channel < 3; channel++)
				YCbCr[channel] = new double[total];
			Interop.RgbToYcbcr(rgb, YCbCr[0], YCbCr[1], YCbCr[2], total);
			return YCbCr;
		}

		/// <summary>
		/// Saves the given bitmap to the provided path.
		/// </summary>
		/// <param name="bmp">The <see cref="BitmapSource"/> to save.</param>
		/// <param name="path">The path to save it to.</param>
		public static void SaveBitmap(BitmapSource bmp, string path)
		{
			PngBitmapEncoder encoder = new PngBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bmp));
			using (System.IO.FileStream fileStream = System.IO.File.Open(path, System.IO.FileMode.Create))
				encoder.Save(fileStream);
		}

		/// <summary>
		/// Loads a bitmap image from the given URI.
		/// </summary>
		/// <param name="path">The path to the image to load.</param>
		/// <returns>A BitmapSource containing the image data.</returns>
		public static BitmapSource LoadBitmap(Uri path)
		{
			BitmapImage bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.UriSource = path;
			// OnLoad reads all pixels during EndInit, so the file or stream can be closed right
			// after.
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.EndInit();
			return bmp;
		}

		public static BitmapSource LoadBitmap(Stream src)
		{
			BitmapImage bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.StreamSource = src;
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.EndInit();
			return bmp;
		}
	}
}
