/*
 * Hands the image to WPF's JpegBitmapEncoder instead of the custom quantizer and coder. Encode
 * rebuilds RGB pixels from the coefficients, using prediction differences where EncodeAsDifference
 * is set, and stores the JPEG file bytes as the bitstream. Decode loads that file, goes back to
 * YCbCr and then to DCT coefficients, adds the predictions back for the same flagged coefficients
 * and converts to RGB24. No Huffman coder is produced, and neither the plain bit depth nor
 * plainComponents is read.
 */
using System.Collections;
using System.Linq;
using System.Text;
using Huffman_Encoding;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Media;

namespace CoefficientViewer.CodecStrategies
{
	/// <summary>
	/// Uses the standard JPEG codec to export/decode.
	/// </summary>
	internal class EncodeJPEG : EncoderWithCoefficientWiseDifference
	{
		public override BitArray Encode(ImagePart[,] coefficients, ImagePart[] plainComponents, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain,
			out Huffman<short> huffman)
		{
			// convert back to RGB
			int partWidth = coefficients[0, 0].Width;
			int partHeight = coefficients[0, 0].Height;
			double[][] predRGB = new double[][] { new double[64 * partWidth * partHeight], new double[64 * partWidth * partHeight], new double[64 * partWidth * partHeight] };
			for (int coefficient = 0; coefficient < 64; coefficient++)
			{
				for (int channel = 0; channel < 3; channel++)
				{
					for (int row = 0; row < partHeight; row++)
					{
						for (int col = 0; col < partWidth; col++)
						{
							predRGB[channel][coefficient + 64 * (col + partWidth * row)] = this.EncodeAsDifference[channel, coefficient]  ? coefficients[channel, coefficient].Differences[col, row]: coefficients[channel, coefficient].Original[col, row];
						}
					}
				}
			}
			byte[] rgb = Conversion.ConvertCoefficientsToRGB(predRGB, partWidth * 8, partHeight * 8);
			var bmp = Conversion.ConvertRGBToBitmap(rgb, partWidth * 8, partHeight * 8);

			var encoder = new JpegBitmapEncoder();
			// Maps the difference bit depth linearly onto JPEG quality: depth 2 gives 1, depth 16
			// gives 100, and depth 9 gives (int)50.5 = 50.
			encoder.QualityLevel = (int)((quantizationBitDepthDiffs - 2) * 99.0 / 14.0 + 1);
			encoder.Frames.Add(BitmapFrame.Create(bmp));

			using (MemoryStream stream = new MemoryStream())
			{
				encoder.Save(stream);
				// No Huffman coder exists for this stream, so the out value is null.
				huffman = null;
				var dat = stream.ToArray();
				// This is the stream length in bytes, the same unit the base class reports as bits
				// / 8.
				EncodingInformation.HuffEncodedSize = stream.Length;
				return new BitArray(dat);
			}
		}

		public override byte[] Decode(BitArray bitstream, int width, int height, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain, Huffman<short> huffman, ImageData predictionsSource)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				// leaveOpen is true so that disposing the writer does not close the stream that is
				// read next.
				using (BinaryWriter writer = new BinaryWriter(stream, Encoding.Default, true))
					bitstream.WriteToBinaryStream(writer);
				// Rewind, since writing left the position at the end and the bitmap loader reads
				// from the current position.
				stream.Seek(0, SeekOrigin.Begin);
				var decodedSource = Conversion.LoadBitmap(stream);
				// ConvertBitmapToYCbCr copies three bytes per pixel, so the decoded JPEG is
				// converted to Rgb24 first.
				var fc = new FormatConvertedBitmap(decodedSource, PixelFormats.Rgb24, null, 1);
				// rgb to YCbCr
				double[][] YCbCr = Conversion.ConvertBitmapToYCbCr(fc);
				// YCbCr to coefficients
				double[][] fromJPG = new double[3][];
				for (int i = 0; i < 3; i++)
					fromJPG[i] = new double[fc.PixelWidth * fc.PixelHeight];
				for (int i = 0; i < 3; i++)
					Interop.ForwardDCT(YCbCr[i], fromJPG[i], fc.PixelWidth, fc.PixelHeight);
				// undo Prediction
				int partWidth = fc.PixelWidth / 8;
				int partHeight = fc.PixelHeight / 8;
				for (int coefficient = 0; coefficient < 64; coefficient++)
				{
					for (int channel = 0; channel < 3; channel++)
					{
						// create differences
						if (this.EncodeAsDifference[channel, coefficient])
							for (int row = 0; row < partHeight; row++)
							{
								for (int col = 0; col < partWidth; col++)
								{
									// add prediction
									fromJPG[channel][coefficient + 64 * (col + partWidth * row)] += predictionsSource.Coefficients[channel, coefficient].Predictions[col, row];
								}
							}
					}
				}
				// calculate from coefficients to YCbCr and revert YCbCr to RGB
				for (int i = 0; i < 3; i++)
					Interop.InverseDCT(fromJPG[i], YCbCr[i], fc.PixelWidth, fc.PixelHeight);
				// fromJPG now holds the corrected coefficients; ConvertCoefficientsToRGB runs the
				// inverse DCT and the YCbCr-to-RGB step on them.
				return Conversion.ConvertCoefficientsToRGB(fromJPG, width, height);
			}
		}

		public override string ToString()
		{
			return "Use default JPEG encoder";
		}
	}
}
