namespace CoefficientViewer
{
    /// <summary>
    /// What ViewModel keeps per tree for its totals: the depth, whether the text could be read,
    /// and the length of its binary stream.
    /// </summary>
    class RTFInfo
    {
        public int Depth { get; set; }
        public bool Serializable { get; set; }
        public long Size { get; set; }
    }
}
