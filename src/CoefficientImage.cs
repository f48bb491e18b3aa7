/*
 * Identifies one coefficient image by a coefficient index and a channel index, with value equality
 * so that two instances holding the same pair compare equal.
 */
using System;

namespace CoefficientViewer
{
    [Serializable]
    public class CoefficientImage
    {
        public int Coeff { get; private set; }
        public int Channel { get; private set; }
        public CoefficientImage(int coeffNumber, int channelNumber)
        {
            Coeff = coeffNumber;
            Channel = channelNumber;
        }

        public override string ToString()
        {
            return "Coefficient " + Coeff + " (channel " + Channel + ")";
        }

        public override bool Equals(object obj)
        {
            var other = obj as CoefficientImage;
            if (other == null)
                return false;
            return Coeff == other.Coeff && Channel == other.Channel;
        }

        public override int GetHashCode()
        {
            // Sums the two hashes, so (1, 2) and (2, 1) share a hash, but Equals still tells them
            // apart.
            return Coeff.GetHashCode() + Channel.GetHashCode();
        }
    }
}
