// Stand-in for the native regression tree field learner, which cannot be had here. It fits one
// unary regression tree by least squares, writes it in the RTF text serialization and predicts by
// walking the tree read back from that text. The real learner's entropy loss has no counterpart in
// this plain fit: SetQuantizationFactors, ResetPreviousFrequencies, the factors, useBasis and trace
// are taken and not used.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CoefficientViewer.RTF;

namespace CoefficientViewer
{
    static class RTFLearner
    {
        /// <summary>
        /// Candidate thresholds per feature and node: the edges of this many equal-width bins.
        /// </summary>
        private const int Bins = 32;

        public static void SetQuantizationFactors(double[] factors) { }

        public static void ResetPreviousFrequencies() { }

        /// <summary>
        /// Series i is a widths[i] x heights[i] image: numFeatures planes of it in input, one plane
        /// in output, and its prediction goes to results, series after series.
        /// </summary>
        public static string TrainAndPredict(int[] widths, int[] heights, double[] input, double[] output, int numFeatures, int numSeries,
            int factors, bool useBasis, int treeDepth, double[] results)
        {
            var total = 0;
            for (var s = 0; s < numSeries; s++)
                total += widths[s] * heights[s];
            // features[f][n] of sample n, taken out of each series' planes.
            var features = new double[numFeatures][];
            for (var f = 0; f < numFeatures; f++)
                features[f] = new double[total];
            int sample = 0, inputOffset = 0;
            for (var s = 0; s < numSeries; s++)
            {
                var length = widths[s] * heights[s];
                for (var f = 0; f < numFeatures; f++)
                    Array.Copy(input, inputOffset + f * length, features[f], sample, length);
                sample += length;
                inputOffset += length * numFeatures;
            }

            var root = Fit(features, output, Enumerable.Range(0, total).ToArray(), 1, treeDepth);
            var rtf = new RegressionTreeField();
            rtf.UnaryTrees.Add(root);
            var text = RTFWriter.Write(rtf);

            // The tree is read back from its text, as Predict does, so both give the same values.
            var written = RTFReader.Read(text).UnaryTrees[0];
            int resultOffset = 0;
            inputOffset = 0;
            for (var s = 0; s < numSeries; s++)
            {
                var length = widths[s] * heights[s];
                Walk(written, input, inputOffset, length, results, resultOffset);
                resultOffset += length;
                inputOffset += length * numFeatures;
            }
            return text;
        }

        private static RTFNode Fit(double[][] features, double[] targets, int[] samples, int depth, int maxDepth)
        {
            var node = new RTFNode(null);
            var sum = samples.Sum(n => targets[n]);
            var mean = samples.Length > 0 ? sum / samples.Length : 0;

            int bestFeature = -1;
            double bestThreshold = 0, bestGain = 0;
            if (depth < maxDepth && samples.Length > 1)
            {
                var baseScore = sum * sum / samples.Length;
                for (var f = 0; f < features.Length; f++)
                {
                    var values = features[f];
                    double lo = double.MaxValue, hi = double.MinValue;
                    foreach (var n in samples)
                    {
                        lo = Math.Min(lo, values[n]);
                        hi = Math.Max(hi, values[n]);
                    }
                    if (!(hi > lo))
                        continue;
                    var width = (hi - lo) / Bins;
                    var binSums = new double[Bins];
                    var binCounts = new int[Bins];
                    foreach (var n in samples)
                    {
                        var b = Math.Min(Bins - 1, (int)((values[n] - lo) / width));
                        binSums[b] += targets[n];
                        binCounts[b]++;
                    }
                    // A sample goes left when its value is below the threshold lo + b * width.
                    double leftSum = 0;
                    var leftCount = 0;
                    for (var b = 1; b < Bins; b++)
                    {
                        leftSum += binSums[b - 1];
                        leftCount += binCounts[b - 1];
                        var rightCount = samples.Length - leftCount;
                        if (leftCount == 0 || rightCount == 0)
                            continue;
                        var rightSum = sum - leftSum;
                        var gain = leftSum * leftSum / leftCount + rightSum * rightSum / rightCount - baseScore;
                        if (gain > bestGain)
                        {
                            bestGain = gain;
                            bestFeature = f;
                            bestThreshold = lo + b * width;
                        }
                    }
                }
            }

            // Every node carries the mean of its targets: a node that ReduceMaxTreeDepth turns into
            // a leaf then predicts it.
            node.LinearParam = mean.ToString("R", CultureInfo.InvariantCulture);
            node.QuadraticParam = "1";
            if (bestFeature < 0)
            {
                node.Feature = RTFFeature.Parse("0 0 0 0 0 0 0 0");
                return node;
            }
            node.Feature = RTFFeature.Parse("0 " + bestFeature + " 0 0 0 0 0 " + bestThreshold.ToString("R", CultureInfo.InvariantCulture));
            var left = samples.Where(n => features[bestFeature][n] < node.Feature.Threshold).ToArray();
            var right = samples.Where(n => !(features[bestFeature][n] < node.Feature.Threshold)).ToArray();
            foreach (var child in new[] { Fit(features, targets, left, depth + 1, maxDepth), Fit(features, targets, right, depth + 1, maxDepth) })
            {
                child.Parent = node;
                node.Children.Add(child);
            }
            return node;
        }

        /// <summary>
        /// One series: numFeatures planes of width x height in input; output gets the value of the
        /// leaf each pixel reaches.
        /// </summary>
        public static void Predict(string rtf, int width, int height, double[] input, double[] output, int numFeatures, bool trace)
        {
            Walk(RTFReader.Read(rtf).UnaryTrees[0], input, 0, width * height, output, 0);
        }

        /// <summary>
        /// Walks the series of length pixels whose feature planes start at inputOffset.
        /// </summary>
        private static void Walk(RTFNode root, double[] input, int inputOffset, int length, double[] output, int outputOffset)
        {
            var leafValues = new Dictionary<RTFNode, double>();
            for (var n = 0; n < length; n++)
            {
                var node = root;
                while (node.Children.Count > 0)
                    node = input[inputOffset + node.Feature.Channel * length + n] < node.Feature.Threshold ? node.Children[0] : node.Children[1];
                double value;
                if (!leafValues.TryGetValue(node, out value))
                {
                    value = double.Parse(node.LinearParam, CultureInfo.InvariantCulture) / double.Parse(node.QuadraticParam, CultureInfo.InvariantCulture);
                    leafValues[node] = value;
                }
                output[outputOffset + n] = value;
            }
        }
    }
}
