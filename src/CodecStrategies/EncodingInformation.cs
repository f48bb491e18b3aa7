namespace CoefficientViewer.CodecStrategies
{
	/// <summary>
	/// Stores information about an encoding.
	/// </summary>
	static class EncodingInformation
	{
		/// <summary>
		/// Overwritten by every Encode call, so they describe only the most recent encoding.
		/// </summary>
		public static int QuantizedMax { get; set; }

		public static int QuantizedMin { get; set; }

		public static double HuffEncodedSize { get; set; }
	}
}
