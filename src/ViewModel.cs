/*
 * Keeps the loaded images and the trained regression tree fields (RTFs), trains new RTFs through
 * Interop, and writes predictions and differences back into the image channels. The constructor
 * finds prediction and normalization strategies by reflection and lists a fixed set of codecs.
 * Every add, remove or reset of RTFs, and every RTFChanged event, updates the shared totals in
 * rtfInfos, rtfSize, unreadRTFs and RTFMaxDepth under a lock on rtfInfos. RTFSize is then posted
 * back to the UI thread. SaveAll and LoadAll write and read one gzip file in the same order:
 * images, then RTFs.
 */
using System;
using System.Collections.Generic;
using CoefficientViewer.PredictionStrategies;
using System.Windows;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq;
using System.IO.Compression;
using System.IO;
using System.Reflection;
using System.ComponentModel;
using System.Collections.Specialized;
using CoefficientViewer.CodecStrategies;
using CoefficientViewer.RTF;

namespace CoefficientViewer
{
	class ViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// The setters below call this only when the value differs, so bindings are not refreshed
		/// for repeated assignments.
		/// </summary>
		void Notify(string property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

        /// <summary>
        /// UpdateRTFSizeString runs on thread-pool tasks and uses this to set RTFSize on the thread
        /// that owns the view.
        /// </summary>
        Dispatcher dispatcher;

        public IPredictionStrategy[] PredictionStrategies { get; private set; }
        public IPredictionStrategy SelectedPredictionStrategy { get; set; }

        /// <summary>
        /// Filled in the constructor with one creator per non-abstract class implementing
        /// INormalizationParameters; TrainAndPredict takes a creator as a parameter rather than
        /// reading the selection.
        /// </summary>
        public NormalizationParametersCreator[] NormalizationStrategies { get; set; }
        public NormalizationParametersCreator SelectedNormalizationStrategy { get; set; }

        public CodecStrategy[] Codecs { get; private set; }
        public CodecStrategy SelectedCodec { get; set; }

        public ObservableCollection<ImageDataVM> ImageData { get; private set; }

        public ObservableCollection<RTFPrediction> RTFs { get; set; }

        string rtfSizeString = "";
        public string RTFSize
        {
            get { return rtfSizeString; }
            set { if (value != rtfSizeString) { rtfSizeString = value; Notify("RTFSize"); } }
        }

        /// <summary>
        /// Written from the background totals task and from RTF_Changed, so Notify can be raised
        /// off the UI thread.
        /// </summary>
        int rtfMaxDepth;
        public int RTFMaxDepth
        {
            get { return rtfMaxDepth; }
            set { if (value != rtfMaxDepth) { rtfMaxDepth = value; Notify("RTFMaxDepth"); } }
        }

        int factors;
        public int Factors
        {
            get { return factors; }
            set { if (value != factors) { factors = value; Notify("Factors"); } }
        }

        /// <summary>
        /// Used as the depth limit both for training in TrainAndPredict and for trimming in
        /// ReduceRTFs.
        /// </summary>
        public int TreeDepth { get; set; }

        public bool Abort { get; set; }

        /// <summary>
        /// The defaults set here are one factor, depth 10 and 8 bits. A Selected property is null
        /// when its list is empty.
        /// </summary>
        public ViewModel(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            Factors = 1;
            TreeDepth = 10;
            EntropyLossBitDepth = 8;
            ImageData = new ObservableCollection<ImageDataVM>();
            // Only public parameterless constructors match Type.EmptyTypes, so strategy classes
            // without one are left out.
            PredictionStrategies = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => typeof(IPredictionStrategy).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (IPredictionStrategy)Activator.CreateInstance(t))
                .ToArray();
            SelectedPredictionStrategy = PredictionStrategies.FirstOrDefault();
            // There is no constructor check here; each matching type is handed to
            // NormalizationParametersCreator as it is.
            NormalizationStrategies = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => typeof(INormalizationParameters).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                .Select(t => new NormalizationParametersCreator(t))
                .ToArray();
            SelectedNormalizationStrategy = NormalizationStrategies.FirstOrDefault();

            // The same codec class appears more than once with different flags, so each entry is a
            // separate choice in the list.
            Codecs = new CodecStrategy[]
            {
                new EncodeAllCoefficientsStrategy(),
                new EncodeAllCoefficientsStrategy() { UseOnlyNonDifferences = true },
                new EncodeYCoefficientsChromaPlain(),
                new EncodeYCoefficientsChromaPlain() { EncodeChromaDiffs = true },
                new EncodeYCoefficientsChromaPlain() { EncodeChromaC0 = true, EncodeChromaDiffs = true },
                new EncodeChromaDiffPlain(),
                new EncodeJPEG()
            };
            SelectedCodec = Codecs.FirstOrDefault();
            RTFs = new ObservableCollection<RTFPrediction>();
            // Subscribed before any RTF is added, so every RTF later added, including those from
            // LoadAll and TrainAndPredict, passes through the handler and gets its RTFChanged
            // subscription.
            RTFs.CollectionChanged += RTFs_CollectionChanged;
        }

        /// <summary>
        /// Holds each RTF's cached depth, serialized size and readability without keeping the RTF
        /// alive. It is also the lock object for all the totals.
        /// </summary>
        ConditionalWeakTable<RTFPrediction, RTFInfo> rtfInfos = new ConditionalWeakTable<RTFPrediction, RTFInfo>();

        /// <summary>
        /// The last totals update; each change waits for the one before it.
        /// </summary>
        Task rtfTotalsUpdate = Task.CompletedTask;

        private void RTFs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Parsing and serializing trees can be slow, so the totals are updated off the UI
            // thread, one change after another, under the lock that RTF_Changed takes too. The
            // trees are taken here, on the UI thread, as they stand after this change.
            var remaining = RTFs.ToArray();
            // ContinueWith with default options runs after the previous update even if that update
            // faulted, so updates keep their order. TaskScheduler.Default puts the work on the
            // thread pool.
            rtfTotalsUpdate = rtfTotalsUpdate.ContinueWith(_ =>
            {
                lock (rtfInfos)
                {
                    // ObservableCollection.Clear raises Reset with no OldItems, so the totals are
                    // zeroed here instead of per item.
                    if (e.Action == NotifyCollectionChangedAction.Reset)
                    {
                        rtfSize = 0;
                        unreadRTFs = 0;
                        RTFMaxDepth = 0;
                    }
                    if (e.OldItems != null)
                        foreach (RTFPrediction rtf in e.OldItems)
                            RemoveRTF(rtf, remaining);
                    if (e.NewItems != null)
                        foreach (RTFPrediction rtf in e.NewItems)
                            AddRTF(rtf);
                    UpdateRTFSizeString();
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The thresholds are decimal, not 1024. For example, 15300 bytes gives "15.30 kB" and
        /// 2500000 gives "2.50 MB", with separators from the current culture.
        /// </summary>
        private void UpdateRTFSizeString()
        {
            string sizeString = null;
            if (rtfSize < 1000)
                sizeString = rtfSize.ToString("N") + " B";
            else if (rtfSize < 1000000)
                sizeString = (rtfSize / 1000).ToString("N2") + " kB";
            else
                sizeString = (rtfSize / 1000000).ToString("N2") + " MB";
            // BeginInvoke queues the assignment without waiting, so this returns before RTFSize
            // changes.
            dispatcher.BeginInvoke(new Action(() => RTFSize = "Total RTF-Size: " + sizeString + " (" + unreadRTFs + " unreadable)"));
        }

        /// <summary>
        /// Sum of the serialized sizes in bytes of readable RTFs only; unreadable ones add nothing.
        /// </summary>
        double rtfSize;
        int unreadRTFs;

        /// <summary>
        /// The size is measured by writing the parsed tree to a memory stream, not by the length of
        /// the serialization text. A caller that has already parsed the tree can pass it in to skip
        /// a second parse.
        /// </summary>
        private void AddRTF(RTFPrediction rtf, RegressionTreeField parsed = null)
        {
            rtf.RTFChanged += RTF_Changed;
            var info = new RTFInfo();
            var target = new MemoryStream();
            try
            {
                // Any exception from parsing, depth calculation or writing counts the RTF as
                // unreadable. If it is thrown after the depth is computed, RTFMaxDepth may already
                // include that depth.
                if (parsed == null)
                    parsed = RTFReader.Read(rtf.RTFSerialization);
                info.Depth = parsed.CalculateMaxDepth();
                RTFMaxDepth = Math.Max(RTFMaxDepth, info.Depth);
                parsed.ToStream(target);
                info.Serializable = true;
                info.Size = target.Length;
                rtfSize += info.Size;
            }
            catch (Exception)
            {
                info.Serializable = false;
                unreadRTFs++;
            }
            // ConditionalWeakTable.Add throws on a key that is already present, so RTF_Changed
            // removes the old entry before adding again.
            rtfInfos.Add(rtf, info);
        }

        /// <summary>
        /// The maximum depth is rescanned over the remaining trees only when the removed tree could
        /// have held it. The caller can force a rescan when the stored depth has already been
        /// overwritten.
        /// </summary>
        private void RemoveRTF(RTFPrediction rtf, IEnumerable<RTFPrediction> remaining, bool alwaysRecalculateMax = false)
        {
            // Done even when no info is stored, so a removed RTF stops triggering RTF_Changed.
            rtf.RTFChanged -= RTF_Changed;
            RTFInfo info;
            if (rtfInfos.TryGetValue(rtf, out info))
            {
                if (!info.Serializable)
                    unreadRTFs--;
                // Unreadable entries were never added to rtfSize, so their stored size is
                // subtracted here.
                rtfSize -= info.Size;
                if (info.Depth == RTFMaxDepth || alwaysRecalculateMax)
                {
                    var max = 0;
                    RTFInfo rtfInfo;
                    // When called from the collection handler, the removed item is no longer in
                    // the remaining trees, so the rescan leaves its depth out.
                    foreach (var r in remaining)
                        if (rtfInfos.TryGetValue(r, out rtfInfo))
                            max = Math.Max(max, rtfInfo.Depth);
                    RTFMaxDepth = max;
                }
                // Removed only after the rescan, but the rescan runs over the remaining trees and
                // so never reads this entry unless the tree is still among them.
                rtfInfos.Remove(rtf);
            }
        }

        /// <summary>
        /// Parsing happens before the lock so that a slow parse does not hold up the totals. A
        /// parse failure leaves newTree null.
        /// </summary>
        private void RTF_Changed(RTFPrediction sender, string oldValue, string newValue)
        {
            RTFInfo info;
            RegressionTreeField newTree = null;
            try
            {
                newTree = RTFReader.Read(newValue);
            }
            catch (Exception) { }
            lock (rtfInfos)
            {
                if (rtfInfos.TryGetValue(sender, out info))
                {
                    // Read before the depth is overwritten below; afterwards the stored depth is
                    // the new one and RemoveRTF could no longer tell that the tree held the
                    // maximum.
                    var alwaysRecalculateMax = info.Depth == RTFMaxDepth;
                    if (newTree != null)
                        info.Depth = newTree.CalculateMaxDepth();
                    // Here the sender is still in RTFs, so the rescan includes its new depth. For
                    // example, if the old maximum 12 falls to 7 while another tree has 9, the
                    // rescan gives 9.
                    RemoveRTF(sender, RTFs, alwaysRecalculateMax);
                    // With a null tree, AddRTF parses the RTF's own serialization and counts it as
                    // unreadable if that fails too.
                    AddRTF(sender, newTree);
                    UpdateRTFSizeString();
                    try
                    {
                        // The new tree is applied at once to all images. A failure, such as no
                        // images being loaded, is only traced so that the totals update still
                        // completes.
                        Predict(sender);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("Predict() failed: " + ex.ToString());
                    }
                }
            }
        }

        ImageDataVM selectedImage;
        public ImageDataVM SelectedImage
        {
            get { return selectedImage; }
            set
            {
                if (value != selectedImage)
                {
                    selectedImage = value;
                    Notify("SelectedImage");
                }
            }
        }

        /// <summary>
        /// Runs an existing RTF on every image without training. It uses the
        /// NormalizationParameters that TrainAndPredict stored on each source and target, so those
        /// must be set first.
        /// </summary>
        public void Predict(RTFPrediction rtfAndPredictionInfo)
        {
            // Channels 3 and up are the YCbCr planes at pixel resolution; lower channels index
            // Coefficients, which hold one value per 8×8 block.
            var containsCoefficients = rtfAndPredictionInfo.Predictions.Any(s => s.Target.Channel >= 3 || s.Sources.Any(source => source.Channel >= 3));
            var maxSources = rtfAndPredictionInfo.Predictions.Max(s => s.Sources.Length);
            var maxImageSize = ImageData.Max(i => i.Model.BlocksX * i.Model.BlocksY);
            if(containsCoefficients)
            {
                // Only targets are checked: in pixel mode every target must be a YCbCr plane,
                // while block-level sources are still allowed.
                if(rtfAndPredictionInfo.Predictions.Any(s => s.Target.Channel < 3))
                    throw new ArgumentException("Cannot predict both coefficient and plain images.", "steps");
                // For example, 40×30 blocks give 1200 values, or 76800 in pixel mode. With three
                // sources the input then holds 76800 × 5 values.
                maxImageSize *= 64;
            }
            // Sized for the largest image so the same arrays serve every image and step; each pass
            // fills only the first width×height×(maxSources+2) entries.
            var input = new double[maxImageSize * (maxSources + 2)];
            var output = new double[maxImageSize];
            
            for (int imageDataIndex = 0; imageDataIndex < ImageData.Count; imageDataIndex++)
            {
                var imageData = ImageData[imageDataIndex];
                var imageWidth = imageData.Model.BlocksX;
                var imageHeight = imageData.Model.BlocksY;
                if (containsCoefficients)
                {
                    imageWidth *= 8;
                    imageHeight *= 8;
                }
                foreach (var step in rtfAndPredictionInfo.Predictions)
                {
                    var inputIndex = 0;
                    // The input is planar: one full plane per source slot, then the channel plane,
                    // then the coefficient plane. Slots beyond a step's own sources are skipped so
                    // each plane keeps its offset.
                    for (var i = 0; i < maxSources; i++)
                    {
                        var source = i < step.Sources.Length ? (step.Sources[i].Channel >= 3 ? imageData.Model.YCbCr[step.Sources[i].Channel - 3] : imageData.Model.Coefficients[step.Sources[i].Channel, step.Sources[i].Coeff]) : null;
                        var n = source != null ? source.NormalizationParameters : null;
                        for (int y = 0; y < imageHeight; y++)
                            for (int x = 0; x < imageWidth; x++)
                                if (i < step.Sources.Length)
                                {
                                    // A block-level source in pixel mode is read at x/8, y/8, so
                                    // each block value is repeated over its 8×8 pixels.
                                    if(containsCoefficients && step.Sources[i].Channel < 3)
                                        input[inputIndex++] = n.Normalize(source.Original[x / 8, y / 8]);
                                    else
                                        input[inputIndex++] = n.Normalize(source.Original[x, y]);
                                }
                                else
                                    inputIndex++;
                    }
                    // Constant planes tell the tree which target the pixel belongs to; channel 4
                    // gives 0.667 and coefficient 10 gives 0.15625.
                    for (var y = 0; y < imageHeight; y++)
                        for (var x = 0; x < imageWidth; x++)
                            input[inputIndex++] = step.Target.Channel / 6.0;
                    for (var y = 0; y < imageHeight; y++)
                        for (var x = 0; x < imageWidth; x++)
                            input[inputIndex++] = step.Target.Coeff / 64.0;
                    Interop.Predict(rtfAndPredictionInfo.RTFSerialization, imageWidth, imageHeight, input, output, maxSources + 2, trace: false);
                    // Pixel-mode targets map channel c to YCbCr[c − 3]; otherwise the target is
                    // the coefficient image for that channel and index.
                    var target = containsCoefficients ? imageData.Model.YCbCr[step.Target.Channel - 3] : imageData.Model.Coefficients[step.Target.Channel, step.Target.Coeff];
                    var outputIndex = 0;
                    for (var y = 0; y < imageHeight; y++)
                        for (int x = 0; x < imageWidth; x++)
                        {
                            // Difference is original minus prediction, in the image's own range
                            // after denormalization.
                            var predicted = target.NormalizationParameters.Denormalize(output[outputIndex++]);
                            target.Predictions[x, y] = predicted;
                            target.Differences[x, y] = target.Original[x, y] - predicted;
                        }
                    target.UpdateImages(imageData.Model.MaxVal, true);
                }
            }
        }

        /// <summary>
        /// Builds one training set from all images and steps, replaces RTFs that predicted the same
        /// targets, trains a single RTF, and writes its predictions back.
        /// </summary>
        public async Task TrainAndPredict(PredictionStep[] steps, bool useBasis, NormalizationParametersCreator normalizationStrategy)
        {
            var containsCoefficients = steps.Any(s => s.Target.Channel >= 3 || s.Sources.Any(source => source.Channel >= 3));
            var maxSources = steps.Max(s => s.Sources.Length);
            // Summed rather than maxed because every image and step goes into the same buffer, one
            // block after another.
            var size = ImageData.Sum(i => i.Model.BlocksX * i.Model.BlocksY);
            if(containsCoefficients)
            {
                if(steps.Any(s => s.Target.Channel < 3))
                    throw new ArgumentException("Cannot predict both coefficient and plain images.", "steps");
                size *= 64;
            }
            // Each image and step adds maxSources + 2 input planes and one output plane, in the
            // same order as the widths and heights lists.
            var input = new double[size * steps.Length * (maxSources + 2)];
            var output = new double[size * steps.Length];
            var inputIndex = 0;
            var outputIndex = 0;
            var widths = new List<int>();
            var heights = new List<int>();
            var denormalizationFactors = new List<double>();
            foreach (var step in steps)
            {
                // Matches single-step RTFs with the same target, or, for a pixel-plane target, one
                // whose target channel is three lower. Each removal runs the collection handler
                // and updates the totals.
                var oldRtfs = RTFs.Where(r => r.Predictions.Length == 1 && (r.Predictions[0].Target.Equals(step.Target) || (step.Target.Channel >= 3 && r.Predictions[0].Target.Channel == step.Target.Channel - 3))).ToArray();
                foreach (var oldRtf in oldRtfs)
                    RTFs.Remove(oldRtf);
            }
            for (var imageDataIndex = 0; imageDataIndex < ImageData.Count; imageDataIndex++)
            {
                var imageData = ImageData[imageDataIndex];
                var imageWidth = imageData.Model.BlocksX;
                var imageHeight = imageData.Model.BlocksY;
                if (containsCoefficients)
                {
                    imageWidth *= 8;
                    imageHeight *= 8;
                }
                var length = imageWidth * imageHeight;
                foreach (var step in steps)
                {
                    widths.Add(imageWidth);
                    heights.Add(imageHeight);
                    var target = containsCoefficients ? imageData.Model.YCbCr[step.Target.Channel - 3] : imageData.Model.Coefficients[step.Target.Channel, step.Target.Coeff];
                    // Pixel planes use a fixed range of −128 to 128; coefficient images use their
                    // own minimum and maximum. The result is stored on the target for Predict and
                    // for the write-back below.
                    var n = containsCoefficients ? normalizationStrategy.Create(-128, 128, length) : normalizationStrategy.Create(target.Min, target.Max, length);
                    target.NormalizationParameters = n;
                    // Only NormalizeDivide parameters contribute a factor, so the list can be
                    // shorter than the number of image-step blocks or empty.
                    if (n is NormalizeDivide ndiv)
                        denormalizationFactors.Add(ndiv.DenormalizationFactor);
                    // Each pixel gets exactly one output value, even when no step has a source.
                    for (var y = 0; y < imageHeight; y++)
                        for (var x = 0; x < imageWidth; x++)
                            output[outputIndex++] = n.Normalize(target.Original[x, y]);
                    for (var i = 0; i < maxSources; i++)
                    {
                        var source = i < step.Sources.Length ? (step.Sources[i].Channel >= 3 ? imageData.Model.YCbCr[step.Sources[i].Channel - 3] : imageData.Model.Coefficients[step.Sources[i].Channel, step.Sources[i].Coeff]) : null;
                        // A new parameter set is created for each step, so a source shared by
                        // several steps keeps the one from the last step.
                        var sn = i < step.Sources.Length ? (step.Sources[i].Channel >= 3 ? normalizationStrategy.Create(-128, 128, length) : normalizationStrategy.Create(source.Min, source.Max, length)) : null;
                        if (source != null)
                            source.NormalizationParameters = sn;

                        for (var y = 0; y < imageHeight; y++)
                            for (var x = 0; x < imageWidth; x++)
                            {
                                if (i < step.Sources.Length)
                                {
                                    if(containsCoefficients && step.Sources[i].Channel < 3)
                                        input[inputIndex++] = sn.Normalize(source.Original[x / 8, y / 8]);
                                    else
                                        input[inputIndex++] = sn.Normalize(source.Original[x, y]);
                                }
                                else
                                    inputIndex++;
                            }
                    }
                    for (var y = 0; y < imageHeight; y++)
                        for (var x = 0; x < imageWidth; x++)
                            input[inputIndex++] = step.Target.Channel / 6.0;
                    for (var y = 0; y < imageHeight; y++)
                        for (var x = 0; x < imageWidth; x++)
                            input[inputIndex++] = step.Target.Coeff / 64.0;
                }
            }
            // With the default depth of 8 bits, qfDiff is 2^6 = 64, and a factor of 2 then gives a
            // quantization factor of 32.
            var qfDiff = Math.Pow(2, 14 - EntropyLossBitDepth);
            Interop.SetQuantizationFactors(denormalizationFactors.Select(f => qfDiff / f).ToArray());
            var results = new double[size * steps.Length];
            // The sample count is one per image and step, matching the widths and heights lists
            // built above.
            var rtf = await Interop.TrainAndPredictAsync(widths.ToArray(), heights.ToArray(), input, output, maxSources + 2, steps.Length * ImageData.Count, Factors, useBasis, TreeDepth, results);
            // Adding the RTF runs the collection handler, which measures it and subscribes to its
            // changes.
            RTFs.Add(new RTFPrediction()
            {
                Predictions = steps,
                RTFSerialization = rtf
            });
            // Results are read back in the same image-then-step order used to fill the buffers.
            // The counter picks that block's size, and the offset runs on across blocks.
            var offset = 0;
            var counter = 0;
            for (int imageDataIndex = 0; imageDataIndex < ImageData.Count; imageDataIndex++)
            {
                var imageData = ImageData[imageDataIndex];
                foreach (var step in steps)
                {
                    var target = containsCoefficients ? imageData.Model.YCbCr[step.Target.Channel - 3] : imageData.Model.Coefficients[step.Target.Channel, step.Target.Coeff];
                    for (var y = 0; y < heights[counter]; y++)
                        for (var x = 0; x < widths[counter]; x++)
                        {
                            var predicted = target.NormalizationParameters.Denormalize(results[offset++]);
                            target.Predictions[x, y] = predicted;
                            target.Differences[x, y] = target.Original[x, y] - predicted;
                        }
                    counter++;
                    target.UpdateImages(imageData.Model.MaxVal, true);
                }
            }
        }

        /// <summary>
        /// Passes the same coefficient and channel to every image model in turn.
        /// </summary>
        public void CopyToOutput(int coefficient, int channel)
        {
            for (int imageDataIndex = 0; imageDataIndex < ImageData.Count; imageDataIndex++)
            {
                var imageData = ImageData[imageDataIndex];
                imageData.Model.CopyToOutput(coefficient, channel);
            }
        }

        public async Task SaveAll(string path, ProgressManager progress)
        {
            // One progress step per image, plus one for the RTF section.
            progress.Start(ImageData.Count + 1);
            // File.OpenWrite does not truncate, so without the delete a shorter archive would keep
            // old bytes at its end.
            if (File.Exists(path))
                File.Delete(path);
            using (var fStream = File.OpenWrite(path))
            using (var gzip = new GZipStream(fStream, CompressionLevel.Optimal))
            {
                using (var writer = new BinaryWriter(gzip))
                {
                    writer.Write(ImageData.Count);
                    foreach (var image in ImageData)
                    {
                        // Image data is written straight to the gzip stream between the writer's
                        // own writes. LoadAll reads it back in the same place.
                        await Task.Run(() => image.Model.SaveAll(gzip));
                        progress.Step(1);
                    }
                    writer.Write(RTFs.Count);
                    foreach (var rtf in RTFs)
                    {
                        writer.Write(rtf.Predictions.Length);
                        foreach (var s in rtf.Predictions)
                            s.WriteToStream(writer);
                        // BinaryWriter.Write(string) adds a length prefix, which ReadString in
                        // LoadAll reads back.
                        writer.Write(rtf.RTFSerialization);
                    }
                }
                progress.Step(1);
            }
            progress.Stop();
        }

        public async Task LoadAll(string path, ProgressManager progress)
        {
            // Clearing first raises Reset, which zeroes the RTF totals before the file's RTFs are
            // added.
            RTFs.Clear();
            ImageData.Clear();
            using (var fStream = File.OpenRead(path))
            using (var gzip = new GZipStream(fStream, CompressionMode.Decompress))
            {
                var reader = new BinaryReader(gzip);
                var count = reader.ReadInt32();
                progress.Start(count);
                // Images are loaded into new view models on a worker thread and added to the bound
                // collection in one batch on the UI thread.
                var temporaryImageData = new ImageDataVM[count];
                for (var i = 0; i < count; i++)
                    temporaryImageData[i] = new ImageDataVM();
                await Task.Run(() =>
                {
                    for (var i = 0; i < count; i++)
                    {
                        // Each model reads exactly the bytes its SaveAll wrote; the RTF section
                        // that follows relies on that position.
                        temporaryImageData[i].Model.LoadAll(gzip);
                        progress.Step(1);
                    }
                });
                await Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    for (var i = 0; i < count; i++)
                        ImageData.Add(temporaryImageData[i]);
                }));
                // Each RTF added below runs the collection handler, so the totals are rebuilt from
                // the file's trees.
                var rtfCount = reader.ReadInt32();
                for(int i = 0; i < rtfCount; i++)
                {
                    var rtf = new RTFPrediction();
                    var len = reader.ReadInt32();
                    rtf.Predictions = new PredictionStep[len];
                    for (var j =0; j < len; j++)
                        rtf.Predictions[j] = PredictionStep.FromStream(reader);
                    rtf.RTFSerialization = reader.ReadString();
                    RTFs.Add(rtf);
                }
                
            }
            progress.Stop();
        }

        public void ReduceRTFs()
        {
            // Each RTF is trimmed to the current TreeDepth.
            foreach (var rtf in RTFs)
                rtf.ReduceMaxDepth(TreeDepth);
        }

        /// <summary>
        /// Sets the quantization step passed to Interop in TrainAndPredict; each bit less doubles
        /// qfDiff.
        /// </summary>
        public int EntropyLossBitDepth { get; set; }
    }
}
