namespace CoefficientViewer
{
    /// <summary>
    /// One entry of the main window's image list; the image itself is Model.
    /// </summary>
    class ImageDataVM
    {
        public ImageData Model { get; private set; }

        public ImageDataVM()
        {
            Model = new ImageData();
        }
    }
}
