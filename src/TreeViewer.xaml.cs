/*
 * A window that shows the unary and pairwise trees of a regression tree field as two named groups
 * bound through DataContext. A background task fills in the maximum tree depth and the encoded
 * size.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using CoefficientViewer.RTF;
using System.IO;

namespace CoefficientViewer
{
    public class RTFPart
    {
        public string Name { get; set; }
        public List<RTFNode> Trees { get; set; }

        public RTFPart(string name, List<RTFNode> trees)
        {
            Name = name;
            Trees = trees;
        }

    }
    public partial class TreeViewer : Window
    {
        public RTFPart[] RTF { get; set; }

        public TreeViewer(RegressionTreeField rtf)
        {
            RTF = new[] {new RTFPart("Unary trees", rtf.UnaryTrees), new RTFPart("Pairwise trees", rtf.PairwiseTrees)};
            DataContext = this;

            InitializeComponent();

            // Depth and full encoding run off the UI thread. Results reach the text blocks through
            // Dispatcher.BeginInvoke, since WPF controls may only be changed on their own thread.
            Task.Run(() =>
            {
                try
                {
                    var depth = rtf.CalculateMaxDepth();
                    Dispatcher.BeginInvoke((Action)(() => txtRTFDepth.Text = "Max Depth: " + depth));

                    var ms = new MemoryStream();
                    rtf.ToStream(ms);

                    string sizeString = null;

                    // Below 1000 bytes the size is shown in bytes, otherwise in decimal kilobytes,
                    // e.g. 2500 bytes as 2.50 kB.
                    if (ms.Length < 1000)
                        sizeString = ms.Length.ToString("N") + " B";
                    else
                        sizeString = (ms.Length / 1000d).ToString("N2") + " kB";

                    Dispatcher.BeginInvoke((Action)(() => txtRTFSize.Text = "RTF size: " + sizeString));
                }
                catch (Exception)
                {
                    Dispatcher.BeginInvoke((Action)(() => txtRTFSize.Text = "RTF size: unknown"));
                }
            });
            
        }
    }
}
