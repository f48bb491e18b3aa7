/*
 * Keeps one shared divisor plus one sign bit per pixel, so pixels are scaled as magnitudes and
 * their signs restored later. FromMinMax picks the divisor, Normalize runs once per pixel in order
 * and records each sign, and Denormalize replays those signs in that same order through its own
 * index.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;

namespace CoefficientViewer
{
    /// <summary>
    /// This INormalizationParameter implementation will calculate a single divisor that can be used to normalize the image
    /// by taking values from [-1024, 1024] to smaller ranges. It will also save the sign for every single pixel.
    /// </summary>
    public class NormalizeAbsDivide : INormalizationParameters
    {
        private byte divisor;
        BitArray signs;

        public NormalizeAbsDivide(int pixels)
        {
            signs = new BitArray(pixels);
        }

        private int currentWriteIdx = 0;
        public double Normalize(double value)
        {
            signs[currentWriteIdx++] = Math.Sign(value) == -1;
            // Each call advances the write index, so calls past the pixel count given at
            // construction fall outside the BitArray.
            return Math.Abs(value) / (divisor * 64);
        }

        private int currentReadIdx = 0;
        public double Denormalize(double value)
        {
            return value * divisor * 64 * (signs[currentReadIdx++] ? -1 : 1);
        }

        public double AdditionalBytesPerImage
        {
            // One divisor byte plus one bit per pixel; e.g. 1000 pixels cost 126 bytes.
            get { return 1 + ((double)signs.Length) / 8; }
        }

        public static NormalizeAbsDivide FromMinMax(double min, double max, int pixels)
        {
            var abs = Math.Max(Math.Abs(min), Math.Abs(max));
            // E.g. min -300 and max 100 give ceil(300 / 64) = 5, so magnitudes are divided by 320.
            var divisor = (byte)Math.Max(1, Math.Ceiling(abs / 64));
            return new NormalizeAbsDivide(pixels) { divisor = divisor };
        }

        public void ToStream(BinaryWriter bw)
        {
            bw.Write(this.divisor);
            this.signs.WriteToBinaryStream(bw);
        }

        public void FromStream(BinaryReader br)
        {
            this.divisor = br.ReadByte();
            this.signs.ReadFromBinaryStream(br);
        }

        public override bool Equals(object obj)
        {
            var o = obj as NormalizeAbsDivide;
            if (o == null) return false;
            if (this.divisor != o.divisor) return false;
            // Only the divisor and the number of signs are compared, not the sign bits themselves.
            if (this.signs.Length != o.signs.Length) return false;
            return true;
        }

        public override int GetHashCode()
        {
            return this.divisor.GetHashCode();
        }
    }
}
