using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace CoefficientViewer
{
    /// <summary>
    /// One plane of an image: a coefficient plane (one value per 8x8 block) or a Y, Cb or Cr pixel
    /// plane. Original, Predictions and Differences are indexed [x, y].
    /// </summary>
    public class ImagePart : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        void Notify(string property)
        {
            var h = PropertyChanged;
            if (h != null)
                h(this, new PropertyChangedEventArgs(property));
        }

        private MappingDelegate mapping;
        private MappingDelegate diffMapping;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public bool CoeffData { get; set; }

        public double[,] Original { get; private set; }
        public double[,] Predictions { get; private set; }
        public double[,] Differences { get; private set; }

        public INormalizationParameters NormalizationParameters { get; set; }

        private double min;
        public double Min
        {
            get { return min; }
            private set { if (value != min) { min = value; Notify("Min"); } }
        }

        private double max;
        public double Max
        {
            get { return max; }
            private set { if (value != max) { max = value; Notify("Max"); } }
        }

        // The bitmaps are held as object so that this class loads where WPF does not (the tests run
        // under Mono); an Image binds them as the frozen BitmapSource they are.
        private object originalImage, predictionImage, differenceImage;
        public object OriginalImage
        {
            get { return originalImage; }
            private set { originalImage = value; Notify("OriginalImage"); }
        }
        public object PredictionImage
        {
            get { return predictionImage; }
            private set { predictionImage = value; Notify("PredictionImage"); }
        }
        public object DifferenceImage
        {
            get { return differenceImage; }
            private set { differenceImage = value; Notify("DifferenceImage"); }
        }

        /// <summary>
        /// Differences are drawn with diffMapping, or with mapping where none is given.
        /// </summary>
        public ImagePart(int width, int height, MappingDelegate mapping, MappingDelegate diffMapping = null)
        {
            Width = width;
            Height = height;
            this.mapping = mapping;
            this.diffMapping = diffMapping ?? mapping;
            Original = new double[width, height];
            Predictions = new double[width, height];
            Differences = new double[width, height];
        }

        public void RecalculateMinMax()
        {
            double mi = double.MaxValue, ma = double.MinValue;
            foreach (var v in Original)
            {
                mi = Math.Min(mi, v);
                ma = Math.Max(ma, v);
            }
            Min = mi;
            Max = ma;
        }

        /// <summary>
        /// Redraws the original and the prediction and difference bitmaps that exist already, or
        /// all three when withPredictions is set. Each bitmap is frozen, since this may run on a
        /// worker thread.
        /// </summary>
        public void UpdateImages(double maxVal, bool withPredictions)
        {
            OriginalImage = Draw(Original, mapping, maxVal);
            if (withPredictions || PredictionImage != null)
                PredictionImage = Draw(Predictions, mapping, maxVal);
            if (withPredictions || DifferenceImage != null)
                DifferenceImage = Draw(Differences, diffMapping, maxVal);
        }

        private BitmapSource Draw(double[,] values, MappingDelegate map, double maxVal)
        {
            var pixels = new byte[Width * Height * 3];
            for (var y = 0; y < Height; y++)
                for (var x = 0; x < Width; x++)
                {
                    var c = map(values[x, y], maxVal);
                    var i = 3 * (x + y * Width);
                    pixels[i] = c.R;
                    pixels[i + 1] = c.G;
                    pixels[i + 2] = c.B;
                }
            var bmp = Conversion.ConvertRGBToBitmap(pixels, Width, Height);
            bmp.Freeze();
            return bmp;
        }

        /// <summary>
        /// Writes whether there are parameters, their type, the pixel count they were created for
        /// and their own data; ReadNormalizationData rebuilds the same type from it.
        /// </summary>
        public void WriteNormalizationDataToStream(BinaryWriter writer)
        {
            writer.Write(NormalizationParameters != null);
            if (NormalizationParameters == null)
                return;
            writer.Write(NormalizationParameters.GetType().FullName);
            // Only NormalizeAbsDivide depends on the pixel count: one sign bit per pixel, reported
            // as AdditionalBytesPerImage = 1 + pixels / 8.
            var pixels = NormalizationParameters is NormalizeAbsDivide ? (int)Math.Round((NormalizationParameters.AdditionalBytesPerImage - 1) * 8) : 0;
            writer.Write(pixels);
            NormalizationParameters.ToStream(writer);
        }

        public void ReadNormalizationData(BinaryReader reader)
        {
            NormalizationParameters = null;
            if (!reader.ReadBoolean())
                return;
            var type = Type.GetType(reader.ReadString(), true);
            var pixels = reader.ReadInt32();
            NormalizationParameters = new NormalizationParametersCreator(type).Create(0, 0, pixels);
            NormalizationParameters.FromStream(reader);
        }
    }
}
