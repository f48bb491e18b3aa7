/*
 * Lists the two tree kinds, unary and pairwise.
 */
namespace CoefficientViewer.RTF
{
    public enum TreeType { UnaryTree, PairwiseTree }
}
