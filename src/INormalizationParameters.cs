using System.IO;

namespace CoefficientViewer
{
    /// <summary>
    /// Describes how an image can normalize coefficients.
    /// </summary>
    public interface INormalizationParameters
    {
        double Normalize(double value);
        double Denormalize(double value);

        /// <summary>
        /// Gets the number of bytes to be reserved per coefficient image. E.g. a normalization algorithm
        /// might want to store some kind of metadata.
        /// </summary>
        double AdditionalBytesPerImage { get; }

        /// <summary>
        /// ToStream and FromStream must write and read the same fields in the same order.
        /// </summary>
        void ToStream(BinaryWriter bw);
        void FromStream(BinaryReader br);
    }
}
