using System.Collections.Generic;
using System.IO;
using System.Linq;
using CoefficientViewer.CodecStrategies;
using Huffman_Encoding;
using Xunit;

namespace CoefficientViewer.Tests
{
    public class HuffmanTests
    {
        internal static Huffman<short> ThroughStream(Huffman<short> huffman)
        {
            var table = new MemoryStream();
            huffman.WriteToStream(table);
            table.Position = 0;
            return Huffman<short>.FromStream(table);
        }

        [Fact]
        public void RunHeavySequenceWithExtremeValuesRoundTrips()
        {
            var data = new List<short> { short.MinValue, short.MinValue, 7, 0, 0, short.MaxValue, 1, 2, 2 };
            data.AddRange(Enumerable.Repeat((short)0, 70000));
            data.AddRange(new short[] { 3, 0, 0, 0, short.MinValue });

            var rle = RLE<short>.Encode(data).ToList();
            var huffman = new Huffman<short>(rle);
            var bits = huffman.Encode(rle);

            Assert.True(rle.Count < 30);
            Assert.Equal(data, RLE<short>.Decode(ThroughStream(huffman).Decode(bits)));
        }

        [Fact]
        public void SingleSymbolTakesOneBitEach()
        {
            var data = new short[] { -4, -4, -4 };
            var huffman = new Huffman<short>(data);

            var bits = huffman.Encode(data);

            Assert.Equal(3, bits.Count);
            Assert.Equal(data, ThroughStream(huffman).Decode(bits));
        }
    }

    /// <summary>
    /// The codecs' Decode takes an ImageData, whose WPF bitmap keeps it from loading under Mono; the
    /// stream is decoded here as far as Decode begins, through the table read back from its stream.
    /// </summary>
    public class CodecTests
    {
        const int Size = 16, Blocks = Size / 8;
        static readonly int[] DiffCoefficients = { 1, 8, 9 };
        readonly byte[] rgb = new byte[3 * Size * Size];
        readonly ImagePart[,] coefficients = new ImagePart[3, 64];
        readonly ImagePart[] ycbcr = new ImagePart[3];

        public CodecTests()
        {
            for (var i = 0; i < Size * Size; i++)
                for (var c = 0; c < 3; c++)
                    rgb[3 * i + c] = (byte)(30 + 9 * (i % Size) + (c + 1) * 4 * (i / Size) + (i % 3 == 0 ? 20 : 0));
            var planes = new[] { new double[Size * Size], new double[Size * Size], new double[Size * Size] };
            Interop.RgbToYcbcr(rgb, planes[0], planes[1], planes[2], Size * Size);
            for (var c = 0; c < 3; c++)
            {
                ycbcr[c] = new ImagePart(Size, Size, Mappings.YMapping, Mappings.DiffMapping);
                for (var i = 0; i < Size * Size; i++)
                    ycbcr[c].Original[i % Size, i / Size] = ycbcr[c].Predictions[i % Size, i / Size] = planes[c][i];
                var dct = new double[Size * Size];
                Interop.ForwardDCT(planes[c], dct, Size, Size);
                for (var k = 0; k < 64; k++)
                {
                    coefficients[c, k] = new ImagePart(Blocks, Blocks, Mappings.CoeffMapping) { CoeffData = true };
                    for (var b = 0; b < Blocks * Blocks; b++)
                        coefficients[c, k].Original[b % Blocks, b / Blocks] = dct[k + 64 * b];
                }
            }
            foreach (var k in DiffCoefficients)
                for (var b = 0; b < Blocks * Blocks; b++)
                    coefficients[0, k].Predictions[b % Blocks, b / Blocks] = coefficients[0, k].Original[b % Blocks, b / Blocks];
        }

        static CodecStrategy Codec(int index)
        {
            return new CodecStrategy[]
            {
                new EncodeAllCoefficientsStrategy(),
                new EncodeAllCoefficientsStrategy() { UseOnlyNonDifferences = true },
                new EncodeYCoefficientsChromaPlain(),
                new EncodeYCoefficientsChromaPlain() { EncodeChromaDiffs = true },
                new EncodeYCoefficientsChromaPlain() { EncodeChromaC0 = true, EncodeChromaDiffs = true },
                new EncodeChromaDiffPlain()
            }[index];
        }

        /// <summary>
        /// Encodes as ImageData.EncodeDecode does at 14 bits (quantization step 1) and decodes the
        /// symbols with the table read back from its stream.
        /// </summary>
        short[] EncodeAndDecodeSymbols(CodecStrategy codec)
        {
            codec.ResetDifferenceInformation();
            foreach (var k in DiffCoefficients)
                codec.UseDifferenceFor(0, k);
            if (codec is IHasStreamOrder hasStreamOrder)
                hasStreamOrder.StreamOrder = StreamOrder.Construct(Blocks, Blocks, StreamComponent.X, StreamComponent.Y, StreamComponent.Channel, StreamComponent.CoefficientZigZag);
            var bits = codec.Encode(coefficients, ycbcr, 14, 14, out var huffman);
            return RLE<short>.Decode(HuffmanTests.ThroughStream(huffman).Decode(bits)).ToArray();
        }

        [Theory]
        [InlineData(0, 3 * Size * Size)]
        [InlineData(1, 3 * Size * Size)]
        [InlineData(2, Size * Size)]
        [InlineData(3, 3 * Size * Size)]
        [InlineData(4, 3 * Size * Size + 2 * Blocks * Blocks)]
        [InlineData(5, 3 * Size * Size)]
        public void EveryHuffmanCodecStreamsTheYDCPlaneFirst(int codec, int length)
        {
            var symbols = EncodeAndDecodeSymbols(Codec(codec));

            Assert.Equal(length, symbols.Length);
            for (var b = 0; b < Blocks * Blocks; b++)
                Assert.Equal((short)System.Math.Round(coefficients[0, 0].Original[b % Blocks, b / Blocks]), symbols[b]);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EncodeAllCoefficientsGivesTheSourceImageBack(bool onlyNonDifferences)
        {
            var codec = new EncodeAllCoefficientsStrategy() { UseOnlyNonDifferences = onlyNonDifferences };
            var symbols = EncodeAndDecodeSymbols(codec);

            // As Decode rebuilds it: block-wise coefficients, predictions added to the differences.
            var planes = new[] { new double[Size * Size], new double[Size * Size], new double[Size * Size] };
            for (var c = 0; c < 3; c++)
                for (var k = 0; k < 64; k++)
                    for (var b = 0; b < Blocks * Blocks; b++)
                    {
                        int x = b % Blocks, y = b / Blocks;
                        planes[c][k + 64 * b] = symbols[codec.StreamOrder(x, y, c, k)];
                        if (codec.EncodeAsDifference[c, k] && !onlyNonDifferences)
                            planes[c][k + 64 * b] += coefficients[c, k].Predictions[x, y];
                    }
            var decoded = Conversion.ConvertCoefficientsToRGB(planes, Size, Size);

            for (var i = 0; i < rgb.Length; i++)
                Assert.InRange(decoded[i] - rgb[i], -3, 3);
        }
    }
}
