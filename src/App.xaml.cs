using System.Windows;

namespace CoefficientViewer
{
    public partial class App : Application
    {
    }
}
