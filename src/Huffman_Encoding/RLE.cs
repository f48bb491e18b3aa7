using System;
using System.Collections.Generic;

namespace Huffman_Encoding
{
    /// <summary>
    /// Run-length coding without a marker value: two equal symbols in a row are followed by the
    /// number of further repeats, so "5 5 5 5" becomes "5 5 2" and any value may occur.
    /// </summary>
    public static class RLE<T> where T : IEquatable<T>
    {
        /// <summary>
        /// The largest repeat count one symbol of type T can hold; longer runs are split.
        /// </summary>
        private static readonly long MaxRepeats = Convert.ToInt64(typeof(T).GetField("MaxValue").GetValue(null));

        public static IEnumerable<T> Encode(IEnumerable<T> data)
        {
            var result = new List<T>();
            var run = 0L;
            var current = default(T);
            foreach (var value in data)
            {
                if (run > 0 && value.Equals(current) && run < MaxRepeats + 2)
                {
                    run++;
                    continue;
                }
                WriteRun(result, current, run);
                current = value;
                run = 1;
            }
            WriteRun(result, current, run);
            return result;
        }

        private static void WriteRun(List<T> result, T value, long run)
        {
            if (run == 0)
                return;
            result.Add(value);
            if (run == 1)
                return;
            result.Add(value);
            result.Add((T)Convert.ChangeType(run - 2, typeof(T)));
        }

        public static IEnumerable<T> Decode(IEnumerable<T> encoded)
        {
            var result = new List<T>();
            using (var e = encoded.GetEnumerator())
            {
                var hasPrevious = false;
                var previous = default(T);
                while (e.MoveNext())
                {
                    var value = e.Current;
                    result.Add(value);
                    if (hasPrevious && value.Equals(previous))
                    {
                        e.MoveNext();
                        for (var i = Convert.ToInt64(e.Current); i > 0; i--)
                            result.Add(value);
                        hasPrevious = false;
                    }
                    else
                    {
                        hasPrevious = true;
                        previous = value;
                    }
                }
            }
            return result;
        }
    }
}
