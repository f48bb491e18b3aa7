using System;
using System.IO;

namespace CoefficientViewer
{
    /// <summary>
    /// Normalizes by adding (shift), then dividing (divisor)
    /// </summary>
    public class NormalizeShiftDivide : INormalizationParameters
    {
        private byte shift;
        private byte divisor;

        public double Normalize(double value)
        {
            // Shift counts in steps of 32 and the divisor in steps of 64. For min -100 and max
            // 300, shift 4 and divisor 7 give (-100+128)/448 = 0.0625 and 428/448 ≈ 0.955.
            return (value + shift * 32) / (divisor * 64);
        }

        public double Denormalize(double value)
        {
            return value * divisor * 64 - shift * 32;
        }

        public static NormalizeShiftDivide FromMinMax(double min, double max, int pixels)
        {
            // A positive minimum needs no shift.
            var shift = (byte)Math.Max(0, Math.Ceiling(-min / 32));
            // Rounded up so max maps to at most 1. An all-zero plane gets divisor 1, so it is not
            // divided by zero.
            var divisor = (byte)Math.Max(1, Math.Ceiling((max + shift * 32) / 64));
            return new NormalizeShiftDivide() { shift = shift, divisor = divisor };
        }

        public double AdditionalBytesPerImage
        {
            get { return 2; }
        }

        public void ToStream(BinaryWriter bw)
        {
            // Shift is written before the divisor, matching the 2 bytes in
            // AdditionalBytesPerImage. FromStream must read in the same order.
            bw.Write(shift);
            bw.Write(divisor);
        }

        public void FromStream(BinaryReader br)
        {
            shift = br.ReadByte();
            divisor = br.ReadByte();
        }

        public override bool Equals(object obj)
        {
            var o = obj as NormalizeShiftDivide;
            if (o == null) return false;
            return
                divisor == o.divisor &&
                shift == o.shift;
        }

        public override int GetHashCode()
        {
            // Equal objects hash alike; swapped pairs such as (1,2) and (2,1) collide.
            return (divisor + shift).GetHashCode();
        }
    }
}
