/*
 * Two prediction strategies drive a caller-supplied prediction delegate through a fixed series of
 * awaited calls and report progress to a ProgressManager. Both pass (0, 0) to the copy delegate,
 * then request 63 predictions with the same sources and targets (i, 0) for i from 1 to 63,
 * checking for abort after each. The second also copies (0, 1) and (0, 2) and adds two predictions
 * targeting (0, 4) and (0, 5).
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CoefficientViewer.PredictionStrategies
{
    class PredictYFromC0 : IPredictionStrategy
    {
        public async Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager) {
            // The total of 63 matches the loop's 63 single steps; Stop is called on both the abort
            // and the normal exit.
            progressManager.Start(63);
            copyToOutput(0, 0);

            // Index 0 is copied rather than predicted, so the loop starts at 1.
            for (int i = 1; i <= 63; i++) {
                await predictionMethod(new PredictionMaker().AddSources(0, 0, 0, 1, 0, 2).AddTarget(i, 0).Make(), false);
                
                progressManager.Step(1);
                if (progressManager.Abort) {
                    progressManager.Stop();
                    return;
                }
            }
            progressManager.Stop();
        }

        public string Name
        {
            get { return "Predict Y from C0."; }
        }

        public string Description
        {
            get { return "Predicts Y coefficients using separate RTFs for each coefficient."; }
        }
    }

    class PredictYFromC0ChromaPlain : IPredictionStrategy
    {
        public async Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager) {
            // 3*63 = 189 units: 63 single steps from the loop plus two later calls counted as 63
            // each.
            progressManager.Start(3*63);
            copyToOutput(0,0);
            copyToOutput(0,1);
            copyToOutput(0,2);

            for (int i = 1; i <= 63; i++) {
                await predictionMethod(new PredictionMaker().AddSources(0, 0, 0, 1, 0, 2).AddTarget(i, 0).Make(),false);

                progressManager.Step(1);
                if (progressManager.Abort) {
                    progressManager.Stop();
                    return;
                }
            }
            
            var steps = new PredictionMaker().AddSources(0, 1, 0, 2, 0, 3).AddTarget(0, 4).Make();
            await predictionMethod(steps, false);

            progressManager.Step(63);
            if (progressManager.Abort) {
                progressManager.Stop();
                return;
            }

            // This call lists (0, 4), the previous call's target, among its sources, and runs only
            // after that call is awaited.
            steps = new PredictionMaker().AddSources(0, 1, 0, 2, 0, 3, 0, 4).AddTarget(0, 5).Make();
            await predictionMethod(steps, false);

            progressManager.Step(63);
            progressManager.Stop();
        }

        public string Name
        {
            get { return "Predict Y from C0, chroma plain"; }
        }

        public string Description
        {
            get { return "Predicts Y coefficients using separate RTFs for each coefficient. Predicts plain chroma images."; }
        }
    }

}
