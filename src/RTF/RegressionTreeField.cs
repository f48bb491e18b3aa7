using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CoefficientViewer.RTF
{
    /// <summary>
    /// Contains all regression trees for a channel, both unary and interchannel.
    /// Can be translated finally to a stream which compatible with the c encoder implementation.
    /// </summary>
    public class RegressionTreeField
    {
        /// <summary>
        /// Gets the unary trees, when applicable.
        /// </summary>
        public List<RTFNode> UnaryTrees { get; private set; }
        /// <summary>
        /// Gets the inter-channel offset trees, when applicable.
        /// </summary>
        public List<RTFNode> PairwiseTrees { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RegressionTreeField"/> class.
        /// </summary>
        public RegressionTreeField() {
            UnaryTrees = new List<RTFNode>();
            PairwiseTrees = new List<RTFNode>();
        }

        /// <summary>
        /// Writes a binary representation of the trees to the given stream.
        /// The stream is left open after writing.
        /// </summary>
        /// <param name="str">The stream to write to.</param>
        public void ToStream(Stream str) {
            // Passing leaveOpen as true leaves the caller's stream open after the writer is
            // disposed.
            using (var bw = new BinaryWriter(str, Encoding.ASCII, true)) {
                // write file header
                bw.Write((byte)UnaryTrees.Count); // number of unary trees
                // Each count is cast to a byte, which keeps only the low 8 bits, so each count
                // must stay below 256. For example, 256 trees would be written as 0.
                bw.Write((byte)PairwiseTrees.Count); // number of pairwise trees

                // from c implementation
                // lut_type = bitc_rtf_simple -- single unary tree, no pairwise trees
                // lut_type = bitc_rtf_pairwise -- single unary tree + several pairwise trees
                bool simple = UnaryTrees.Count == 1 && PairwiseTrees.Count == 0;

                // All unary trees are written before all pairwise trees, which is the same order
                // as the two header counts.
                foreach (RTFNode node in UnaryTrees)
                    node.EncodeTree(bw, simple);
                foreach (RTFNode node in PairwiseTrees)
                    node.EncodeTree(bw, simple);
            }
        }

        /// <summary>
        /// Calculates the maximum depth of all containing trees.
        /// </summary>
        /// <returns>The maximum depth of all containing trees.</returns>
        public int CalculateMaxDepth() {
            // An empty field reports a depth of 0.
            int result = 0;

            foreach (RTFNode node in UnaryTrees)
                result = Math.Max(result, node.CalculateDepth());

            foreach (RTFNode node in PairwiseTrees)
                result = Math.Max(result, node.CalculateDepth());

            return result;
        }

        /// <summary>
        /// Removes children and all its children from trees which depth is larger than <c>newMaxDepth</c>.
        /// </summary>
        /// <param name="newMaxDepth">The new maximum depth for trees. Must be greater than zero.</param>
        /// <exception cref="System.ArgumentException">A tree must have at least a depth of 1.</exception>
        public void ReduceMaxTreeDepth(int newMaxDepth) {
            if (newMaxDepth < 1)
                throw new System.ArgumentException("A tree must have at least a depth of 1.", "newMaxDepth");

            // With newMaxDepth 1, every root loses all its children. With newMaxDepth 3, the nodes
            // at depth 3 become leaves.
            foreach (RTFNode node in UnaryTrees.Union(PairwiseTrees))
                RemoveNodesDeeperThan(node, 1, newMaxDepth);
        }

        /// <summary>
        /// Removes children and all its children from the node which depth is larger than <c>maxDepth</c>.
        /// </summary>
        /// <param name="node">The tree to check. Will be called recursively for the child nodes.</param>
        /// <param name="currentDepth">The current depth of the tree. Use 1 if called initially.</param>
        /// <param name="maxDepth">The new maximum depth for trees. Must be greater than zero. If <paramref name="currentDepth"/> is equal
        /// to this value, all child nodes will be deleted.</param>
        private void RemoveNodesDeeperThan(RTFNode node, int currentDepth, int maxDepth) {
            // The root counts as depth 1. Because newMaxDepth is at least 1, this equality is
            // reached before any deeper node is visited.
            if (currentDepth == maxDepth) {
                node.Children.Clear();
                return;
            }

            // The recursion depth equals the tree depth.
            foreach (RTFNode child in node.Children)
                RemoveNodesDeeperThan(child, currentDepth + 1, maxDepth);
        }
    }
}
