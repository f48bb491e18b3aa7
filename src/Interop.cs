using System;
using System.Threading.Tasks;

namespace CoefficientViewer
{
    /// <summary>
    /// The bridge to the native part: the colour conversion and the 8x8 block DCT are done here,
    /// the regression tree field learner is handed on to RTFLearner.
    /// </summary>
    static class Interop
    {
        /// <summary>
        /// JFIF's full-range conversion; every plane is centred on 0, so Y is shifted by -128.
        /// </summary>
        public static void RgbToYcbcr(byte[] rgb, double[] y, double[] cb, double[] cr, int count)
        {
            for (var i = 0; i < count; i++)
            {
                double r = rgb[3 * i], g = rgb[3 * i + 1], b = rgb[3 * i + 2];
                y[i] = 0.299 * r + 0.587 * g + 0.114 * b - 128;
                cb[i] = -0.168736 * r - 0.331264 * g + 0.5 * b;
                cr[i] = 0.5 * r - 0.418688 * g - 0.081312 * b;
            }
        }

        public static void YcbcrToRgb(double[] y, double[] cb, double[] cr, byte[] rgb, int count)
        {
            for (var i = 0; i < count; i++)
            {
                var l = y[i] + 128;
                rgb[3 * i] = ToByte(l + 1.402 * cr[i]);
                rgb[3 * i + 1] = ToByte(l - 0.34414 * cb[i] - 0.71414 * cr[i]);
                rgb[3 * i + 2] = ToByte(l + 1.772 * cb[i]);
            }
        }

        private static byte ToByte(double d)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(d)));
        }

        /// <summary>
        /// basis[u, x] = C(u) cos((2x + 1) u pi / 16) / 2, C(0) = 1 / sqrt(2): the JPEG DCT-II is
        /// the product of one row and one column factor.
        /// </summary>
        private static readonly double[,] basis = CreateBasis();

        private static double[,] CreateBasis()
        {
            var b = new double[8, 8];
            for (var u = 0; u < 8; u++)
                for (var x = 0; x < 8; x++)
                    b[u, x] = (u == 0 ? Math.Sqrt(0.5) : 1) * Math.Cos((2 * x + 1) * u * Math.PI / 16) / 2;
            return b;
        }

        /// <summary>
        /// src is a row-major plane; dst gets 64 coefficients per block, k = 8 v + u, blocks in
        /// row-major block order. Outputs are 8 times the JPEG DCT, so a flat block of m has DC 64 m.
        /// </summary>
        public static void ForwardDCT(double[] src, double[] dst, int width, int height)
        {
            Transform(src, dst, width, height, true);
        }

        public static Task ForwardDCTAsync(double[] src, double[] dst, int width, int height)
        {
            return Task.Run(() => ForwardDCT(src, dst, width, height));
        }

        public static void InverseDCT(double[] src, double[] dst, int width, int height)
        {
            Transform(src, dst, width, height, false);
        }

        private static void Transform(double[] src, double[] dst, int width, int height, bool forward)
        {
            var blocksX = width / 8;
            var temp = new double[64];
            for (var by = 0; by < height / 8; by++)
                for (var bx = 0; bx < blocksX; bx++)
                {
                    var block = 64 * (bx + blocksX * by);
                    var pixel = 8 * bx + 8 * by * width;
                    // Rows first: temp[8 a + j] transforms along j, then along a.
                    for (var a = 0; a < 8; a++)
                        for (var j = 0; j < 8; j++)
                        {
                            var sum = 0.0;
                            for (var i = 0; i < 8; i++)
                                sum += forward ? basis[j, i] * src[pixel + i + a * width] : basis[i, j] * src[block + 8 * a + i];
                            temp[8 * a + j] = sum;
                        }
                    for (var b = 0; b < 8; b++)
                        for (var j = 0; j < 8; j++)
                        {
                            var sum = 0.0;
                            for (var i = 0; i < 8; i++)
                                sum += forward ? basis[b, i] * temp[8 * i + j] : basis[i, b] * temp[8 * i + j];
                            if (forward)
                                dst[block + 8 * b + j] = 8 * sum;
                            else
                                dst[pixel + j + b * width] = sum / 8;
                        }
                }
        }

        public static Task<string> TrainAndPredictAsync(int[] widths, int[] heights, double[] input, double[] output, int numFeatures, int numSeries,
            int factors, bool useBasis, int treeDepth, double[] results)
        {
            return Task.Run(() => RTFLearner.TrainAndPredict(widths, heights, input, output, numFeatures, numSeries, factors, useBasis, treeDepth, results));
        }

        public static void Predict(string rtf, int width, int height, double[] input, double[] output, int numFeatures, bool trace)
        {
            RTFLearner.Predict(rtf, width, height, input, output, numFeatures, trace);
        }

        public static void SetQuantizationFactors(double[] factors)
        {
            RTFLearner.SetQuantizationFactors(factors);
        }

        public static void ResetPreviousFrequencies()
        {
            RTFLearner.ResetPreviousFrequencies();
        }
    }
}
