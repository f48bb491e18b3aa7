using System;
using System.Linq;

namespace CoefficientViewer
{
    /// <summary>
    /// This class defines various common mappings from normalized images (i.e. -255..255 grayscale images) to RGB values.
    /// </summary>
    public static class Mappings
    {
        /// <summary>
        /// Saturates to 0..255 before the byte cast, so out-of-range channel values stick at black
        /// or full intensity.
        /// </summary>
        private static byte Clamp(double d)
        {
            return (byte)Math.Min(255, Math.Max(0, d));
        }

        /// <summary>
        /// Outputs coefficient values as blue for negative values and red for positive values with an adjustable maximum value.
        /// </summary>
        public static MappingDelegate CoeffMapping = (value, maxVal) =>
        {
            // Intensity is |value| / maxVal scaled to 255 and capped; e.g. -50 with maxVal 100
            // gives blue 127. Zero gives black.
            if (value < 0) return new Color(0, 0, (byte)(Math.Min(-value / maxVal * 255, 255))); else return new Color((byte)(Math.Min(value / maxVal * 255, 255)), 0, 0);
        };
        
        /// <summary>
        /// Visualizes color or grayscales images when the image data just represents the Y-component of Ycbcr color space images.
        /// </summary>
        public static MappingDelegate YMapping = (value, maxVal) =>
        {
            // No clamping here: -128 gives black and 127 gives white, so inputs are expected
            // within -128..127.
            var v = value + 128;
            return new Color((byte)v, (byte)v, (byte)v);
        };

        /// <summary>
        /// Visualizes color or grayscales images when the image data just represents the Cb-component of Ycbcr color space images.
        /// </summary>
        public static MappingDelegate CbMapping = (value, maxVal) => new Color(128, Clamp(128 - 0.34414 * value), Clamp(128 + 1.772 * value));

        /// <summary>
        /// Visualizes color or grayscales images when the image data just represents the Cr-component of Ycbcr color space images.
        /// </summary>
        public static MappingDelegate CrMapping = (value, maxVal) => new Color(Clamp(128 + 1.402 * value), Clamp(128 - 0.71414 * value), 128);

        /// <summary>
        /// Visualizes difference values as blue for negative values and red for positive values, scaled relative to the maximum value.
        /// </summary>
        public static MappingDelegate DiffMapping = (value, maxVal) =>
        {
            // Much stronger gain than CoeffMapping: with maxVal 1024 the factor is 8, so 20 gives
            // red 160 and anything from 32 up saturates.
            value *= 8192 / maxVal;
            if (value < 0) return new Color(0, 0, Clamp(-value)); else return new Color(Clamp(value), 0, 0);
        };
    }
}
