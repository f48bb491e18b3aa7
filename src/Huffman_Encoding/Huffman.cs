using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Huffman_Encoding
{
    /// <summary>
    /// A canonical Huffman code over the symbols it was built from. Only the code length of each
    /// symbol is stored; the codes follow from the lengths, shorter codes and smaller symbols first.
    /// </summary>
    public class Huffman<T> where T : IComparable<T>
    {
        /// <summary>
        /// The symbols in canonical order and countPerLength[l], the number of codes of length l.
        /// </summary>
        private T[] symbols;
        private int[] countPerLength;
        private Dictionary<T, KeyValuePair<long, int>> codes = new Dictionary<T, KeyValuePair<long, int>>();

        private class Node
        {
            public long Weight;
            public T Symbol;
            public Node Left, Right;
        }

        public Huffman(IEnumerable<T> data)
        {
            var leaves = data.GroupBy(s => s).Select(g => new Node { Symbol = g.Key, Weight = g.Count() }).OrderBy(n => n.Weight).ToList();
            var lengths = new List<KeyValuePair<T, int>>();
            if (leaves.Count == 1)
                // A single symbol still needs one bit per occurrence.
                lengths.Add(new KeyValuePair<T, int>(leaves[0].Symbol, 1));
            else if (leaves.Count > 1)
                CollectLengths(BuildTree(leaves), 0, lengths);
            Initialize(lengths.OrderBy(l => l.Value).ThenBy(l => l.Key).ToList());
        }

        private Huffman(List<KeyValuePair<T, int>> lengths)
        {
            Initialize(lengths);
        }

        /// <summary>
        /// Two queues, the sorted leaves and the merged nodes in the order they were made, always
        /// give the two lightest nodes at their heads.
        /// </summary>
        private static Node BuildTree(List<Node> leaves)
        {
            var leafQueue = new Queue<Node>(leaves);
            var merged = new Queue<Node>();
            Func<Node> lightest = () => merged.Count == 0 || (leafQueue.Count > 0 && leafQueue.Peek().Weight <= merged.Peek().Weight) ? leafQueue.Dequeue() : merged.Dequeue();
            while (leafQueue.Count + merged.Count > 1)
            {
                var a = lightest();
                var b = lightest();
                merged.Enqueue(new Node { Weight = a.Weight + b.Weight, Left = a, Right = b });
            }
            return merged.Dequeue();
        }

        private static void CollectLengths(Node node, int depth, List<KeyValuePair<T, int>> lengths)
        {
            if (node.Left == null)
            {
                lengths.Add(new KeyValuePair<T, int>(node.Symbol, depth));
                return;
            }
            CollectLengths(node.Left, depth + 1, lengths);
            CollectLengths(node.Right, depth + 1, lengths);
        }

        /// <summary>
        /// Assigns the canonical codes to the lengths, which must be in canonical order.
        /// </summary>
        private void Initialize(List<KeyValuePair<T, int>> lengths)
        {
            symbols = lengths.Select(l => l.Key).ToArray();
            countPerLength = new int[lengths.Count == 0 ? 1 : lengths[lengths.Count - 1].Value + 1];
            long code = 0;
            var length = 0;
            foreach (var l in lengths)
            {
                code <<= l.Value - length;
                length = l.Value;
                countPerLength[length]++;
                codes[l.Key] = new KeyValuePair<long, int>(code++, length);
            }
        }

        public BitArray Encode(IEnumerable<T> data)
        {
            var items = data.Select(s => codes[s]).ToList();
            var bits = new BitArray((int)items.Sum(c => (long)c.Value));
            var position = 0;
            foreach (var c in items)
                for (var i = c.Value - 1; i >= 0; i--)
                    bits[position++] = ((c.Key >> i) & 1) == 1;
            return bits;
        }

        public IEnumerable<T> Decode(BitArray bits)
        {
            var result = new List<T>();
            var position = 0;
            while (position < bits.Count)
            {
                // first is the first code of the current length, index its symbol's place.
                long code = 0, first = 0;
                var index = 0;
                for (var length = 1; ; length++)
                {
                    if (length >= countPerLength.Length || position >= bits.Count)
                        throw new InvalidDataException("The bit stream does not fit the Huffman code.");
                    code |= bits[position++] ? 1L : 0L;
                    var count = countPerLength[length];
                    if (code - first < count)
                    {
                        result.Add(symbols[index + (int)(code - first)]);
                        break;
                    }
                    index += count;
                    first = (first + count) << 1;
                    code <<= 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Writes the longest code length, the number of codes of each length and the symbols in
        /// canonical order, each number zigzag- and varint-coded.
        /// </summary>
        public void WriteToStream(Stream stream)
        {
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.ASCII, true))
            {
                WriteNumber(writer, countPerLength.Length - 1);
                for (var length = 1; length < countPerLength.Length; length++)
                    WriteNumber(writer, countPerLength[length]);
                foreach (var s in symbols)
                    WriteNumber(writer, Convert.ToInt64(s));
            }
        }

        public static Huffman<T> FromStream(Stream stream)
        {
            using (var reader = new BinaryReader(stream, System.Text.Encoding.ASCII, true))
            {
                var maxLength = (int)ReadNumber(reader);
                var lengths = new List<KeyValuePair<T, int>>();
                var counts = new long[maxLength + 1];
                for (var length = 1; length <= maxLength; length++)
                    counts[length] = ReadNumber(reader);
                for (var length = 1; length <= maxLength; length++)
                    for (var i = 0; i < counts[length]; i++)
                        lengths.Add(new KeyValuePair<T, int>((T)Convert.ChangeType(ReadNumber(reader), typeof(T)), length));
                return new Huffman<T>(lengths);
            }
        }

        private static void WriteNumber(BinaryWriter writer, long value)
        {
            var zigzag = (ulong)((value << 1) ^ (value >> 63));
            while (zigzag >= 0x80)
            {
                writer.Write((byte)(zigzag | 0x80));
                zigzag >>= 7;
            }
            writer.Write((byte)zigzag);
        }

        private static long ReadNumber(BinaryReader reader)
        {
            ulong zigzag = 0;
            for (var shift = 0; ; shift += 7)
            {
                var b = reader.ReadByte();
                zigzag |= (ulong)(b & 0x7f) << shift;
                if (b < 0x80)
                    break;
            }
            return (long)(zigzag >> 1) ^ -(long)(zigzag & 1);
        }
    }
}
