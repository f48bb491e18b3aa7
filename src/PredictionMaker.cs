/*
 * Builds an array of prediction steps through a fluent chain in which AddSources and AddTarget
 * calls must alternate, each pair forming one step, and Make ends the chain. The nullable flag
 * holds the state: true waits for sources, false waits for a target, and null means Make has
 * already run, so every further call throws. Coefficient indices above 63 and channel indices
 * above 5 are rejected as each call arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoefficientViewer
{
    class PredictionMaker
    {
        // If true, expect sources, else expect target
        private bool? expectSource = true;
        private List<PredictionStep> predictionSteps = new List<PredictionStep>();
        private CoefficientImage[] currentSourceImages;

        public PredictionMaker AddSources(params int[] coeffChannels)
        {
            if (expectSource == null)
                throw new InvalidOperationException("Prediction has already been constructed.");
            if (expectSource != true)
                throw new InvalidOperationException("Expecting a target, not sources");

            // Arguments come as flat coefficient/channel pairs, so (3,0, 5,1) gives two sources;
            // with an odd count, the last coefficient has no channel and reading it throws
            // IndexOutOfRangeException.
            currentSourceImages = new CoefficientImage[coeffChannels.Length / 2];
            for (int i = 0; i < coeffChannels.Length; i += 2)
            {
                var coeff = coeffChannels[i];
                var channel = coeffChannels[i + 1];
                if (coeff >= 64)
                    throw new ArgumentException("The coefficient index " + coeff + " exceeds the valid range of [0, 63].");
                if (channel >= 6)
                    throw new ArgumentException("The channel index " + channel + " exceeds the valid range of [0, 5]");

                currentSourceImages[i / 2] = new CoefficientImage(coeff, channel);
            }

            expectSource = false;
            return this;
        }

        public PredictionMaker AddTarget(int coefficient, int channel)
        {
            if (expectSource == null)
                throw new InvalidOperationException("Prediction has already been constructed.");
            if (expectSource != false)
                throw new InvalidOperationException("Expecting sources, not a target");

            if (coefficient >= 64)
                throw new ArgumentException("The coefficient index " + coefficient + " exceeds the valid range of [0, 63].");
            if (channel >= 6)
                throw new ArgumentException("The channel index " + channel + " exceeds the valid range of [0, 5]");

            // The step keeps a reference to the array from the last AddSources. The next
            // AddSources allocates a new array, so earlier steps are not altered.
            predictionSteps.Add(new PredictionStep(currentSourceImages, new CoefficientImage(coefficient, channel)));

            expectSource = true;
            return this;
        }

        public PredictionStep[] Make()
        {
            if (expectSource == null)
                throw new InvalidOperationException("Prediction has already been constructed.");
            if (expectSource == false)
                throw new InvalidOperationException("The last target is missing.");
            if (predictionSteps.Count == 0)
                throw new InvalidOperationException("There are no steps");

            // Null locks the builder, so it yields its array only once.
            expectSource = null;
            return predictionSteps.ToArray();
        }
    }
}
