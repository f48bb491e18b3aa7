/*
 * Pairs a set of source coefficient images with the target image they predict, and writes or reads
 * that pairing as 32-bit integers on binary streams. WriteToStream emits the source count, then
 * each source's coefficient and channel, then the target's pair. FromStream reads them back in the
 * same order, so the two methods must change together.
 */
using System.IO;

namespace CoefficientViewer
{
    public class PredictionStep
    {
        public CoefficientImage[] Sources { get; private set; }
        public CoefficientImage Target { get; private set; }

        public PredictionStep(CoefficientImage[] sources, CoefficientImage target)
        {
            Sources = sources;
            Target = target;
        }

        public void WriteToStream(BinaryWriter bw)
        {
            bw.Write(Sources.Length);
            foreach (var source in Sources)
            {
                bw.Write(source.Coeff);
                bw.Write(source.Channel);
            }
            bw.Write(Target.Coeff);
            bw.Write(Target.Channel);
        }

        public static PredictionStep FromStream(BinaryReader br)
        {
            var sourcesLength = br.ReadInt32();
            var sources = new CoefficientImage[sourcesLength];
            int sCoeff, sChannel;
            for (int i = 0; i < sourcesLength; i++)
            {
                sCoeff = br.ReadInt32();
                sChannel = br.ReadInt32();
                sources[i] = new CoefficientImage(sCoeff, sChannel);
            }

            // C# evaluates arguments left to right, so the coefficient is read before the channel,
            // matching the write order.
            var target = new CoefficientImage(br.ReadInt32(), br.ReadInt32());

            return new PredictionStep(sources, target);
        }

        public override string ToString()
        {
            return "Prediction for coefficient " + Target.Coeff + " (channel " + Target.Channel + ")";
        }
    }
}
