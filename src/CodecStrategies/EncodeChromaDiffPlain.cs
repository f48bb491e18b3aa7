using System;
using System.Collections;
using System.Linq;
using Huffman_Encoding;

namespace CoefficientViewer.CodecStrategies
{
	/// <summary>
	/// A codec encoding the YCrCb coefficients, encoding the C diffs plain.
	/// The quality curve is chosen for a good image quality.
	/// </summary>
	class EncodeChromaDiffPlain : CodecStrategy
	{
		public override BitArray Encode(ImagePart[,] coefficients, ImagePart[] plainComponents, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain,
			out Huffman<short> huffman)
		{
			int partWidth = coefficients[0, 0].Width;
			int partHeight = coefficients[0, 0].Height;
			// Sized for 64 × 3 × blocks, which equals the count of Y coefficients plus two
			// full-resolution chroma planes (8×8 pixels per block per channel).
			short[] quantized = new short[partWidth * partHeight * 64 * 3];

			// for output speed up
			EncodingInformation.QuantizedMax = int.MinValue;
			EncodingInformation.QuantizedMin = int.MaxValue;

			// the quantization factors
			double quantizationDiffs = Math.Pow(2, 14 - quantizationBitDepthDiffs);
			double quantizationPlain = Math.Pow(2, 14 - quantizationBitDepthPlain);

			// Values are written sequentially: all Y planes, then Cb differences, then Cr
			// differences; Decode reads them in exactly this order.
			int i = 0;
			// y encoded as coefficients
			for (int coefficient = 0; coefficient < 64; coefficient++)
			{
				// quantize the current coefficient and insert it into the sequence	
				double quant = quantizationPlain;
				// Y blocks are emitted in zigzag order, so low-frequency planes come first, which
				// favours long runs for the RLE.
				byte index = StreamOrder.InverseZigZag[coefficient];
				ImagePart item = coefficients[0, index];
				var rel = item.Original;
				for (int row = 0; row < partHeight; row++)
				{
					for (int col = 0; col < partWidth; col++)
					{

						short q = (short)System.Math.Round(rel[col, row] / quant);
						// for output speed up
						if (q > EncodingInformation.QuantizedMax) EncodingInformation.QuantizedMax = q;
						if (q < EncodingInformation.QuantizedMin) EncodingInformation.QuantizedMin = q;
						quantized[i++] = q;

					}
				}
			}


			// chroma encoded as differences
			for (int channel = 1; channel < 3; channel++)
			{
				double quant = quantizationDiffs;
				ImagePart item = plainComponents[channel];

				var rel = item.Differences;
				// Chroma is written per pixel, not per coefficient, at block size × 8 resolution.
				for (int row = 0; row < partHeight * 8; row++)
				{
					for (int col = 0; col < partWidth * 8; col++)
					{

						short q = (short)System.Math.Round(rel[col, row] / quant);
						// for output speed up
						if (q > EncodingInformation.QuantizedMax) EncodingInformation.QuantizedMax = q;
						if (q < EncodingInformation.QuantizedMin) EncodingInformation.QuantizedMin = q;
						quantized[i++] = q;
					}
				}
			}

			return this.Encode(quantized, out huffman);
		}

		public override byte[] Decode(BitArray bitstream, int width, int height, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain, Huffman<short> huffman, ImageData predictionsSource)
		{
			int partWidth = width / 8;
			int partHeight = height / 8;
			// decode
			var encoded = huffman.Decode(bitstream);
			short[] vector = RLE<short>.Decode(encoded).ToArray();

			// the dequantization factors
			double quantizationDiffs = Math.Pow(2, 14 - quantizationBitDepthDiffs);
			double quantizationPlain = Math.Pow(2, 14 - quantizationBitDepthPlain);

			int i = 0;

			// Y part usually encoded as coefficients
			double[] YPart = new double[64 * partWidth * partHeight];
			for (int coefficient = 0; coefficient < 64; coefficient++)
			{
				double quantization = quantizationPlain;
				byte index = StreamOrder.InverseZigZag[coefficient];
				for (int row = 0; row < partHeight; row++)
				{
					for (int col = 0; col < partWidth; col++)
					{

						double dec = vector[i++] * quantization;
						// Puts the value back at its natural coefficient position, reversing the
						// zigzag reordering done at encode.
						YPart[index + 64 * (col + partWidth * row)] = dec;
					}
				}
			}
			// undo zig zag, calculate inverse DCT and create non-YCbCr bitmap
			double[] YPartRGB = new double[YPart.Length];
			// Only Y went through the DCT; chroma is already in the pixel domain and skips the
			// inverse transform.
			Interop.InverseDCT(YPart, YPartRGB, width, height);

			// add CbCr part
			double[][] CbCr = new double[2][];
			for (int channel = 1; channel < 3; channel++)
			{
				CbCr[channel - 1] = new double[width * height];
				double quantization = quantizationDiffs;

				for (int row = 0; row < height; row++)
				{
					for (int col = 0; col < width; col++)
					{

						double dec = vector[i++] * quantization;
						// Chroma is stored as residuals, so the prediction of the supplied image
						// data is added back per pixel.
						CbCr[channel - 1][col + row * width] = dec + predictionsSource.YCbCr[channel].Predictions[col, row];

					}
				}
			}

			// convert YCbCr to RGB
			byte[] rgb = new byte[width * height * 3];
			Interop.YcbcrToRgb(YPartRGB, CbCr[0], CbCr[1], rgb, width * height);
			return rgb;
		}

		/// <summary>
		/// This codec has a fixed layout, so per-coefficient difference choices are ignored.
		/// </summary>
		public override void ResetDifferenceInformation()
		{
			// nothing to do here
		}

		public override void UseDifferenceFor(int channel, int coefficient)
		{
			// nothing to do here
		}

		public override void UseOriginalFor(int channel, int coefficient)
		{
			// nothing to do here
		}

		public override string ToString()
		{
			return "Encode original Y coeffs, chroma diff plain";
		}
	}
}
