/*
 * Image-quality and statistics helpers: error measures between two bitmaps of equal size, a gray
 * level for a PSNR value, and the Shannon entropy of a sequence in bits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;

namespace CoefficientViewer
{
    internal static class Utils
    {
        

        /// <summary>
        /// Converts both images to Rgb24, so each pixel is three bytes in rows of width×3, then
        /// averages absolute and squared differences over every channel value. PSNR is
        /// 20·log10(255) − 10·log10(mse) in dB; identical images give mse 0 and so positive
        /// infinity.
        /// </summary>
        public static void CalcPSNR(BitmapSource original, BitmapSource compare, out double mse, out double psnr, out double absoluteDifference)
        {
            if(compare.PixelHeight != original.PixelHeight || compare.PixelWidth != original.PixelWidth)
                throw new ArgumentException("The selected image has different dimensions than the current one.", "Load image");

            FormatConvertedBitmap originalRgb = new FormatConvertedBitmap(original, System.Windows.Media.PixelFormats.Rgb24, null, 1.0);
            FormatConvertedBitmap compareRgb = new FormatConvertedBitmap(compare, System.Windows.Media.PixelFormats.Rgb24, null, 1.0);

            var originalPixels = new byte[original.PixelWidth * original.PixelHeight * 3];
            var comparePixels = new byte[compare.PixelWidth * compare.PixelHeight * 3];

            originalRgb.CopyPixels(originalPixels, original.PixelWidth * 3, 0);
            compareRgb.CopyPixels(comparePixels, compareRgb.PixelWidth * 3, 0);

            absoluteDifference = 0;
            mse = 0;
            for (int x = 0; x < original.PixelWidth; x++)
            {
                for (int y = 0; y < original.PixelHeight; y++)
                {
                    for (int comp = 0; comp < 3; comp++)
                    {
                        int idx = x * 3 + y * 3 * compare.PixelWidth + comp;
                        int diff = comparePixels[idx] - originalPixels[idx];

                        absoluteDifference += Math.Abs(diff);
                        mse += diff*diff;
                    }
                }
            }

            var numberOfValues = original.PixelWidth * original.PixelHeight * 3;

            absoluteDifference /= numberOfValues;
            mse /= numberOfValues;

            psnr = 20*Math.Log10(255) - 10*Math.Log10(mse);
        }

        public static void MapPSNRToColor(double psnr, byte[] rgb)
        {
            // map 15db to 0 and 50db to 255
            double scaled = Math.Max(0, Math.Min(1, (psnr - 15)/(50-15)));

            // The result is clamped to the ends of the ramp. For example, 32.5 dB gives a scaled
            // value of 0.5, which truncates to byte 127, and all three channels get the same gray.
            byte b = (byte) ((1 - scaled)*0 + scaled*255);

            rgb[0] = b;
            rgb[2] = b;
            rgb[1] = b;
        }

        /// <summary>
        /// Counts each distinct value, sums −p·ln p over their frequencies and divides by ln 2 to
        /// get bits. For example, a, a, b, b gives 1 bit, and an empty sequence gives 0.
        /// </summary>
        public static double CalcEntropy<T>(IEnumerable<T> values)
        {
            Dictionary<T, int> dict = new Dictionary<T, int>();

            int count = 0;
            foreach (var val in values)
            {
                if (dict.ContainsKey(val))
                {
                    dict[val] = dict[val] + 1;
                }
                else
                {
                    dict.Add(val, 1);
                }
                count++;
            }

            {
                double entropy = 0;
                foreach (KeyValuePair<T, int> keyValuePair in dict)
                {
                    var p = (double)keyValuePair.Value / count;
                    entropy -= p * Math.Log(p);
                }
                entropy /= Math.Log(2);
                return entropy;
            }
        }


    }
}
