/*
 * Holds prediction steps with an RTF serialization string, and raises RTFChanged with the old and
 * new strings whenever that string is set to a different value.
 */
using CoefficientViewer.RTF;

namespace CoefficientViewer
{
    public class RTFPrediction
    {
        public PredictionStep[] Predictions { get; set; }

        /// <summary>
        /// Raised when the RTF serialization of this instance has been changed.
        /// The arguments are the previous and the new value.
        /// </summary>
        public event ChangeEventHandler<RTFPrediction, string> RTFChanged;

        private string rtfSerialization;
        public string RTFSerialization
        {
            get
            {
                return rtfSerialization;
            }
            set
            {
                // Setting an equal string raises nothing, so handlers fire only on real changes.
                if (value != rtfSerialization)
                {
                    var oldSerialization = rtfSerialization;
                    rtfSerialization = value;
                    if (RTFChanged != null)
                        RTFChanged(this, oldSerialization, value);
                }
            }
        }

        /// <summary>
        /// Parses the string, cuts the tree depth and writes it back; the assignment goes through
        /// the setter, so RTFChanged fires only if the text changed.
        /// </summary>
        public void ReduceMaxDepth(int newMaxDepth)
        {
            var rtfNode = RTFReader.Read(RTFSerialization);
            rtfNode.ReduceMaxTreeDepth(newMaxDepth);
            RTFSerialization = RTFWriter.Write(rtfNode);
        }

        public override string ToString()
        {
            return "RTF (used for " + Predictions.Length + " prediction" + (Predictions.Length == 1 ? "" : "s") + ")";
        }
    }
}
