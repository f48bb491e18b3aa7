using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CoefficientViewer.Tests
{
    public class WorkspaceTests
    {
        [Fact]
        public void PredictionStepRoundTrips()
        {
            var step = new PredictionMaker().AddSources(0, 0, 5, 1, 0, 3).AddTarget(17, 2).Make()[0];
            var stream = new MemoryStream();
            step.WriteToStream(new BinaryWriter(stream));
            stream.Position = 0;

            var read = PredictionStep.FromStream(new BinaryReader(stream));

            Assert.Equal(step.Sources, read.Sources);
            Assert.Equal(step.Target, read.Target);
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void PredictionMakerRefusesMisuse()
        {
            Assert.Throws<InvalidOperationException>(() => new PredictionMaker().AddTarget(1, 0));
            Assert.Throws<InvalidOperationException>(() => new PredictionMaker().AddSources(0, 0).AddSources(1, 0));
            Assert.Throws<InvalidOperationException>(() => new PredictionMaker().AddSources(0, 0).AddTarget(1, 0).AddSources(0, 0).Make());
            Assert.Throws<InvalidOperationException>(() => new PredictionMaker().Make());
            Assert.Throws<ArgumentException>(() => new PredictionMaker().AddSources(64, 0));
            Assert.Throws<ArgumentException>(() => new PredictionMaker().AddSources(0, 0).AddTarget(0, 6));

            var maker = new PredictionMaker().AddSources(0, 0).AddTarget(1, 0);
            Assert.Single(maker.Make());
            Assert.Throws<InvalidOperationException>(() => maker.Make());
        }

        [Fact]
        public void StreamOrderMapsEveryCoefficientToItsOwnPosition()
        {
            const int blocksX = 3, blocksY = 2;
            var order = StreamOrder.Construct(blocksX, blocksY, StreamComponent.X, StreamComponent.Y, StreamComponent.Channel, StreamComponent.CoefficientZigZag);

            var positions = (from x in Enumerable.Range(0, blocksX)
                             from y in Enumerable.Range(0, blocksY)
                             from channel in Enumerable.Range(0, 3)
                             from c in Enumerable.Range(0, 64)
                             select order(x, y, channel, c)).ToList();

            Assert.Equal(Enumerable.Range(0, blocksX * blocksY * 3 * 64), positions.OrderBy(p => p));
        }
    }
}
