/*
 * Turns a value, given a maximum value, into a Color.
 */
namespace CoefficientViewer
{
    public delegate Color MappingDelegate(double value, double maxVal);
}
