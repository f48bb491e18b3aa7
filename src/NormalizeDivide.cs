using System;
using System.IO;
using System.Linq;

namespace CoefficientViewer
{
    /// <summary>
    /// This INormalizationParameter implementation will calculate a single divisor that can be used to normalize the image
    /// by taking values from [-1024, 1024] to smaller ranges.
    /// </summary>
    public class NormalizeDivide : INormalizationParameters
    {
        private byte divisor;

        /// <summary>
        /// Multiplier that undoes Normalize.
        /// </summary>
        public double DenormalizationFactor
        {
            get { return divisor * 64; }
        }
        public double Normalize(double value)
        {
            // Results lie within -1..1 when the divisor came from FromMinMax; e.g. divisor 16 maps
            // 1024 to 1 and -512 to -0.5.
            return value / (divisor * 64);
        }

        public double Denormalize(double value)
        {
            return value * divisor * 64;
        }

        public static NormalizeDivide FromMinMax(double min, double max, int pixels)
        {
            var abs = Math.Max(Math.Abs(min), Math.Abs(max));
            // Steps of 64, rounded up so the largest magnitude maps to at most 1; e.g. 1000 gives
            // ceil(15.6) = 16. Magnitudes up to 1024 need at most 16. An all-zero plane gets 1, so
            // it is not divided by zero.
            var divisor = (byte)Math.Max(1, Math.Ceiling(abs / 64));
            return new NormalizeDivide() { divisor = divisor };
        }

        public double AdditionalBytesPerImage
        {
            get { return 1; }
        }

        public void ToStream(BinaryWriter bw)
        {
            // One byte per image, matching AdditionalBytesPerImage.
            bw.Write(this.divisor);
        }

        public void FromStream(BinaryReader br)
        {
            this.divisor = br.ReadByte();
        }

        public override bool Equals(object obj)
        {
            var o = obj as NormalizeDivide;
            if (o == null) return false;
            return
                this.divisor == o.divisor;
        }

        public override int GetHashCode()
        {
            return this.divisor.GetHashCode();
        }
    }
}
