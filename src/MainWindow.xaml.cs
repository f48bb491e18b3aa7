/*
 * Wires the window's buttons to the view model, which holds the loaded images, strategies and
 * trees. Each handler hands its work to Run, so an exception from any await becomes an error box.
 * The long jobs all share one ProgressManager, which drives the progress bar and carries the abort
 * request. The plane panel shows whatever ShowPlane picks from the selected image, channel box and
 * coefficient slider. ShowPlane runs when the view model reports a new SelectedImage and from
 * Plane_Changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CoefficientViewer.RTF;
using Microsoft.Win32;

namespace CoefficientViewer
{
    public partial class MainWindow : Window
    {
        ViewModel vm;
        ProgressManager progress;

        public MainWindow()
        {
            InitializeComponent();
            vm = new ViewModel(Dispatcher);
            DataContext = vm;
            progress = new ProgressManager(progressBar, progressText);
            // Only SelectedImage changes redraw the plane; other property notifications pass by.
            vm.PropertyChanged += (sender, e) => { if (e.PropertyName == "SelectedImage") ShowPlane(); };
        }

        /// <summary>
        /// Runs a job and shows the message of whatever it throws.
        /// </summary>
        async void Run(Func<Task> job)
        {
            try
            {
                // Awaiting inside the try means faults raised after the first await still reach
                // the catch, rather than being rethrown on the dispatcher from an async void
                // method.
                await job();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for a file to write; null when the dialog is cancelled.
        /// </summary>
        static string AskSavePath(string filter)
        {
            var dialog = new SaveFileDialog { Filter = filter };
            // ShowDialog returns bool?, so both false and null count as cancelled.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Channels 0 to 2 show Coefficients[channel, coefficient], channels 3 to 5 YCbCr[channel - 3].
        /// </summary>
        void ShowPlane()
        {
            // Plane_Changed can fire while InitializeComponent is still running, before vm is
            // assigned.
            if (vm == null)
                return;
            var image = vm.SelectedImage;
            var channel = channelBox.SelectedIndex;
            // Channel 1 with the slider at 5.7 shows Coefficients[1, 5], since the cast truncates.
            // Channel 4 shows YCbCr[1].
            planePanel.DataContext = image == null ? null : channel < 3 ? image.Model.Coefficients[channel, (int)coefficientSlider.Value] : image.Model.YCbCr[channel - 3];
        }

        void Plane_Changed(object sender, RoutedEventArgs e)
        {
            ShowPlane();
        }

        void LoadImages_Click(object sender, RoutedEventArgs e)
        {
            Run(async () =>
            {
                var dialog = new OpenFileDialog { Multiselect = true };
                if (dialog.ShowDialog() != true)
                    return;
                // Files load one after another, and each is selected as it arrives, so the last
                // one stays selected.
                foreach (var path in dialog.FileNames)
                {
                    var image = new ImageDataVM();
                    await image.Model.LoadImage(path);
                    vm.ImageData.Add(image);
                    vm.SelectedImage = image;
                }
            });
        }

        void Predict_Click(object sender, RoutedEventArgs e)
        {
            // The lambda reads SelectedNormalizationStrategy each time the strategy calls it, not
            // once at the click.
            Run(() => vm.SelectedPredictionStrategy.Execute((steps, useBasis) => vm.TrainAndPredict(steps, useBasis, vm.SelectedNormalizationStrategy), vm.CopyToOutput, progress));
        }

        void Abort_Click(object sender, RoutedEventArgs e)
        {
            // This only schedules the abort; a running job stops when it checks the same
            // ProgressManager.
            progress.ScheduleAbort();
        }

        void Reduce_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                // ReduceRTFs runs synchronously on the UI thread; the completed task only fits
                // Run's Func<Task>.
                vm.ReduceRTFs();
                return Task.CompletedTask;
            });
        }

        void ShowTree_Click(object sender, RoutedEventArgs e)
        {
            Run(() =>
            {
                // Nothing happens when no item, or an item of another type, is selected. A parse
                // error from RTFReader ends up in Run's message box.
                if (rtfList.SelectedItem is RTFPrediction selected)
                    new TreeViewer(RTFReader.Read(selected.RTFSerialization)).Show();
                return Task.CompletedTask;
            });
        }

        void EncodeDecode_Click(object sender, RoutedEventArgs e)
        {
            Run(async () =>
            {
                // With no image selected, the dialog is skipped, just as if it were cancelled.
                var path = vm.SelectedImage == null ? null : AskSavePath("CSV files|*.csv");
                if (path == null)
                    return;
                // The decoded images are named after the CSV file, without its extension.
                var prefix = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path));
                // The trees serve every loaded image, so their size is spread over all pixels.
                var totalPixels = vm.ImageData.Sum(i => 64 * i.Model.BlocksX * i.Model.BlocksY);
                // int.Parse throws on a box that holds no integer, and Run shows that message.
                // Each image adds 64 pixels per block, so a 10 x 5 block image adds 3200 to
                // totalPixels.
                var message = await vm.SelectedImage.Model.EncodeDecode(prefix, path, int.Parse(diffFrom.Text), int.Parse(diffTo.Text),
                    int.Parse(nonDiffFrom.Text), int.Parse(nonDiffTo.Text), progress, vm.SelectedCodec, vm.RTFs, totalPixels);
                MessageBox.Show(this, message, Title);
            });
        }

        void JpegRateDistortion_Click(object sender, RoutedEventArgs e)
        {
            Run(async () =>
            {
                var path = vm.SelectedImage == null ? null : AskSavePath("CSV files|*.csv");
                if (path != null)
                    await vm.SelectedImage.Model.CreateJpegRateDistortion(path, progress);
            });
        }

        void YPredictionMatrix_Click(object sender, RoutedEventArgs e)
        {
            Run(async () =>
            {
                var path = vm.SelectedImage == null ? null : AskSavePath("CSV files|*.csv");
                if (path != null)
                    await vm.SelectedImage.Model.CalculateYPredictionMatrix(vm.TrainAndPredict, path, progress);
            });
        }

        void SaveWorkspace_Click(object sender, RoutedEventArgs e)
        {
            Run(async () =>
            {
                // The workspace is saved as a whole through the view model; a cancelled dialog
                // saves nothing.
                var path = AskSavePath("Workspaces|*.workspace");
                if (path != null)
                    await vm.SaveAll(path, progress);
            });
        }

        void LoadWorkspace_Click(object sender, RoutedEventArgs e)
        {
            Run(async () =>
            {
                var dialog = new OpenFileDialog { Filter = "Workspaces|*.workspace" };
                if (dialog.ShowDialog() == true)
                    await vm.LoadAll(dialog.FileName, progress);
            });
        }
    }
}
