namespace CoefficientViewer
{
    /// <summary>
    /// This struct represents an RGB value for visualization purposes.
    /// </summary>
    public struct Color
    {
        /// <summary>
        /// Plain mutable fields; because this is a struct, each assignment copies all three
        /// channels.
        /// </summary>
        public byte R, G, B;

        public Color(byte r, byte g, byte b)
        {
            this.R = r;
            this.G = g;
            this.B = b;
        }
    }
}
