using System;
using System.Text;
using System.Globalization;

namespace CoefficientViewer.RTF
{
    /// <summary>
    /// Holds information about a feature of a regression tree.
    /// </summary>
    public class RTFFeature
    {
        /// <summary>
        /// Gets or sets the type of this feature.
        /// </summary>
        /// <remarks>
        /// Possible types are 0 (unary), 1 (pairwise),2 (X),3 (Y).
        /// </remarks>
        public int Type
        {
            // ToString only labels the values 0 to 3. Any other value gets no type prefix.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the base channel number of this feature.
        /// </summary>
        public int Channel
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the second channel number of this feature.
        /// </summary>
        /// <remarks>
        /// Only used with pairwise features. Those features describe the decision based on a the values
        /// of two different channels at the same location.
        /// </remarks>
        public int Channel2
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the first x-offset of this feature.
        /// </summary>
        public int OffX1
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the first y-offset of this feature.
        /// </summary>
        public int OffY1
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the second x-offset of this feature.
        /// </summary>
        public int OffX2
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the second y-offset of this feature.
        /// </summary>
        public int OffY2
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value a decision decides on.
        /// </summary>
        public double Threshold
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the string serialization of this feature.
        /// </summary>
        /// <value>
        /// A string line line "Type Channel Channel2 OffX1 OffY1 OffX2 OffY2 Threshold".
        /// </value>
        /// <remarks>
        /// Uses a space as seperator, no leading or trailing whitespace. The threshold
        /// format uses the invariant culture, resulting to a period as decimal separator
        /// and no group separator.
        /// </remarks>
        public string StringSerialization
        {
            // Parse stores the input text as it is. Changing the other properties later does not
            // update this string, and RTFWriter writes this string, not the properties.
            get;
            set;
        }

        /// <summary>
        /// Parses the specified string serialization and creates a new feature instance out of it.
        /// </summary>
        /// <param name="serialization">The string serialization to parse.</param>
        /// <returns>A new instance of the <see cref="RTFFeature"/> class.</returns>
        /// <exception cref="System.ArgumentException">The given serialization is not suitable. It probably
        /// has the wrong number of arguments. The exception message shows the non-parseable serialization.</exception>
        public static RTFFeature Parse(string serialization) {
            // Splits on single spaces only. A doubled space or a leading or trailing space
            // produces empty parts, which then fail the count check or int.Parse. A null argument
            // throws before any check.
            string[] parts = serialization.Split(' ');

            // Exactly eight fields are required. For example, "0 1 0 -1 0 0 0 12.5" parses to type
            // 0, channel 1, offsets (-1;0) and (0;0), and threshold 12.5.
            if (parts.Length != 8)
                throw new ArgumentException("The feature serialization does not contain eight values. " + serialization);
            // int.Parse throws FormatException or OverflowException on bad fields. Threshold uses
            // the invariant culture, so "12.5" parses the same under every locale.
            return new RTFFeature {
                Type = int.Parse(parts[0]),
                Channel = int.Parse(parts[1]),
                Channel2 = int.Parse(parts[2]),
                OffX1 = int.Parse(parts[3]),
                OffY1 = int.Parse(parts[4]),
                OffX2 = int.Parse(parts[5]),
                OffY2 = int.Parse(parts[6]),
                Threshold = double.Parse(parts[7], CultureInfo.InvariantCulture),
                StringSerialization = serialization
            };
        }

        /// <summary>
        /// Returns a readable string representing this instance.
        /// </summary>
        /// <returns>
        /// A short string containing the type of this feature, its offsets, its channels
        /// and its threshold.
        /// </returns>
        public override string ToString() {
            var sb = new StringBuilder();
            // There is no default case, so an unknown type just starts with "Off1 (".
            switch (Type) {
                case 0:
                    sb.Append("Unary feature: ");
                    break;
                case 1:
                    sb.Append("Pairwise feature: ");
                    break;
                case 2:
                    sb.Append("X feature: ");
                    break;
                case 3:
                    sb.Append("Y feature: ");
                    break;
            }
            sb.Append("Off1 (");
            sb.Append(OffX1);
            sb.Append("; ");
            sb.Append(OffY1);
            sb.Append(")  Off2 (");
            sb.Append(OffX2);
            sb.Append("; ");
            sb.Append(OffY2);
            sb.Append(")  Channel: ");
            sb.Append(Channel);
            sb.Append(", Channel2: ");
            sb.Append(Channel2);
            sb.Append(", Threshold: ");
            // This uses the current culture, so the decimal separator here can differ from the one
            // in StringSerialization. The result is for display only.
            sb.Append(Threshold);
            return sb.ToString();
        }
    }
}
