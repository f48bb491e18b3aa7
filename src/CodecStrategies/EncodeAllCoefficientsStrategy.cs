/*
 * Quantizes every channel's 64 DCT coefficient planes into one array, placed by StreamOrder, and
 * lets the base class run-length and Huffman code it. Decode reads the same slots back,
 * dequantizes, adds the predictions back for difference-coded coefficients and converts to RGB24.
 * The inherited EncodeAsDifference flags, UseOnlyNonDifferences and StreamOrder must hold the same
 * values at decode time as at encode time, or values land in the wrong place or get the wrong step
 * size.
 */
using System;
using System.Collections;
using System.Linq;
using Huffman_Encoding;

namespace CoefficientViewer.CodecStrategies
{
	/// <summary>
	/// The most basic of strategies encoding all calculated coefficients, optionally as difference.
	/// </summary>
	public class EncodeAllCoefficientsStrategy : EncoderWithCoefficientWiseDifference, IHasStreamOrder
	{
		#region IMPLEMENTATION

		#region properties etc.

		/// <summary>
		/// Maps (block column, block row, channel, coefficient) to a position in the flat stream.
		/// It must send every tuple to a distinct index below partWidth * partHeight * 192, since a
		/// repeated index is overwritten and an unused one stays zero.
		/// </summary>
		public Func<int, int, int, int, int> StreamOrder { get; set; }

		/// <summary>
		/// When set, every coefficient is coded from its original value but with the difference
		/// step size, and Decode adds no predictions.
		/// </summary>
		public bool UseOnlyNonDifferences { get; set; }

		#endregion properties etc.

		#region encoding

		public override BitArray Encode(ImagePart[,] coefficients, ImagePart[] plainComponents, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain,
			out Huffman<short> huffman)
		{
			if (this.StreamOrder == null)
				throw new InvalidOperationException("Cannot encode without a stream order.");

			int partWidth = coefficients[0, 0].Width;
			int partHeight = coefficients[0, 0].Height;
			short[] quantized = new short[partWidth * partHeight * 64 * 3];

			// for output speed up
			EncodingInformation.QuantizedMax = int.MinValue;
			EncodingInformation.QuantizedMin = int.MaxValue;

			// the quantization to the desired bit depth
			double quantizationDiffs = Math.Pow(2, 14 - quantizationBitDepthDiffs);
			// The step size is 2^(14 - depth): a depth of 10 gives 16, so a coefficient of 100
			// becomes Round(6.25) = 6.
			double quantizationPlain = Math.Pow(2, 14 - quantizationBitDepthPlain);

			for (int channel = 0; channel < 3; channel++)
			{
				for (int coefficient = 0; coefficient < 64; coefficient++)
				{
					// quantization factor of the current coefficient
					double quantization = this.EncodeAsDifference[channel, coefficient] || this.UseOnlyNonDifferences ? quantizationDiffs : quantizationPlain;
					ImagePart item = coefficients[channel, coefficient];
					var rel = this.EncodeAsDifference[channel, coefficient] && !this.UseOnlyNonDifferences ? item.Differences : item.Original;
					for (int row = 0; row < partHeight; row++)
					{
						for (int col = 0; col < partWidth; col++)
						{
							// quantize the current coefficient and insert it into the sequence
							short q = (short)System.Math.Round(rel[col, row] / quantization);

							// for output speed up
							if (q > EncodingInformation.QuantizedMax) EncodingInformation.QuantizedMax = q;
							if (q < EncodingInformation.QuantizedMin) EncodingInformation.QuantizedMin = q;

							quantized[this.StreamOrder(col, row, channel, coefficient)] = q;
						}
					}
				}
			}

			return this.Encode(quantized, out huffman);
		}

		#endregion encoding

		#region decoding

		public override byte[] Decode(BitArray bitstream, int width, int height, byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain, Huffman<short> huffman, ImageData predictionsSource)
		{
			int partWidth = width / 8;
			// These are block counts; width and height are expected in whole 8x8 blocks, matching
			// the part dimensions used by the encoder.
			int partHeight = height / 8;
			// decode
			var encoded = huffman.Decode(bitstream);
			short[] vector = RLE<short>.Decode(encoded).ToArray();

			// the dequantization factors
			double quantizationDiffs = Math.Pow(2, 14 - quantizationBitDepthDiffs);
			double quantizationPlain = Math.Pow(2, 14 - quantizationBitDepthPlain);

			// simply assigns the decoded channel-wise vector to the coefficient array
			double[][] coefficients = new double[][] { new double[width * height], new double[width * height], new double[width * height] };
			for (int coefficient = 0; coefficient < 64; coefficient++)
			{
				for (int channel = 0; channel < 3; channel++)
				{
					double quantization = this.EncodeAsDifference[channel, coefficient] || this.UseOnlyNonDifferences ? quantizationDiffs : quantizationPlain;
					for (int row = 0; row < partHeight; row++)
					{
						for (int col = 0; col < partWidth; col++)
						{
							double dec = vector[this.StreamOrder(col, row, channel, coefficient)] * quantization;
							// Block-major layout for Conversion: the 64 coefficients of a block
							// are contiguous, and blocks go left to right, then top to bottom.
							// With partWidth 4, coefficient 5 of block (1, 2) lands at 5 + 64 * (1
							// + 4 * 2) = 581.
							coefficients[channel][coefficient + 64 * (col + partWidth * row)] = dec;
						}
					}
				}
			}

			// create differences
			if (!this.UseOnlyNonDifferences)
				for (int channel = 0; channel < 3; channel++)
				{
					for (int coefficient = 0; coefficient < 64; coefficient++)
					{
						for (int row = 0; row < partHeight; row++)
						{
							for (int col = 0; col < partWidth; col++)
							{
								if (this.EncodeAsDifference[channel, coefficient])
								{
									// predictionsSource must hold the predictions the encoder
									// subtracted, otherwise each reconstructed coefficient is off
									// by the difference between the two predictions.
									coefficients[channel][coefficient + 64 * (col + partWidth * row)] += predictionsSource.Coefficients[channel, coefficient].Predictions[col, row];
								}
							}
						}
					}
				}

			// undo zigzag and calculate inverse DCT
			return Conversion.ConvertCoefficientsToRGB(coefficients, width, height);
		}

		#endregion decoding

		#endregion IMPLEMENTATION

		public override string ToString()
		{
			return "Encode all coefficients (" + (UseOnlyNonDifferences ? "without differences" : "using differences") + ")";
		}
	}
}
