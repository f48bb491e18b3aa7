/*
 * Predicts planes 1 to 63 of all three channels one at a time from the same three plane-0 sources.
 * Each channel's plane 0 is copied to the output first, and the frequency state is cleared before
 * every prediction. Progress advances once per plane, and an abort ends the run after the current
 * plane.
 */
using System.Threading.Tasks;

namespace CoefficientViewer.PredictionStrategies {
    class PredictEverythingFromC0ResetFrequencies : IPredictionStrategy {
        public async Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager) {
            // 189 is 3 channels times 63 planes, one Step(1) per inner iteration.
            progressManager.Start(189);
            for (int channel = 0; channel < 3; ++channel) {
                copyToOutput(0, channel);
                for (int plane = 1; plane < 64; ++plane) {
                    // The reset sits inside the plane loop, so no prediction starts from counts
                    // left by the previous one.
                    Interop.ResetPreviousFrequencies();
                    await predictionMethod(new PredictionMaker()
                        .AddSources(0, 0, 0, 1, 0, 2)
                        .AddTarget(plane, channel)
                        .Make(),
                        false);
                    progressManager.Step(1);
                    if (progressManager.Abort) {
                        progressManager.Stop();
                        return;
                    }
                }
            }
            progressManager.Stop();
        }

        public string Name { get { 
            return "Predict everything from C0, reset frequencies"; 
        } }

        public string Description { get {
            return "Predicts every coefficient image from all channels' C0 image. Before prediction the frequency cache is reset.";
        } }
    }
}
