using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CoefficientViewer.Tests
{
    public class NormalizationTests
    {
        static readonly double[] Values = { -300, -0.5, 0, 125.25, 500 };
        // An all-zero plane, and one whose minimum is positive.
        static readonly double[][] Planes = { Values, new double[] { 0, 0, 0 }, new double[] { 40, 75.5, 300 } };

        [Theory]
        [InlineData(typeof(NormalizeDivide))]
        [InlineData(typeof(NormalizeShiftDivide))]
        [InlineData(typeof(NormalizeAbsDivide))]
        public void NormalizeStaysWithinOneAndDenormalizeUndoesIt(Type type)
        {
            foreach (var plane in Planes)
            {
                var n = new NormalizationParametersCreator(type).Create(plane.Min(), plane.Max(), plane.Length);

                var normalized = plane.Select(n.Normalize).ToArray();

                Assert.All(normalized, v => Assert.InRange(v, -1, 1));
                Assert.Equal(plane, normalized.Select(n.Denormalize), new ToleranceComparer());
            }
        }

        class NoFromMinMax : INormalizationParameters
        {
            public double Normalize(double value) { return value; }
            public double Denormalize(double value) { return value; }
            public double AdditionalBytesPerImage { get { return 0; } }
            public void ToStream(BinaryWriter bw) { }
            public void FromStream(BinaryReader br) { }
        }

        [Fact]
        public void CreatorRefusesTypesItCannotCreate()
        {
            Assert.Throws<ArgumentException>(() => new NormalizationParametersCreator(typeof(NoFromMinMax)));
            Assert.Throws<ArgumentException>(() => new NormalizationParametersCreator(typeof(string)));
        }

        [Fact]
        public void PlanesReadBackTheirNormalizationDataInOrder()
        {
            var parts = new ImagePart[4];
            for (var i = 0; i < parts.Length; i++)
                parts[i] = new ImagePart(2, 2, Mappings.CoeffMapping);
            parts[1].NormalizationParameters = NormalizeDivide.FromMinMax(-1000, 700, 4);
            parts[2].NormalizationParameters = NormalizeShiftDivide.FromMinMax(-100, 300, 4);
            // Created for more pixels than the plane has, as coefficient planes are in YCbCr steps.
            parts[3].NormalizationParameters = NormalizeAbsDivide.FromMinMax(-300, 500, 100);
            foreach (var v in Values)
                parts[3].NormalizationParameters.Normalize(v);
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            foreach (var part in parts)
                part.WriteNormalizationDataToStream(writer);
            stream.Position = 0;
            var reader = new BinaryReader(stream);

            foreach (var part in parts)
            {
                var read = new ImagePart(2, 2, Mappings.CoeffMapping);
                read.ReadNormalizationData(reader);
                if (part.NormalizationParameters == null)
                {
                    Assert.Null(read.NormalizationParameters);
                    continue;
                }
                Assert.IsType(part.NormalizationParameters.GetType(), read.NormalizationParameters);
                Assert.Equal(part.NormalizationParameters.AdditionalBytesPerImage, read.NormalizationParameters.AdditionalBytesPerImage);
                var inputs = new[] { 0.25, 0.5, 0.75, 1, 0.125 };
                Assert.Equal(inputs.Select(part.NormalizationParameters.Denormalize), inputs.Select(read.NormalizationParameters.Denormalize));
            }
            Assert.Equal(stream.Length, stream.Position);
        }
    }

    class ToleranceComparer : System.Collections.Generic.IEqualityComparer<double>
    {
        public bool Equals(double a, double b) { return Math.Abs(a - b) < 1e-9; }
        public int GetHashCode(double d) { return 0; }
    }
}
