/*
 * Runs two predictions in sequence. The first has three sources and target (0, 4), and the second
 * adds (0, 4) as a fourth source for target (0, 5). An abort is honoured only between the two.
 */
using System.Threading.Tasks;

namespace CoefficientViewer.PredictionStrategies {
    class PredictOnlyPlainChroma : IPredictionStrategy {
        public async Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager) {
            progressManager.Start(2 * 63);
            PredictionStep[] steps1 = new PredictionMaker()
                                        .AddSources(0, 1, 0, 2, 0, 3)
                                        .AddTarget(0, 4)
                                        .Make();
            await predictionMethod(steps1, false);
            // Each prediction counts as 63 steps, so the two together fill the 126 set in Start.
            progressManager.Step(1 * 63);
            if (progressManager.Abort) {
                progressManager.Stop();
                return;
            }
            PredictionStep[] steps2 = new PredictionMaker()
                                        .AddSources(0, 1, 0, 2, 0, 3, 0, 4)
                                        .AddTarget(0, 5)
                                        .Make();
            await predictionMethod(steps2, false);
            progressManager.Step(1 * 63);
            progressManager.Stop();
        }

        public string Name { get {
            return "Predict only plain chroma";
            } }

        public string Description { get {
            return "Predicts plain chroma images.";
        } }
    }
}
