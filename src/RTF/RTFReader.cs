using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace CoefficientViewer.RTF
{
    /// <summary>
    /// Parses the text serialization. The leading combination lists are skipped, and the third tree
    /// group is read but not kept.
    /// </summary>
    internal static class RTFReader
    {
        public static RegressionTreeField Read(string rtfSerialization)
        {
            var stream = new StringReader(rtfSerialization);

            // Read the m_numberofcombinations.
            string line = stream.ReadLine();
            
            var numberOfCombinations = int.Parse(line);

            for (int i = 0; i < numberOfCombinations; i++)
                stream.ReadLine();

            // Now the m_gamma combinations
            line = stream.ReadLine();
            var numberOfGammaCombinations = int.Parse(line);

            // The same procedure as above
            for (int i = 0; i < numberOfGammaCombinations; i++)
                stream.ReadLine();

            var rt = new RegressionTreeField();

            // The order matters: unary trees come first, then pairwise trees, matching the text
            // layout.
            rt.UnaryTrees.AddRange(ReadTrees(stream));
            rt.PairwiseTrees.AddRange(ReadTrees(stream));

            // Discard the additional features
            ReadTrees(stream);

            return rt;
        }

        /// <summary>
        /// Yields trees lazily. Each one is parsed only when it is enumerated, so callers must
        /// consume the trees in sequence on the same reader.
        /// </summary>
        private static IEnumerable<RTFNode> ReadTrees(TextReader stream)
        {
            string numbersLine = stream.ReadLine();

            stream.ReadLine();

            var numberOfTrees = int.Parse(numbersLine);

            for (int i = 0; i < numberOfTrees; i++)
            {
                var node = ReadTree(stream);
                stream.ReadLine();

                stream.ReadLine();
                
                yield return node;
            }
        }
        private static RTFNode ReadTree(TextReader file)
        {
            file.ReadLine();
            file.ReadLine();
            string numbersLine = file.ReadLine();

            // There are still garbage numbers left.
            while (numbersLine.Contains(" "))
            {
                numbersLine = file.ReadLine();
            }

            var root = new RTFNode(null);

            // This queue is used to construct the nodes
            var nodes = new Queue<RTFNode>();
            // Nodes are built breadth-first: each node's child count is read before its children
            // are queued, so the text lists nodes level by level.
            nodes.Enqueue(root);

            var readFirst = true;

            while (nodes.Count > 0)
            {
                // One tree node
                var currentNode = nodes.Dequeue();

                // The root's child count was already consumed by the header loop above.
                if (!readFirst)
                    numbersLine = file.ReadLine();
                else
                    readFirst = false;

                // Now we have the number of children
                var numberOfChildren = int.Parse(numbersLine);

                for (int i = 0; i < numberOfChildren; i++)
                {
                    var child = new RTFNode(currentNode);
                    nodes.Enqueue(child);

                    currentNode.Children.Add(child);
                }

                // The next line are garbage
                file.ReadLine();

                // Now we read the feature
                var featureLine = file.ReadLine();
                currentNode.Feature = RTFFeature.Parse(featureLine);
                
                // Here are garbage values again.
                file.ReadLine();

                // Math is next. First parse all the numbers in the following lines into one list.
                List<string> allNumbers = new List<string>();

                var mathReading = true;
                // The parameter lines end at an empty line or at the end of input.
                while (mathReading)
                {
                    numbersLine = file.ReadLine();
                    if (string.IsNullOrEmpty(numbersLine))
                    {
                        mathReading = false;
                    }
                    else
                    {
                        allNumbers.Add(numbersLine);
                    }
                }

                // Now we have all the values. Combine them to numbers again
                // The first half of lines are the linear numbers
                for (int i = 0; i < allNumbers.Count / 2; i++)
                {
                    currentNode.LinearParam += allNumbers[i] + Environment.NewLine;
                    currentNode.QuadraticParam += allNumbers[i + allNumbers.Count / 2] + Environment.NewLine;
                }

                // Trim the last newline
                currentNode.LinearParam = currentNode.LinearParam.Substring(0, currentNode.LinearParam.Length - Environment.NewLine.Length);
                currentNode.QuadraticParam = currentNode.QuadraticParam.Substring(0, currentNode.QuadraticParam.Length - Environment.NewLine.Length);
            }
            return root;
        }


    }
}
