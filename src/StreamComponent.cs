/*
 * Lists stream components: X, Y, channel, and coefficient in plain or zigzag order.
 */
namespace CoefficientViewer
{
    enum StreamComponent
    {
        X, Y, Channel, Coefficient, CoefficientZigZag
    }
}
