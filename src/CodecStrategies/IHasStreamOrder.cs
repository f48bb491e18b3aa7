using System;

namespace CoefficientViewer.CodecStrategies
{
    public interface IHasStreamOrder
    {
        // Input: row, column, channel, position (in zigzag or sequency where applicable)
        // Output: stream position
        Func<int, int, int, int, int> StreamOrder { set; } 
    }
}
