/*
 * Holds one node of a binary regression tree (a split feature on inner nodes, a vector and matrix
 * as text on leaves) and packs whole trees into bytes and back. EncodeTree writes the floor of the
 * smallest first leaf value as one byte, then every node in pre-order. DecodeTree reads that byte
 * and walks the same pre-order, giving each inner node two children. Each record's first byte has
 * its top bit set for an inner node and clear for a leaf, so both sides must keep the same bit
 * layout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;

namespace CoefficientViewer.RTF
{
    public class RTFNode
    {
        /// <summary>
        /// Feature type codes, stored in two bits of the header; types 2 and 3 carry no offsets, so
        /// only the header byte and the threshold are written for them.
        /// </summary>
        private const int UnaryType = 0;
        private const int PairwiseType = 1;
        private const int XType = 2;
        private const int YType = 3;

        public RTFNode Parent { get; set; }
        public List<RTFNode> Children { get; private set; }

        public RTFFeature Feature { get; set; }
        public string LinearParam { get; set; }
        public string QuadraticParam { get; set; }

        public RTFNode(RTFNode parent)
        {
            Parent = parent;
            Children = new List<RTFNode>();
        }
        public IEnumerable<RTFNode> TraverseDepthFirst()
        {
            yield return this;
            foreach (RTFNode child in Children)
            {
                foreach (RTFNode node in child.TraverseDepthFirst())
                {
                    yield return node;
                }
            }
        }
        /// <summary>
        /// Inner node: header (bit 7 set, bits 6-5 type, bits 4-2 channel, bits 1-0 top of the
        /// five-bit OffX1+15), then for unary and pairwise features a byte with the low three OffX1
        /// bits and OffY1+15, then for pairwise a byte with OffX2+7 and OffY2+7 in four bits each,
        /// then the threshold as a float. So OffX1 and OffY1 fit -15..16, OffX2 and OffY2 fit
        /// -7..8, and the channel fits 0..7.
        /// </summary>
        private void EncodeNode(BinaryWriter bw, bool onlyOneUnary, byte minLeaf)
        {
            if (Children.Count > 0)
            {
                byte b = 0;

                // MSB == 1 if this is no leaf node
                b |= 0x80;

                // Fill 2 bits with the type
                b |= (byte)(Feature.Type << 5);

                // Fill 3 bits with the channel
                b |= (byte)(Feature.Channel << 2);

                // Fill 2 bits with the upper bits of x0
                b |= (byte)((Feature.OffX1 + 15) >> 3);


                // Example: OffX1 = 3 gives 18 = 10010b; the header takes 18 >> 3 = 10b and this
                // byte gets the low bits 010b at its top, the byte cast dropping the rest.
                byte b1 = 0;

                // Fill the left over three offset bits
                b1 |= (byte)((Feature.OffX1 + 15) << 5);

                // Fill five bits with the y0 offset 
                b1 |= (byte)(Feature.OffY1 + 15);


                byte b2 = 0;
                
                // Four bits for the x1 offset
                b2 |= (byte)(Feature.OffX2 + 7);

                // and four for the y1 offset
                b2 |= (byte)((Feature.OffY2 + 7) << 4);

                bw.Write(b);

                if (Feature.Type == PairwiseType || Feature.Type == UnaryType)
                    bw.Write(b1);

                if (Feature.Type == PairwiseType)
                    bw.Write(b2);

                bw.Write((float)Feature.Threshold);
            }
            else
            {
                var linear = LinearParam.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                var quad = QuadraticParam.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // With onlyOneUnary a leaf is the single ratio LinearParam / QuadraticParam.
                // Otherwise it is n vector lines and an n×n matrix in row order, which is n·(n+1)
                // floats, e.g. 6 for n = 2.
                var allNumbers = new float[onlyOneUnary ? 1 : linear.Length * (linear.Length + 1)];

                if (onlyOneUnary)
                {
                    allNumbers[0] = float.Parse(LinearParam, CultureInfo.InvariantCulture) / 
                                    float.Parse(QuadraticParam, CultureInfo.InvariantCulture);
                }
                else
                {
                    // Parse the numbers from the strings
                    for (int i = 0; i < linear.Length; i++)
                        allNumbers[i] = float.Parse(linear[i], CultureInfo.InvariantCulture);

                    for (int i = 0; i < quad.Length; i++)
                    {
                        var parts = quad[i].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        if (parts.Length != quad.Length)
                            throw new ArgumentException("The matrix (" + QuadraticParam + ") has " + quad.Length +
                                                        " lines, but " + parts.Length + " columns.");

                        for (int j = 0; j < parts.Length; j++)
                            allNumbers[linear.Length + i * parts.Length + j] = float.Parse(parts[j], CultureInfo.InvariantCulture);
                    }
                }
                // Shifts by the byte written at the tree's start; the decoder subtracts the same
                // byte. In an unchecked context a minimum of -2.5 floors to -3 and is stored as
                // byte 253, so a leaf of -2.5 is written as 250.5.
                allNumbers[0] += minLeaf;

                // A negative float has its sign bit set, so its leading byte would read back as an
                // inner-node header.
                if (allNumbers[0] < 0)
                    throw new Exception("The leaf's first number " + (allNumbers[0] - minLeaf) + " was smaller than the expected minimum leaf " + minLeaf);
                
                // BinaryWriter stores floats little-endian; writing the bytes reversed puts the
                // sign and exponent byte first, so bit 7 of the record's first byte is clear and
                // marks a leaf. The remaining floats keep the normal order.
                MemoryStream ms = new MemoryStream(4);
                BinaryWriter bwt = new BinaryWriter(ms);

                bwt.Write(allNumbers[0]);
                ms.Seek(0, SeekOrigin.Begin);
                BinaryReader br = new BinaryReader(ms);
                var bytes = new[] { br.ReadByte(), br.ReadByte(), br.ReadByte(), br.ReadByte() };


                bw.Write(bytes[3]);
                bw.Write(bytes[2]);
                bw.Write(bytes[1]);
                bw.Write(bytes[0]);
                for (int i = 1; i < allNumbers.Length; i++)
                    bw.Write(allNumbers[i]);
            }
        }
        /// <summary>
        /// Returns the smallest first leaf value in the subtree: the ratio when onlyOneUnary,
        /// otherwise the first vector line. Only children 0 and 1 of inner nodes are visited.
        /// </summary>
        private float FindMinimumLeafVector(bool onlyOneUnary)
        {
            if (Children.Count > 0)
                return Math.Min(Children[0].FindMinimumLeafVector(onlyOneUnary), Children[1].FindMinimumLeafVector(onlyOneUnary));
            
            if (onlyOneUnary)
                return float.Parse(LinearParam, CultureInfo.InvariantCulture) / float.Parse(QuadraticParam, CultureInfo.InvariantCulture);

            var linear = LinearParam.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            return float.Parse(linear[0], CultureInfo.InvariantCulture);
        }
        public void EncodeTree(BinaryWriter bw, bool onlyOneUnary)
        {
            var minVec = FindMinimumLeafVector(onlyOneUnary);
            byte minInt = (byte)(int)Math.Floor(minVec);

            bw.Write(minInt);

            EncodeSubtree(bw, onlyOneUnary, minInt);
        }
        /// <summary>
        /// Pre-order: the node, then all of the first subtree, then all of the second.
        /// DecodeSubtree reads in this same order, and only children 0 and 1 are written.
        /// </summary>
        private void EncodeSubtree(BinaryWriter bw, bool onlyOneUnary, byte minLeaf)
        {
            EncodeNode(bw, onlyOneUnary, minLeaf);
            if (Children.Count > 0)
            {
                Children[0].EncodeSubtree(bw, onlyOneUnary, minLeaf);
                Children[1].EncodeSubtree(bw, onlyOneUnary, minLeaf);
            }
        }

        /// <summary>
        /// The stream stores no leaf sizes, so the tree type decides them. Children are appended to
        /// this node.
        /// </summary>
        public void DecodeTree(BinaryReader br, TreeType treeType, bool onlyOneUnary)
        {
            byte minLeaf = br.ReadByte();
            DecodeSubtree(br, treeType, minLeaf, onlyOneUnary);
        }
        private void DecodeSubtree(BinaryReader br, TreeType treeType, byte leafMin, bool onlyOneUnary)
        {
            bool hasChildren;
            DecodeNode(br, treeType, leafMin, onlyOneUnary, out hasChildren);
            if (hasChildren)
            {
                Children.Add(new RTFNode(this));
                Children.Add(new RTFNode(this));
                Children[0].DecodeSubtree(br, treeType, leafMin, onlyOneUnary);
                Children[1].DecodeSubtree(br, treeType, leafMin, onlyOneUnary);
            }
        }
        private void DecodeNode(BinaryReader br, TreeType treeType, byte leafMin, bool onlyOneUnary, out bool hasChildren)
        {
            // A set top bit means an inner node; a clear one means this byte is the leading byte
            // of a leaf's first float.
            byte b = br.ReadByte();

            // Check the leading bit
            if ((b & 0x80) == 0x80)
            {
                hasChildren = true;

                Feature = new RTFFeature();
                Feature.Type = ((b >> 5) & 3);
                Feature.Channel = (b >> 2) & 7;

                if (Feature.Type == PairwiseType || Feature.Type == UnaryType)
                {
                    var b1 = br.ReadByte();
                    // Joins the header's low two bits with b1's top three bits; header bits 10b
                    // and b1 bits 010b give 10010b = 18, so OffX1 = 3.
                    Feature.OffX1 = (((b << 3) | b1 >> 5) & 0x1f) - 15;
                    Feature.OffY1 = (b1 & 0x1f) - 15;

                    if (Feature.Type == PairwiseType)
                    {
                        var b2 = br.ReadByte();
                        Feature.OffX2 = (b2 & 0x0f) - 7;
                        Feature.OffY2 = ((b2 >> 4) & 0x0f) - 7;
                    }
                }


                Feature.Threshold = br.ReadSingle();
            }
            else
            {
                hasChildren = false;

                // Puts the four big-endian bytes back into little-endian order in a scratch stream
                // so ReadSingle rebuilds the float, then removes the shift the encoder added.
                MemoryStream ms = new MemoryStream(4);
                BinaryWriter bwt = new BinaryWriter(ms);

                var bytes = new[] { b, br.ReadByte(), br.ReadByte(), br.ReadByte() };
                bwt.Write(bytes[3]);
                bwt.Write(bytes[2]);
                bwt.Write(bytes[1]);
                bwt.Write(bytes[0]);
                ms.Seek(0, SeekOrigin.Begin);
                BinaryReader bbr = new BinaryReader(ms);
                
                var first = bbr.ReadSingle() - leafMin;
                
                // Written in the invariant culture, as the encoder parses them back.
                if (onlyOneUnary)
                {
                    // A QuadraticParam of 1 keeps LinearParam / QuadraticParam equal to the stored
                    // ratio if this leaf is encoded again.
                    LinearParam = first.ToString(CultureInfo.InvariantCulture);
                    QuadraticParam = "1";
                }
                else
                {


                    if (treeType == TreeType.UnaryTree)
                    {
                        LinearParam = first.ToString(CultureInfo.InvariantCulture);
                        var q = br.ReadSingle();
                        QuadraticParam = q.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // The non-linear branch reads a fixed 2-value vector, one value a line, and
                        // a 2x2 matrix.
                        var second = br.ReadSingle();
                        LinearParam = first.ToString(CultureInfo.InvariantCulture) + Environment.NewLine + second.ToString(CultureInfo.InvariantCulture);
                        QuadraticParam = br.ReadSingle().ToString(CultureInfo.InvariantCulture) + " " + br.ReadSingle().ToString(CultureInfo.InvariantCulture) + Environment.NewLine +
                                         br.ReadSingle().ToString(CultureInfo.InvariantCulture) + " " + br.ReadSingle().ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
        }
        /// <summary>
        /// The unary solution is appended only when both strings parse as single numbers, e.g. 3
        /// and 2 give 1.5; a vector of several lines is laid out on separate lines.
        /// </summary>
        public override string ToString()
        {
            if (Children.Count > 0)
                return Feature.ToString();

            double linearVal, quadVal;
            string unary = "";

            if (double.TryParse(LinearParam, NumberStyles.Any, CultureInfo.InvariantCulture, out linearVal) &&
                double.TryParse(QuadraticParam, NumberStyles.Any, CultureInfo.InvariantCulture, out quadVal))
            {
                unary = " (unary solution: " + (linearVal / quadVal) + ")";
            }

            if (LinearParam.Contains('\n'))
                return "Vector:" + Environment.NewLine + LinearParam + Environment.NewLine + "Matrix:" + Environment.NewLine + QuadraticParam;

            return "Vector: " + LinearParam + "  Matrix: " + QuadraticParam + unary;
        }

        /// <summary>
        /// A leaf counts as 1, so a root with two leaf children gives 2; inner nodes are taken to
        /// have two children.
        /// </summary>
        public int CalculateDepth()
        {
            if (Children.Count == 0)
                return 1;

            return 1 + Math.Max(Children[0].CalculateDepth(), Children[1].CalculateDepth());
        }
        
    }
}
