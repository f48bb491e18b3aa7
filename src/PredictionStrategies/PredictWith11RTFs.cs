/*
 * Runs eleven prediction passes in a fixed order. Each pass builds a fresh PredictionMaker from
 * number arrays and targets, then awaits the supplied predictionMethod on the result with false as
 * its second argument. Progress advances one step per pass. After every pass but the last, a
 * scheduled abort ends the sequence early through Stop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CoefficientViewer.PredictionStrategies
{
    class PredictWith11RTFs : IPredictionStrategy
    {
        public async Task Execute(PredictionMethod predictionMethod, CopyToOutputMethod copyToOutput, ProgressManager progressManager)
        {

            // The count is 1 + 8 + 1 + 1 passes below, so adding or removing a pass means changing
            // this number for the bar to reach its maximum.
            progressManager.Start(11);

            var pm = new PredictionMaker();
            for (int i = 1; i < 8; i++)
            {
                // For i = 3 this adds sources {0,0,0,1,0,2,16,0} with target (24,0), so the
                // targets run 8 to 56 in steps of eight, each taking the previous multiple of
                // eight.
                pm.AddSources(new int[] { 0, 0, 0, 1, 0, 2, 8 * (i - 1), 0 }).AddTarget(8 * i, 0);
            }
            await predictionMethod(pm.Make(), false);
            progressManager.Step();
            if (progressManager.Abort)
            {
                progressManager.Stop();
                return;
            }

            // There is one pass per row of eight. For row 2, targets 17 to 23 each take the
            // preceding number (16 to 22), so 8 * row itself is never a target here.
            for (int row = 0; row < 8; row++)
            {

                pm = new PredictionMaker();
                for (int i = 1; i < 8; i++)
                {
                    pm.AddSources(new int[] { 0, 0, 0, 1, 0, 2, 8 * row + i - 1, 0 }).AddTarget(8 * row + i, 0);
                }
                await predictionMethod(pm.Make(), false);
                progressManager.Step();
                if (progressManager.Abort)
                {
                    progressManager.Stop();
                    return;
                }

            }

            pm = new PredictionMaker();
            for (int i = 1; i < 64; i++)
            {
                // Targets 1 to 63 have second value 1, and 0 is skipped because each uses i - 1 as
                // a source.
                pm.AddSources(new int[] { i, 0, 0, 1, i - 1, 1 }).AddTarget(i, 1);
            }
            await predictionMethod(pm.Make(), false);
            progressManager.Step();
            if (progressManager.Abort)
            {
                progressManager.Stop();
                return;
            }

            pm = new PredictionMaker();
            for (int i = 1; i < 64; i++)
            {
                // This covers the same range with second value 2, and its sources also include (i,
                // 1) besides (i, 0).
                pm.AddSources(new int[] { i, 0, i, 1, 0, 2, i - 1, 2 }).AddTarget(i, 2);
            }
            await predictionMethod(pm.Make(), false);
            progressManager.Step();
            // No abort check follows the last pass, and Stop is called either way.
            progressManager.Stop();
        }

        public string Name
        {
            get { return "Predict with 11 RTFs"; }
        }

        public string Description
        {
            get { return "Predicts the first Y-column from preceding images and C0. Predicts all Y-rows from preceding images and C0. Predicts Cb from according Y and C0. Predicts Cr from according Y and Cb and C0. Should be used on a prior prediction."; }
        }

    }
}
