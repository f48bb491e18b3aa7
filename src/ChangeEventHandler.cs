/*
 * Generic change callback that passes the sender along with the old and new values.
 */
namespace CoefficientViewer
{
    public delegate void ChangeEventHandler<TSender, TProperty>(TSender sender, TProperty oldValue, TProperty newValue);
}
