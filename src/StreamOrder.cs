/*
 * Supplies an 8×8 coefficient reordering table and its inverse. It also builds functions that turn
 * a block position, a channel and a coefficient index into one flat stream index. The order of the
 * components passed in decides which of them varies fastest.
 */
using System;

namespace CoefficientViewer
{
    internal static class StreamOrder
    {
        public static byte[] ZigZag = {
            0,  1,  5,  6,  14, 15, 27, 28,
            2,  4,  7,  13, 16, 26, 29, 42,
            3,  8,  12, 17, 25, 30, 41, 43,
            9,  11, 18, 24, 31, 40, 44, 53,
            10, 19, 23, 32, 39, 45, 52, 54,
            20, 22, 33, 38, 46, 51, 55, 60,
            21, 34, 37, 47, 50, 56, 59, 61,
            35, 36, 48, 49, 57, 58, 62, 63
        };

        public static byte[] InverseZigZag = new byte[64];

        /// <summary>
        /// Fills the inverse so that InverseZigZag[ZigZag[i]] == i for each i in 0..63.
        /// </summary>
        static StreamOrder()
        {
            for(int i = 0; i < 64; i++)
                InverseZigZag[ZigZag[i]] = (byte) i;
        }

        public static Func<int, int, int, int, int> Construct(int blocksX, int blocksY, params StreamComponent[] components)
        {
            return Construct(components, 0, 1, blocksX, blocksY);
        }

        /// <summary>
        /// Mixed-radix index: the first component has stride 1, and each later stride is the
        /// previous stride times the range of the component before it (blocksX, blocksY, 3 channels
        /// or 64 coefficients). For X, Y, Channel with blocksX = 4 and blocksY = 2 this gives x +
        /// 4y + 8·channel. A missing or unknown component adds 0 and ends the chain.
        /// </summary>
        static Func<int, int, int, int, int> Construct(StreamComponent[] components, int offset, int currentStride, int blocksX, int blocksY)
        {
            if(components.Length - offset <= 0)
                return (x, y, channel, c) => 0;
            
            switch (components[offset])
            {
                case StreamComponent.X:
                    return (x, y, channel, c) => x*currentStride + Construct(components, offset + 1, currentStride*blocksX, blocksX, blocksY)(x, y, channel, c);
                case StreamComponent.Y:
                    return (x, y, channel, c) => y * currentStride + Construct(components, offset+1, currentStride*blocksY, blocksX, blocksY)(x, y, channel, c);
                case StreamComponent.Channel:
                    return (x, y, channel, c) => channel*currentStride + Construct(components, offset + 1, currentStride*3, blocksX, blocksY)(x, y, channel, c);
                case StreamComponent.Coefficient:
                    return (x, y, channel, c) => c * currentStride + Construct(components, offset + 1, currentStride * 64, blocksX, blocksY)(x, y, channel, c);
                case StreamComponent.CoefficientZigZag:
                    return (x, y, channel, c) => ZigZag[c] * currentStride + Construct(components, offset + 1, currentStride * 64, blocksX, blocksY)(x, y, channel, c);
                default:
                    return (x, y, channel, c) => 0;
            }
        }
    }
}
