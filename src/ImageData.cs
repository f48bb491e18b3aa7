/*
 * Loads an image, crops it to whole 8x8 blocks, splits it into three YCbCr planes and runs a
 * forward DCT on each plane. The coefficients are then scattered into a 3x64 grid of
 * per-coefficient images, with one value per block. The same buffers drive the display bitmaps
 * (redrawn whenever MaxVal changes), the evaluation runs and a binary save and load. The
 * evaluation runs are an encode/decode sweep over bit-depth ranges, a JPEG quality sweep and a
 * 64x64 prediction PSNR matrix for the Y channel. LoadImage or LoadAll has to run first, since
 * they set BlocksX, BlocksY and Original and create every ImagePart the other methods read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CoefficientViewer.CodecStrategies;
using CoefficientViewer.RTF;
using Huffman_Encoding;

namespace CoefficientViewer
{
    /// <summary>
    /// Owns the original bitmap, the full-resolution YCbCr planes and the per-coefficient images of
    /// one loaded picture.
    /// </summary>
    public class ImageData : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string property)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate to invoke.
            var handler = PropertyChanged;
            if (handler!=null)
                handler(this, new PropertyChangedEventArgs(property));
        }
        
        /// <summary>
        /// Indexed [channel, coefficient], with 3 channels by 64 coefficients; each entry is a
        /// BlocksX by BlocksY image whose pixel (bx, by) is that coefficient of block (bx, by).
        /// </summary>
        public Bindable2DArray<ImagePart> Coefficients { get; private set; }
        /// <summary>
        /// The Y, Cb and Cr planes in that order, each 8*BlocksX by 8*BlocksY pixels.
        /// </summary>
        public BindableArray<ImagePart> YCbCr { get; private set; }
        /// <summary>
        /// Whole blocks only: the pixel width divided by 8 with integer division, so up to 7
        /// trailing columns (and rows for BlocksY) are dropped.
        /// </summary>
        public int BlocksX { get; private set; }
        public int BlocksY { get; private set; }

        public BitmapSource Original { get; private set; }

        private double maxVal;
        public double MaxVal {
            get { return maxVal;}
            // Setting the value redraws every coefficient and plane bitmap through UpdateBitmaps
            // using the new scale.
            set
            {
                maxVal = value;
                UpdateBitmaps();
            }
        }

        public ImageData()
        {
            Coefficients = new Bindable2DArray<ImagePart>(3, 64);
            YCbCr = new BindableArray<ImagePart>(3);

            MaxVal = 8192;
        }
        
        public async Task LoadImage(string path)
        {
            BitmapSource result;
            try
            {
                // Any load failure is reported as the same ArgumentException, and the original
                // exception is dropped.
                result = Conversion.LoadBitmap(new Uri(path));
            } catch (Exception)
            {
                throw new ArgumentException("The selected file is not an image.");
            }

            // For a 1023x770 image this gives 127 by 96 blocks, so Original becomes 1016x768.
            BlocksX = result.PixelWidth / 8;
            BlocksY = result.PixelHeight / 8;

            // The image is converted to Rgb24 before cropping, so Original always has three bytes
            // per pixel whatever the source format.
            var converted = new FormatConvertedBitmap(result, PixelFormats.Rgb24, null, 1);
            Original = new CroppedBitmap(converted, new Int32Rect(0, 0, 8 * BlocksX, 8 * BlocksY));
            // Freezing lets worker threads read Original, as CreateJpegRateDistortion does inside
            // Task.Run.
            Original.Freeze();

            // Each DCT output holds one double per pixel, which is 64 coefficients per block.
            var size = Original.PixelWidth * Original.PixelHeight;

            // This has to come before CalculateYCbCrImages, which writes into the plane images
            // created here.
            PrepareBuffersAndImages();
            var ycbcr = CalculateYCbCrImages();

            // Calculate DCTs
            var dctResults = new double[3][];
            for (var i = 0; i < 3; i++)
                dctResults[i] = new double[size];

            // The three planes are transformed one after another, each awaited before the next
            // starts.
            await Interop.ForwardDCTAsync(ycbcr[0], dctResults[0], Original.PixelWidth, Original.PixelHeight);
            await Interop.ForwardDCTAsync(ycbcr[1], dctResults[1], Original.PixelWidth, Original.PixelHeight);
            await Interop.ForwardDCTAsync(ycbcr[2], dctResults[2], Original.PixelWidth, Original.PixelHeight);

            // Calculate minima and maxima, copy images to final places
            for (var channel = 0; channel < 3; channel++)
            {
                for (var coeff = 0; coeff < 64; coeff++)
                {
                    var img = Coefficients[channel, coeff];

                    for (var by = 0; by < BlocksY; by++)
                    {
                        for (var bx = 0; bx < BlocksX; bx++)
                        {
                            // We store coefficients in order 64 coefficients for block (0, 0), then 64 coefficients for block (1, 0), etc. 
                            var index = coeff + 64 * (bx + BlocksX * by);

                            img.Original[bx, by] = dctResults[channel][index];
                        }
                    }
                    // Min and max are recomputed once the image holds its final values, before
                    // UpdateBitmaps draws it.
                    img.RecalculateMinMax();
                }
            }

            // Show loaded images
            UpdateBitmaps();
        }

        /// <summary>
        /// Replaces all 192 coefficient images and the three planes with new ones sized from the
        /// current BlocksX and BlocksY. Notifications are suspended during each bulk assignment and
        /// resumed afterwards.
        /// </summary>
        private void PrepareBuffersAndImages()
        {
            Coefficients.SuspendNotifications();
            for (var channel = 0; channel < 3; channel++)
            {
                for (var coeff = 0; coeff < 64; coeff++)
                {
                    var img = new ImagePart(BlocksX, BlocksY, Mappings.CoeffMapping)
                    {
                        CoeffData = true
                    };
                    Coefficients[channel, coeff] = img;
                }
            }
            Coefficients.ResumeNotifications();

            YCbCr.SuspendNotifications();
            YCbCr[0] = new ImagePart(8 * BlocksX, 8 * BlocksY, Mappings.YMapping, Mappings.DiffMapping);
            YCbCr[1] = new ImagePart(8 * BlocksX, 8 * BlocksY, Mappings.CbMapping, Mappings.DiffMapping);
            YCbCr[2] = new ImagePart(8 * BlocksX, 8 * BlocksY, Mappings.CrMapping, Mappings.DiffMapping);
            YCbCr.ResumeNotifications();
        }

        /// <summary>
        /// Converts Original into three flat row-major channel arrays and copies them into the
        /// plane images. The arrays are returned unchanged to serve as DCT input.
        /// </summary>
        private double[][] CalculateYCbCrImages()
        {
            var ycbcr = Conversion.ConvertBitmapToYCbCr(Original);
            
            for (var by = 0; by < BlocksY*8; by++)
            {
                for (var bx = 0; bx < BlocksX*8; bx++)
                {
                    // Row-major within the cropped width; for an 80-pixel-wide image, pixel (3, 2)
                    // is 3 + 2 * 80 = 163.
                    var index = bx + by*BlocksX*8;

                    for (var channel = 0; channel < 3; channel++)
                        YCbCr[channel].Original[bx, by] = ycbcr[channel][index];
                }
            }

            for (int channel = 0; channel < 3; channel++)
                YCbCr[channel].RecalculateMinMax();

            return ycbcr;
        }

        public void UpdateBitmaps()
        {
            // Only slot [0, 0] is checked before touching all 192 coefficient images and the three
            // planes.
            if (Coefficients[0,0] == null)
                return;

            for (var channel = 0; channel < 3; channel++)
                for (var coeff = 0; coeff < 64; coeff++)
                    Coefficients[channel, coeff].UpdateImages(MaxVal, false);

            for (var channel = 0; channel < 3; channel++)
                YCbCr[channel].UpdateImages(MaxVal, false);
        }

        /// <summary>
        /// Sets every prediction of one coefficient image equal to its original values and zeroes
        /// its differences.
        /// </summary>
        public void CopyToOutput(int coefficient, int channel)
        {
            var img = Coefficients[channel, coefficient];

            for (var bx = 0; bx < BlocksX; bx++)
                for (var by = 0; by < BlocksY; by++)
                {
                    img.Predictions[bx, by] = img.Original[bx,by];
                    img.Differences[bx, by] = 0;
                }
        }

        /// <summary>
        /// Runs one encode/decode per pair of bit depths and decodes each result to a PNG. Each
        /// pass writes rate, rate with side data, PSNR and RMSE to outputFile, then writes a plot
        /// script with all points to Encoding.txt.
        /// </summary>
        public async Task<string> EncodeDecode(string decodedPrefix, string outputFile, int bitDepthDiffFrom, int bitDepthDiffTo, int bitDepthNonDiffFrom, int bitDepthNonDiffTo,
            ProgressManager progressManager, CodecStrategy codec, IList<RTFPrediction> rtfs, int totalPixels)
        {
            // One progress step per bit-depth pair; diff depths 2..5 with non-diff depths 6..8
            // give 4 * 3 = 12 steps.
            progressManager.Start((bitDepthDiffTo - bitDepthDiffFrom + 1) * (bitDepthNonDiffTo - bitDepthNonDiffFrom + 1));

            /** calculate additional data per pixel  (i.e. RTFs, prediction matrices, normalization parameters, ...) **/
            // 1. calculate number of additional bytes per pixel (planned as of July 28th 2017: normalization parameters, RTFs)
            var predictionSteps = rtfs.SelectMany(r => r.Predictions);
            var predictionTargets = predictionSteps.Select(r=>r.Target).Distinct();       //since RTFs might share coefficients 
            // Every target and source coefficient of the prediction steps is counted once,
            // channels 3 and up are skipped, and the normalization bytes of each coefficient are
            // summed.
            var normalizationDataSize = predictionSteps                                                           //calculates needed normalization data
                .Select(p => p.Target)  //select target coefficients for each prediction
                .Union(predictionSteps.SelectMany(p => p.Sources)) //unite with actual sources of each prediction
                .Where(ci => ci.Channel < 3)    //only these information is saved
                .Distinct()         //again for safety remove duplicates (as the data only has to be saved for each coefficient once)
                .Select(ci => Coefficients[ci.Channel, ci.Coeff].NormalizationParameters)   //get the normalization parameters for each coefficient
                .Sum(n => n.AdditionalBytesPerImage);                                       //calculate size of normalization parameters

            // 2. calculate size of RTF serialization
            var rtfSize = rtfs.Sum(r =>
            {
                // Each RTF is measured by rereading its stored serialization and writing it to a
                // memory stream. An RTF that fails to read counts as 0 bytes.
                try
                {
                    var streamSurrogate = new MemoryStream();
                    // beware: Due to performance issues during serialization, RTF classes cannot be serialized here anymore
                    RTFReader.Read(r.RTFSerialization).ToStream(streamSurrogate);     

                    return streamSurrogate.Length;
                }
                catch (Exception)
                {
                    return 0L;
                }
            });
            // This divides by the caller's totalPixels and not by 64 * BlocksX * BlocksY; a
            // totalPixels of zero gives Infinity or NaN.
            var rtfSizePerPixel = (double) rtfSize/ totalPixels;   // RTF size per pixel

            // 3. combine information into additionalDataPerPixel
            var additionalDataPerPixel = 0d;
            /** end calculate additional data per pixel **/

            var str = new StringBuilder("rateDistData:={");

            try
            {
                // The outer loop runs over non-diff depths. Each group starts with a header line
                // and ends with a blank line.
                using (var file = new StreamWriter(outputFile))
                {
                    for (var bitDepthNonDiff = bitDepthNonDiffFrom; bitDepthNonDiff <= bitDepthNonDiffTo;
                        bitDepthNonDiff++)
                    {
                        file.WriteLine("Rate [byte/px]; Rate with RTFs [byte/px];PSNR [dB];RMSE");
                        for (var bitDepthDiff = bitDepthDiffFrom;
                            bitDepthDiff <= bitDepthDiffTo;
                            bitDepthDiff++)
                        {
                            // For example, prefix "out_" with non-diff 8 and diff 4 gives
                            // "out_8bitNonDiff4bitDiff.png".
                            var name = $"{decodedPrefix}{bitDepthNonDiff}bitNonDiff{bitDepthDiff}bitDiff.png";

                            Huffman<short> huffman = null;
                            byte[] rgb = null;
                            var hufBytesPerPixel = 0d;

                            // The work runs off the calling thread; huffman, rgb and
                            // hufBytesPerPixel are set inside and read after the await.
                            await Task.Run(() =>
                            {
                                // Cleared first so targets from an earlier pass don't carry over,
                                // then every prediction target is marked for difference coding.
                                codec.ResetDifferenceInformation();
                                foreach (var ci in predictionTargets)
                                {
                                    codec.UseDifferenceFor(ci.Channel, ci.Coeff);
                                }

                                if (codec is IHasStreamOrder orderedCodec)
                                {
                                    // Codecs with a configurable order get the stream built from
                                    // the components X, Y, Channel and CoefficientZigZag.
                                    orderedCodec.StreamOrder = StreamOrder.Construct(BlocksX, BlocksY, StreamComponent.X, StreamComponent.Y, StreamComponent.Channel, StreamComponent.CoefficientZigZag);
                                }

                                var bits = codec.Encode(Coefficients, YCbCr, (byte)bitDepthDiff, (byte)bitDepthNonDiff, out huffman);
                                // The size is read from EncodingInformation.HuffEncodedSize after
                                // Encode and divided by the pixel count, 64 per block.
                                hufBytesPerPixel = EncodingInformation.HuffEncodedSize / BlocksX / BlocksY / 64d;

                                var huffSize = 0L;
                                // When a table exists, it is written to a memory stream to take
                                // its byte size. The table read back from that stream then
                                // replaces the one used for decoding.
                                if (huffman != null)
                                {
                                    using (var temp = new MemoryStream())
                                    {
                                        huffman.WriteToStream(temp);

                                        temp.Seek(0, SeekOrigin.Begin);

                                        huffman = Huffman<short>.FromStream(temp);
                                        huffSize = temp.Length;
                                    }
                                }

                                // normalizationDataSize is a double, so the first term is not
                                // truncated; e.g. 5000 bytes over 64 * 10 * 10 pixels gives 0.78.
                                additionalDataPerPixel =
                                (normalizationDataSize + huffSize) / 64 / BlocksX / BlocksY +       // common basis: normalization data and Huffman table
                                 rtfSizePerPixel;                                                    //addiitional RTF size
                                // The decoder gets this instance together with the bits, the pixel
                                // size and the same two depths used for encoding.
                                rgb = codec.Decode(bits, BlocksX * 8, BlocksY * 8, (byte)bitDepthDiff,
                                    (byte)bitDepthNonDiff, huffman, this);
                            });

                            var bmp = Conversion.ConvertRGBToBitmap(rgb, BlocksX * 8, BlocksY * 8);

                            //save decoded image and measure quality
                            Conversion.SaveBitmap(bmp, name);

                            double mse;
                            double psnr;
                            double absoluteDifference;

                            // Quality is measured against the cropped Original, so both images
                            // have the same size.
                            Utils.CalcPSNR(Original, bmp, out mse, out psnr, out absoluteDifference);
                            var rmse = Math.Sqrt(mse);

                            // The values go out in the current culture's number format, while the
                            // Encoding.txt entries below use the invariant culture.
                            file.WriteLine($"{hufBytesPerPixel};{hufBytesPerPixel + additionalDataPerPixel};{psnr};{rmse}");
                            // Each entry is {rate, non-diff bit depth, PSNR}, one point of the 3D
                            // plot.
                            str.Append(
                            "{" + hufBytesPerPixel.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + bitDepthNonDiff + ", " + psnr.ToString(System.Globalization.CultureInfo.InvariantCulture) + "},");

                            progressManager.Step(1);
                        }
                        file.WriteLine();
                    }
                }
            }
            catch (IOException)
            {
                // Only IOException is rewrapped with the file name; other exceptions pass through
                // unchanged.
                throw new IOException("Cannot write to \"" + outputFile + "\".");
            }

            // Drops the trailing comma after the last entry. When no pass ran, it drops the
            // opening brace instead.
            str.Remove(str.Length - 1, 1);
            str.AppendLine("}");

            // The relative path resolves against the current working directory, and any existing
            // file is overwritten.
            using (var file = new StreamWriter("Encoding.txt"))
            {
                file.Write(str.ToString());
                // Labels are placed on every third data point.
                file.WriteLine("labels := Text[#[[3]], 1.1 #[[{1, 2, 3}]],Background->Opacity[0.7,LightGray]] & /@ Take[rateDistData, {1, -1, 3}]");
                file.WriteLine("psnrMap[psnr_] := RGBColor[1 - psnr, 1 - psnr + psnr*0.5, 1 - psnr]");
                // The colour function maps PSNR from 20..80 dB onto 0..1 before psnrMap; the z
                // range is fixed at 0..80.
                file.WriteLine("Show[ListPlot3D[rateDistData,AxesLabel->{\"Rate [byte/px]\",\"Plain bit depth\", \"PSNR\n [dB]\"},Boxed->False,FaceGrids->{{0,0,-1},{1,0,0},{-1,0,0}},PlotRange->{0,80},ViewPoint->{-1.5,-3,2},ImageSize->Large,BaseStyle->{FontSize->12,FontFamily->Arial},ImagePadding->60,ColorFunctionScaling->False,ColorFunction->Function[{x,y,z},psnrMap[(z-20)/(80-20)]]],Graphics3D[{Black,labels}]]");
            }

            progressManager.Stop();

            return "Saved evaluation to \"" + outputFile + "\" and \"Encoding.txt\".";
        }

        /// <summary>
        /// Encodes Original as JPEG at qualities 1 to 100 and decodes each result. Rate, PSNR and
        /// RMSE go to path, one line per quality level.
        /// </summary>
        public async Task CreateJpegRateDistortion(string path, ProgressManager progress)
        {
            const int maxQuality = 100;
            
            using (var file = new StreamWriter(path))
            {
                file.WriteLine("Rate [byte/px];PSNR [dB];RMSE");
                progress.Start(maxQuality);
                // The file is written from the worker thread, which is possible because Original
                // is frozen.
                await Task.Run(() =>
                {
                    for (var quality = 1; quality <= maxQuality; quality++)
                    {
                        var encoder = new JpegBitmapEncoder();
                        var frame = BitmapFrame.Create(Original);
                        frame.Freeze();
                        encoder.Frames.Add(frame);

                        var stream = new MemoryStream();
                        encoder.QualityLevel = quality;
                        encoder.Save(stream);

                        stream.Seek(0, SeekOrigin.Begin);
                        
                        var encodedImage = Conversion.LoadBitmap(stream);
                        
                        Utils.CalcPSNR(Original, encodedImage, out var mse, out var psnr, out var absoluteDifference);
                        var rmse = Math.Sqrt(mse);

                        // Rate is the encoded JPEG byte count divided by the pixel count (64 per
                        // block).
                        file.WriteLine(stream.Length / (double) BlocksX / BlocksY / 64 + ";" + psnr + ";" + rmse);

                        progress.Step(1);
                    }
                });
            }

            progress.Stop();
        }

        /// <summary>
        /// Writes BlocksX and BlocksY as Int32, the PNG length as Int64 and then the PNG bytes. For
        /// each channel and coefficient it writes row-major triples of original, difference and
        /// prediction doubles, followed by normalization data. The three planes follow in the same
        /// layout. The stream is left open.
        /// </summary>
        public void SaveAll(Stream str)
        {
            using (var writer = new BinaryWriter(str, Encoding.ASCII, true))
            {
                writer.Write(BlocksX);
                writer.Write(BlocksY);
                
                //write original
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(Original));
                var buffer = new MemoryStream();
                encoder.Save(buffer);
                writer.Write(buffer.Length);
                // Flushed so everything the writer has produced reaches the stream before the PNG
                // bytes are written to the stream directly.
                writer.Flush();
                buffer.WriteTo(str);

                for (var channel = 0; channel < 3; channel++)
                {
                    for (var coeff = 0; coeff < 64; coeff++)
                    {
                        var img = Coefficients[channel, coeff];

                        for (var y = 0; y < BlocksY; y++)
                            for (var x = 0; x < BlocksX; x++)
                            {
                                writer.Write(img.Original[x,y]);
                                writer.Write(img.Differences[x, y]);
                                writer.Write(img.Predictions[x,y]);
                            }

                        img.WriteNormalizationDataToStream(writer);
                    }
                }

                for (var channel = 0; channel < 3; channel++)
                {
                    var img = YCbCr[channel];

                    for (var y = 0; y < 8 * BlocksY; y++)
                        for (var x = 0; x < 8 * BlocksX; x++)
                        {
                            writer.Write(img.Original[x, y]);
                            writer.Write(img.Differences[x, y]);
                            writer.Write(img.Predictions[x, y]);
                        }

                    img.WriteNormalizationDataToStream(writer);
                }
            }
        }

        /// <summary>
        /// Reads the layout written by SaveAll field for field, so the two methods must change
        /// together.
        /// </summary>
        public void LoadAll(Stream str)
        {
            var reader = new BinaryReader(str, Encoding.ASCII, true);
            BlocksX = reader.ReadInt32();
            BlocksY = reader.ReadInt32();

            //load original
            var length = reader.ReadInt64();
            var image = new byte[length];
            // The PNG bytes are read straight from the stream, in the single read that follows the
            // length.
            str.Read(image, 0, (int) length);
            var decoder = new PngBitmapDecoder(new MemoryStream(image), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            // Cropping isn't repeated here because the stored image was saved after cropping.
            Original = new FormatConvertedBitmap(frame, PixelFormats.Rgb24, null, 1);
            Original.Freeze();

            // This must follow reading BlocksX and BlocksY, since the new images are sized from
            // them.
            PrepareBuffersAndImages();

            for (var channel = 0; channel < 3; channel++)
            {
                for (var coeff = 0; coeff < 64; coeff++)
                {
                    var img = Coefficients[channel, coeff];

                    for (var y = 0; y < BlocksY; y++)
                        for (var x = 0; x < BlocksX; x++)
                        {
                            img.Original[x, y] = reader.ReadDouble();
                            img.Differences[x, y] = reader.ReadDouble();
                            img.Predictions[x, y] = reader.ReadDouble();
                        }

                    // The coefficient images read their normalization data before recomputing min
                    // and max; the planes below do it the other way round.
                    img.ReadNormalizationData(reader);
                    img.RecalculateMinMax();
                    img.UpdateImages(MaxVal, true);                    
                }
            }

            for (var channel = 0; channel < 3; channel++)
            {
                var img = YCbCr[channel];

                for (var y = 0; y < 8 * BlocksY; y++)
                    for (var x = 0; x < 8 * BlocksX; x++)
                    {
                        img.Original[x, y] = reader.ReadDouble();
                        img.Differences[x, y] = reader.ReadDouble();
                        img.Predictions[x, y] = reader.ReadDouble();
                    }

                img.RecalculateMinMax();

                img.ReadNormalizationData(reader);
                img.UpdateImages(MaxVal, true);
            }
        }

        /// <summary>
        /// For every source/target pair of Y coefficients (4096 in total), this predicts the target
        /// from the source alone and writes the PSNR of the resulting differences. The output is a
        /// matrix with one row per source and one column per target.
        /// </summary>
        public async Task CalculateYPredictionMatrix(Func<PredictionStep[], bool, NormalizationParametersCreator, Task> predict, string path, ProgressManager progressManager)
        {
            progressManager.Start(4096);
            using (var file = new StreamWriter(path))
            {
                var countPerCoeff = BlocksX * BlocksY;
                file.Write(";");
                for (var coeff = 0; coeff < 64; coeff++)
                {
                    file.Write(coeff);
                    file.Write(";");
                }
                file.WriteLine();

                for (var source = 0; source < 64; source++)
                {
                    file.Write(source);
                    file.Write(";");
                    for (var target = 0; target < 64; target++)
                    {

                        // Reset before every pair so that no pair depends on the frequencies of
                        // the one before it.
                        Interop.ResetPreviousFrequencies();
                        // Each call uses a single source and a single target in channel 0, with
                        // divide normalization.
                        await predict(new PredictionMaker().AddSources(source, 0).AddTarget(target, 0).Make(), false, new NormalizationParametersCreator(typeof(NormalizeDivide)));
                        var mse = 0.0;
                        var mseLock = new object();
                        // Rows are summed in parallel; each row adds its own partial sum under the
                        // lock, so the total is the sum of squared differences over the block count.
                        Parallel.For(0, BlocksY, y =>
                        {
                            var rowSum = 0.0;
                            for (var x = 0; x < BlocksX; x++)
                            {
                                var diff = Coefficients[0, target].Differences[x, y];
                                rowSum += diff * diff;
                            }
                            lock (mseLock)
                                mse += rowSum / countPerCoeff;
                        });
                        var max = Coefficients[0, target].Max;
                        var min = Coefficients[0, target].Min;
                        var range = max - min;
                        // For example, a range of 200 with mse 4 gives 10 * log10(40000 / 4) = 40
                        // dB; an mse of zero gives Infinity.
                        var psnr = 10 * Math.Log10(range * range / mse);

                        file.Write(psnr.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        file.Write(";");
                        progressManager.Step(1);
                    }
                    file.WriteLine();
                }
            }
            progressManager.Stop();
        }
    }
}
