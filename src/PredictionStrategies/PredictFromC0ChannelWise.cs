/*
 * Builds one combined prediction per channel that covers planes 1 to 63 from the three plane-0
 * sources, so each channel makes a single prediction call instead of 63. Progress counts channels,
 * and an abort stops after the current channel.
 */
using System.Threading.Tasks;

namespace CoefficientViewer.PredictionStrategies {
    class PredictFromC0ChannelWise : IPredictionStrategy {
        public async Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager) {
            // One step per channel, since each channel makes one prediction call.
            progressManager.Start(3);
            for (int channel = 0; channel < 3; ++channel) {
                copyToOutput(0, channel);
                PredictionMaker predictionMaker = new PredictionMaker();
                for (int plane = 1; plane < 64; ++plane) {
                    // The same maker gathers 63 source-and-target entries, and all of them go out
                    // in the single Make call below.
                    predictionMaker.AddSources(0, 0, 0, 1, 0, 2).AddTarget(plane, channel);
                }
                await predictionMethod(predictionMaker.Make(), false);
                progressManager.Step(1);
                if (progressManager.Abort) {
                    progressManager.Stop();
                    return;
                }
            }
            progressManager.Stop();
        }

        public string Name { get {
            return "Predict All From C0 (with one RTF per channel)";
        } }

        public string Description { get {
            return "Predict All From C0 (with one RTF per channel)";
        } }
    }
}
