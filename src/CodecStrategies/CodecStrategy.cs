using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Huffman_Encoding;

namespace CoefficientViewer.CodecStrategies
{
	/// <summary>
	/// A codec turns coefficient planes into a bitstream and back to RGB24; Encode and Decode must
	/// be given the same bit depths and difference settings or the stream is misread.
	/// </summary>
	public abstract class CodecStrategy
	{
		/// <summary>
		/// Encodes the provided coefficients as a bitstream.
		/// </summary>
		/// <param name="coefficients">The coefficients per channel and coefficient number as produced by the <see cref="Codec.BlockWiseAndZigZagDCT"/>.</param>
		/// <param name="plainComponents">The plain components as computed by the codec.</param>
		/// <param name="quantizationBitDepthDiffs">The amount of bits used to represent the quantized differences.</param>
		/// <param name="quantizationBitDepthPlain">The amount of bits used to represent the plain DC coefficients.</param>
		/// <param name="huffman">The used Huffman coder, if any. This parameter can be set to <code>null</code>, if the codec uses another algorithm.</param>
		/// <returns>The encoded data as a BitArray.</returns>
		public abstract BitArray Encode(
			ImagePart[,] coefficients,
			ImagePart[] plainComponents,
			byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain,
			out Huffman<short> huffman
		);

		/// <summary>
		/// Returns a byte array which encodes a bitmap in RGB24 format from the given Huffman encoded string of coefficients and their dimensions.
		/// </summary>
		/// <param name="bitstream">The bit stream to decode.</param>
		/// <param name="width">The output's width in pixels.</param>
		/// <param name="height">The output's height in pixels.</param>
		/// <param name="quantizationBitDepthDiffs">The amount of bits used to represent the quantized differences.</param>
		/// <param name="quantizationBitDepthPlain">The amount of bits used to represent the plain DC coefficients.</param>
		/// <param name="huffman">The used Huffman decoder, if any. This parameter can be set to <code>null</code>, if another algorithm was used for encoding.</param>
		/// <param name="predictionsSource">The image data whose predictions should be used.</param>
		public abstract byte[] Decode(BitArray bitstream, int width, int height,
			byte quantizationBitDepthDiffs, byte quantizationBitDepthPlain, Huffman<short> huffman,
			ImageData predictionsSource);

		/// <summary>
		/// Resets the information about for which coefficients the differences should be used.
		/// </summary>
		public abstract void ResetDifferenceInformation();

		/// <summary>
		/// Marks the given coefficient as being encoded as difference.
		/// </summary>
		/// <param name="channel">The channel of the coefficient.</param>
		/// <param name="coefficient">The coefficient number.</param>
		public abstract void UseDifferenceFor(int channel, int coefficient);

		/// <summary>
		/// Marks the given coefficient as being encoded normally.
		/// </summary>
		/// <param name="channel">The channel of the coefficient.</param>
		/// <param name="coefficient">The coefficient number.</param>
		public abstract void UseOriginalFor(int channel, int coefficient);

		/// <summary>
		/// Encodes the given array of integers to a bitstream.
		/// </summary>
		/// <param name="data">The data to encode.</param>
		/// <param name="huffman">The huffman coder used for the encoding.</param>
		/// <returns>The encoded data as a <see cref="BitArray"/>.</returns>
		protected BitArray Encode(short[] data, out Huffman<short> huffman)
		{
			// Run-length coding comes first, so the Huffman table is built over RLE symbols rather
			// than raw coefficients; Decode must invert in the reverse order, Huffman then RLE.
			IEnumerable<short> rle = RLE<short>.Encode(data);
			// The table is built from this very data and returned through the out parameter; the
			// bitstream cannot be decoded without that same instance.
			huffman = new Huffman<short>(rle);
			var ret = huffman.Encode(rle);
			// Bits divided by 8, so the size is in bytes and may be fractional, e.g. 1001 bits
			// gives 125.125.
			EncodingInformation.HuffEncodedSize = ret.Count / 8.0;
			return ret;
		}
	}

	/// <summary>
	/// Abstract class for codecs with information about the usage of differences for coefficients.
	/// </summary>
	public abstract class EncoderWithCoefficientWiseDifference : CodecStrategy
	{
		/// <summary>
		/// The bool array about the encoding difference information.
		/// </summary>
		public bool[,] EncodeAsDifference { get; private set; }

		/// <summary>
		/// Creates a new <see cref="EncoderWithCoefficientWiseDifference"/> object.
		/// </summary>
		public EncoderWithCoefficientWiseDifference()
		{
			// Three channels by 64 coefficients per 8x8 block; indices outside that range throw.
			this.EncodeAsDifference = new bool[3, 64];
		}

		/// <summary>
		/// Marks the given coefficient as being encoded as difference.
		/// </summary>
		/// <param name="channel">The channel of the coefficient.</param>
		/// <param name="coefficient">The coefficient number.</param>
		public override void UseDifferenceFor(int channel, int coefficient)
		{
			this.EncodeAsDifference[channel, coefficient] = true;
		}

		/// <summary>
		/// Marks the given coefficient as being encoded normally.
		/// </summary>
		/// <param name="channel">The channel of the coefficient.</param>
		/// <param name="coefficient">The coefficient number.</param>
		public override void UseOriginalFor(int channel, int coefficient)
		{
			this.EncodeAsDifference[channel, coefficient] = false;
		}

		/// <summary>
		/// Resets the information about for which coefficients the differences should be used.
		/// </summary>
		public override void ResetDifferenceInformation()
		{
			for (int channel = 0; channel < 3; channel++)
			{
				for (int coeff = 0; coeff < 64; coeff++)
				{
					this.EncodeAsDifference[channel, coeff] = false;
				}
			}
		}
	}
}
