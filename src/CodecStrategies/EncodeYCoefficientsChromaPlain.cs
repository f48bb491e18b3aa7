/*
 * Codes the luma channel as quantized DCT coefficients and the two chroma channels in the pixel
 * domain, then run-length and Huffman codes the result through the base class. The stream holds,
 * in order, all 64 Y coefficient planes (every block for coefficient 0, then coefficient 1, and so
 * on), optionally the Cb and Cr DC planes, and optionally the per-pixel Cb and Cr prediction
 * differences. Decode walks the same order with a running index, so EncodeAsDifference,
 * EncodeChromaDiffs and EncodeChromaC0 must match between Encode and Decode.
 */
using System;
using System.Collections;
using System.Linq;
using Huffman_Encoding;

namespace CoefficientViewer.CodecStrategies
{
	/// <summary>
	/// A codec encoding only the Ys as coefficients, encoding the plain Cs and Cr as plain difference information.
	/// </summary>
	public class EncodeYCoefficientsChromaPlain : CodecStrategy
	{
		/// <summary>
		/// Holds one flag per Y coefficient, saying whether its prediction difference is coded
		/// instead of its original value; chroma has no flags here.
		/// </summary>
		public bool[] EncodeAsDifference { get; private set; }

		/// <summary>
		/// Adds the per-pixel Cb and Cr differences to the stream; when false, Decode takes the
		/// chroma entirely from the predictions.
		/// </summary>
		public bool EncodeChromaDiffs { get; set; }

		/// <summary>
		/// Adds the original Cb and Cr DC planes to the stream; Decode steps over these values
		/// without using them.
		/// </summary>
		public bool EncodeChromaC0 { get; set; }

		public EncodeYCoefficientsChromaPlain()
		{
			this.EncodeAsDifference = new bool[64];
		}

		public override void ResetDifferenceInformation()
		{
			for (int i = 0; i < 64; i++)
				this.EncodeAsDifference[i] = false;
		}

		/// <summary>
		/// Calls for channels 1 and 2 are ignored, since only Y coefficients carry flags.
		/// </summary>
		public override void UseDifferenceFor(int channel, int coefficient)
		{
			if (channel == 0)
				this.EncodeAsDifference[coefficient] = true;
		}

		public override void UseOriginalFor(int channel, int coefficient)
		{
			if (channel == 0)
				this.EncodeAsDifference[coefficient] = false;
		}

		public override BitArray Encode(ImagePart[,] coefficients, ImagePart[] plainComponents, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain, out Huffman<short> huffman)
		{
			int partWidth = coefficients[0, 0].Width;
			int partHeight = coefficients[0, 0].Height;
			int width = partWidth * 8;
			int height = partHeight * 8;
			// Y coefficients fill width * height slots (64 per block), chroma differences 2 *
			// width * height, and DC planes 2 per block. A 16x8 image with both options needs 128
			// + 256 + 4 = 388.
			short[] quantized = new short[width * height * (this.EncodeChromaDiffs ? 3 : 1) + (this.EncodeChromaC0 ? partWidth * partHeight * 2 : 0)];

			// for output speed up
			EncodingInformation.QuantizedMax = int.MinValue;
			EncodingInformation.QuantizedMin = int.MaxValue;

			// the quantization factors
			double quantizationDiffs = Math.Pow(2, 14 - quantizationBitDepthDiffs);
			double quantizationPlain = Math.Pow(2, 14 - quantizationBitDepthPlain);

			int i = 0;
			// Y part encoded as coefficients
			for (int channel = 0; channel < 3; channel++)
			{
				// Channels 1 and 2 are visited only for their DC plane.
				if (channel > 0 && !this.EncodeChromaC0)
					break;
				for (int coefficient = 0; coefficient < 64; coefficient++)
				{
					double quantization = this.EncodeAsDifference[coefficient] ? quantizationDiffs : quantizationPlain;
					// For chroma, the Y-flag choice above is overridden: the DC plane always uses
					// the plain step and the original values.
					if (channel > 0)
						quantization = quantizationPlain;
					ImagePart item = coefficients[0, coefficient];
					var rel = this.EncodeAsDifference[coefficient] ? item.Differences : item.Original;
					if (channel > 0)
						rel = coefficients[channel, 0].Original;
					for (int row = 0; row < partHeight; row++)
					{
						for (int col = 0; col < partWidth; col++)
						{
							// quantize the current coefficient and insert it into the sequence
							short q = (short)System.Math.Round(rel[col, row] / quantization);

							// for output speed up
							if (q > EncodingInformation.QuantizedMax) EncodingInformation.QuantizedMax = q;
							if (q < EncodingInformation.QuantizedMin) EncodingInformation.QuantizedMin = q;

							quantized[i++] = q;
						}
					}
					// Each chroma channel emits only one plane, coefficient 0.
					if (channel > 0)
						break;
				}
			}

			if (this.EncodeChromaDiffs)
			{
				// Chroma differences are pixel values indexed by image coordinates, so the loops
				// use the full width and height rather than block counts.
				double quantization = quantizationDiffs;
				for (int channel = 1; channel < 3; channel++)
					for (int row = 0; row < height; row++)
					{
						for (int col = 0; col < width; col++)
						{
							// quantize the current coefficient and insert it into the sequence
							short q = (short)System.Math.Round(plainComponents[channel].Differences[col, row] / quantization);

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
			double[][] YC = new double[][] { new double[width * height], new double[width * height], new double[width * height] };
			for (int coefficient = 0; coefficient < 64; coefficient++)
			{
				// Same step choice as Encode; the Y coefficients go into the block-major layout
				// coefficient + 64 * (col + partWidth * row).
				double quantization = this.EncodeAsDifference[coefficient] ? quantizationDiffs : quantizationPlain;
				for (int row = 0; row < partHeight; row++)
				{
					for (int col = 0; col < partWidth; col++)
					{
						double dec = vector[i++] * quantization;
						YC[0][coefficient + 64 * (col + partWidth * row)] = dec;
					}
				}
			}
			// Moves the read index past the two DC planes so that it lines up with the chroma
			// differences.
			if (this.EncodeChromaC0)
				i += partWidth * partHeight * 2;

			// load chroma
			if (this.EncodeChromaDiffs)
			{
				double quantization = quantizationDiffs;
				for (int channel = 1; channel < 3; channel++)
					for (int row = 0; row < height; row++)
					{
						for (int col = 0; col < width; col++)
						{
							double dec = vector[i++] * quantization;
							YC[channel][col + width * row] = dec;
						}
					}
			}

			// create differences
			for (int coefficient = 0; coefficient < 64; coefficient++)
			{
				// Adds back the Y predictions that Encode subtracted, for flagged coefficients
				// only.
				for (int row = 0; row < partHeight; row++)
				{
					for (int col = 0; col < partWidth; col++)
					{
						// add prediction
						if (this.EncodeAsDifference[coefficient])
							YC[0][coefficient + 64 * (col + partWidth * row)] += predictionsSource.Coefficients[0, coefficient].Predictions[col, row];
					}
				}
			}

			// add prediction chroma
			if (this.EncodeChromaDiffs)
				for (int channel = 1; channel < 3; channel++)
				{
					for (int row = 0; row < 8 * partHeight; row++)
					{
						for (int col = 0; col < 8 * partWidth; col++)
						{
							// Chroma rows use a stride of 8 * partWidth, the width rounded down to
							// whole blocks.
							YC[channel][col + 8 * partWidth * row] += predictionsSource.YCbCr[channel].Predictions[col, row];
						}
					}
				}
			else
			// use chroma prediction
				for (int channel = 1; channel < 3; channel++)
					for (int row = 0; row < 8 * partHeight; row++)
						for (int col = 0; col < 8 * partWidth; col++)
							YC[channel][col + 8 * partWidth * row] = predictionsSource.YCbCr[channel].Predictions[col, row];

			// undo zig zag, calculate inverse DCT and create non-YCbCr bitmap
			double[] YPart = new double[width * height];
			// Only Y needs the inverse DCT; Cb and Cr are already pixel values.
			Interop.InverseDCT(YC[0], YPart, width, height);

			// convert YCbCr to RGB
			byte[] rgb = new byte[width * height * 3];
			Interop.YcbcrToRgb(YPart, YC[1], YC[2], rgb, width * height);
			return rgb;
		}

		public override string ToString()
		{
			return "Encode Y coefficients, chroma plain (" + (this.EncodeChromaDiffs ? "with" : "without") + " chroma differences, " + (this.EncodeChromaC0 ? "with" : "without") + " chroma C0)";
		}
	}
}
