using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace CoefficientViewer.RTF
{
    /// <summary>
    /// Writes the text representation of <see cref="RegressionTreeField"/>s.
    /// </summary>
    static class RTFWriter
    {
        /// <summary>
        /// Writes the specified RTF.
        /// </summary>
        /// <param name="rtf">The RTF to write.</param>
        /// <returns>A string containing the text representation of the given <see cref="RegressionTreeField"/>.</returns>
        public static string Write(RegressionTreeField rtf) {
            var sb = new StringBuilder();

            // Tree header data, not really useful
            sb.AppendLine(rtf.UnaryTrees.Count.ToString());
            for (int i = 0; i < rtf.UnaryTrees.Count; i++)
                sb.AppendLine("0 512 " + 10 + " " + 1);
            sb.AppendLine(rtf.PairwiseTrees.Count.ToString());
            for (int i = 0; i < rtf.PairwiseTrees.Count; i++)
                sb.AppendLine("0 512 " + 10 + " " + 1);

            // Unary trees come first and are written without offset lines. Only pairwise trees get
            // offsets.
            WriteTrees(rtf.UnaryTrees, sb, false);
            WriteTrees(rtf.PairwiseTrees, sb, true);

            // Footer
            sb.AppendLine("0");
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>
        /// Writes a list of trees to the given <c>StringBuilder</c> instance.
        /// </summary>
        /// <param name="trees">The tree roots to write.</param>
        /// <param name="sb">The target to where to write.</param>
        /// <param name="withOffsets">if set to <c>true</c> writes pairwise offsets to the line prologue.</param>
        private static void WriteTrees(IList<RTFNode> trees, StringBuilder sb, bool withOffsets) {
            // Write input module data
            sb.AppendLine(trees.Count.ToString());
            sb.AppendLine();

            for (int i = 0; i < trees.Count; i++) {
                string offsets = null;
                if (withOffsets) {
                    // Every pairwise tree starts with the offset "0 0". For example, i = 2 adds a
                    // second line "-1 1".
                    offsets = "0 0" + Environment.NewLine;

                    // Only the indices 0 to 3 get a second offset line. A fifth or later pairwise
                    // tree gets only "0 0".
                    switch (i) {
                        case 0: offsets += "1 0"; break;
                        case 1: offsets += "0 1"; break;
                        case 2: offsets += "-1 1"; break;
                        case 3: offsets += "1 1"; break;
                    }
                }
                // Writes the single tree. A null offsets value means no offset lines are
                // written.
                WriteTree(trees[i], sb, offsets);
                sb.AppendLine(); // empty line, output stream ends
                sb.AppendLine("-1"); // end module
            }
        }
        /// <summary>
        /// Writes a single tree given by a root node to the given <c>StringBuilder</c> instance.
        /// </summary>
        /// <param name="tree">The root node of a tree to write.</param>
        /// <param name="sb">The target to where to write.</param>
        /// <param name="offsets">A string representing the offset of this tree. Only needed in
        /// pairwise trees, should be <c>null</c> on unary trees.</param>
        private static void WriteTree(RTFNode tree, StringBuilder sb, string offsets) {
            // write rtf header not really useful
            sb.AppendLine((0.001).ToString(CultureInfo.InvariantCulture) + " " + (1000).ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("0 0");

            if (offsets != null)
                sb.AppendLine(offsets);

            // Nodes are written breadth first. Each node's child count comes before its data, and
            // its children follow after every node that was already queued.
            var queue = new Queue<RTFNode>();
            queue.Enqueue(tree);

            while (queue.Count > 0) {
                var node = queue.Dequeue();

                sb.AppendLine(node.Children.Count.ToString()); // number of children

                foreach (var childNode in node.Children)
                    queue.Enqueue(childNode);

                sb.AppendLine();

                // This is written for leaves as well, so every node needs a non-null Feature, and
                // the stored serialization is copied as it is.
                sb.AppendLine(node.Feature.StringSerialization);

                sb.AppendLine();
                sb.AppendLine(node.LinearParam);
                sb.AppendLine(node.QuadraticParam);
                sb.AppendLine();
            }
        }
    }
}
