using System;
using System.Linq;
using Xunit;

namespace CoefficientViewer.Tests
{
    public class InteropTests
    {
        [Fact]
        public void FlatBlockHasOnlyItsScaledDC()
        {
            var dct = new double[64];

            Interop.ForwardDCT(Enumerable.Repeat(10.0, 64).ToArray(), dct, 8, 8);

            Assert.Equal(640, dct[0], 9);
            Assert.All(dct.Skip(1), c => Assert.Equal(0, c, 9));
        }

        [Fact]
        public void InverseDCTGivesThePlaneBack()
        {
            var random = new Random(1);
            var plane = Enumerable.Range(0, 16 * 8).Select(i => random.NextDouble() * 255 - 128).ToArray();
            var dct = new double[plane.Length];
            var back = new double[plane.Length];

            Interop.ForwardDCT(plane, dct, 16, 8);
            Interop.InverseDCT(dct, back, 16, 8);

            for (var i = 0; i < plane.Length; i++)
                Assert.Equal(plane[i], back[i], 9);
        }

        [Fact]
        public void HorizontalCosineLandsAtCoefficientOne()
        {
            var plane = Enumerable.Range(0, 64).Select(i => 50 * Math.Cos((2 * (i % 8) + 1) * Math.PI / 16)).ToArray();
            var dct = new double[64];

            Interop.ForwardDCT(plane, dct, 8, 8);

            Assert.Equal(1, Array.IndexOf(dct, dct.Max()));
            Assert.All(dct.Where((c, k) => k != 1), c => Assert.Equal(0, c, 9));
        }

        [Fact]
        public void ColourConversionRoundTrips()
        {
            var random = new Random(2);
            var rgb = new byte[3 * 20];
            random.NextBytes(rgb);
            double[] y = new double[20], cb = new double[20], cr = new double[20];
            var back = new byte[rgb.Length];

            Interop.RgbToYcbcr(rgb, y, cb, cr, 20);
            Interop.YcbcrToRgb(y, cb, cr, back, 20);

            for (var i = 0; i < rgb.Length; i++)
                Assert.InRange(back[i] - rgb[i], -1, 1);
        }

        [Fact]
        public void PureRedIsLevelShiftedWithPositiveCr()
        {
            double[] y = new double[1], cb = new double[1], cr = new double[1];

            Interop.RgbToYcbcr(new byte[] { 255, 0, 0 }, y, cb, cr, 1);

            Assert.Equal(0.299 * 255 - 128, y[0], 9);
            Assert.True(cr[0] > 0);
        }
    }
}
