/*
 * Finds item icons in a captured screen image by template matching, then reads the time text
 * printed under each found icon with the Korean Windows OCR engine. PerformDebuffScanAsync copies
 * the scene pixels once and runs one task per requested name. Each task gets a resized template
 * from GetOrCreateTemplateCache. It first retests a remembered position with
 * MatchTemplateAtPosition and falls back to a full search with MatchTemplate. A hit stores the
 * position and a miss puts the name on a 500 ms skip list. For a found icon, the strip below it is
 * cropped, enlarged, binarized and passed to RunOcrOnBitmapAsync, whose text can overturn a
 * borderline image match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Ocr;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.InteropServices;

namespace dravofen
{
    /// <summary>
    /// Dispose releases only the semaphore that serializes OCR calls.
    /// </summary>
    public class DebuffScanner : IDisposable
    {
        /// <summary>
        /// Created once in the constructor for Korean; the constructor throws when creation fails,
        /// so this is not null on any constructed instance.
        /// </summary>
        private readonly OcrEngine _ocrEngine;
        public bool IsPremium { get; set; } = false;
        /// <summary>
        /// Allows one recognition at a time across all scan tasks; RunOcrOnBitmapAsync waits on it
        /// and releases it in its finally block.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);
        /// <summary>
        /// Top-left corner of the last accepted match per item name, valid only for the icon size
        /// in _lastTargetSize; it lets the next scan test one spot instead of the whole scene.
        /// Guarded by locking the dictionary itself.
        /// </summary>
        private readonly Dictionary<string, Point> _calibratedPositions = new Dictionary<string, Point>();
        /// <summary>
        /// Icon size at which the entries in _calibratedPositions were found;
        /// PerformDebuffScanAsync clears them when a different size is passed.
        /// </summary>
        private int _lastTargetSize = 0;

        // Template Cache to avoid repeated resize and pixel copies
        private readonly Dictionary<string, ResizedTemplateCache> _templateCache = new Dictionary<string, ResizedTemplateCache>();
        /// <summary>
        /// Size that every entry in _templateCache was built for; it is read and changed only under
        /// the _templateCache lock in GetOrCreateTemplateCache.
        /// </summary>
        private int _cachedSize = 0;

        // Blacklist cache for ignoring items momentarily (0.5s) if not found
        private readonly Dictionary<string, DateTime> _lastNotFoundTime = new Dictionary<string, DateTime>();

        private static readonly object _logLock = new object();

        /// <summary>
        /// Throws InvalidOperationException, with a Korean message, when OcrEngine cannot be
        /// created for the Korean language on this system.
        /// </summary>
        public DebuffScanner()
        {
            var lang = new Language("ko-KR");
            _ocrEngine = OcrEngine.TryCreateFromLanguage(lang);
            if (_ocrEngine == null)
            {
                throw new InvalidOperationException("한국어 OCR 엔진을 초기화할 수 없습니다.");
            }
        }

        /// <summary>
        /// Drops all remembered positions, cached templates and skip-list entries, so the next scan
        /// searches every icon from scratch. Both size fields go back to 0, so any size passed next
        /// is treated as new.
        /// </summary>
        public void ClearCalibration()
        {
            lock (_calibratedPositions) _calibratedPositions.Clear();
            _lastTargetSize = 0;
            lock (_templateCache) _templateCache.Clear();
            _cachedSize = 0;
            lock (_lastNotFoundTime) _lastNotFoundTime.Clear();
        }

        /// <summary>
        /// Returns the item's icon resized to targetSize square as raw BGRA bytes, building and
        /// caching it on first use. A request for a size other than _cachedSize empties the cache
        /// first, so entries of different sizes never mix. Returns null when IconManager gives no
        /// bitmap or resizing fails. The lock is not held during the resize, so two tasks can build
        /// the same entry; the later write replaces the earlier one.
        /// </summary>
        private ResizedTemplateCache GetOrCreateTemplateCache(string itemName, int targetSize)
        {
            lock (_templateCache)
            {
                if (_cachedSize != targetSize)
                {
                    _templateCache.Clear();
                    _cachedSize = targetSize;
                }

                if (_templateCache.TryGetValue(itemName, out ResizedTemplateCache cached))
                {
                    return cached;
                }
            }

            Bitmap raw = IconManager.GetRawIcon(itemName) as Bitmap;
            if (raw == null) return null;

            Bitmap resized;
            // GDI+ bitmaps cannot be drawn from by several threads at once, and the same raw icon
            // can be resized by parallel scan tasks.
            lock (raw)
            {
                resized = ResizeImage(raw, targetSize, targetSize);
            }
            if (resized == null) return null;

            using (resized)
            {
                var rect = new Rectangle(0, 0, targetSize, targetSize);
                // The bytes are copied out so that matching reads a plain array and does not keep
                // the bitmap locked.
                BitmapData data = resized.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int bytes = data.Stride * targetSize;
                byte[] pixels = new byte[bytes];
                Marshal.Copy(data.Scan0, pixels, 0, bytes);
                resized.UnlockBits(data);

                // The matchers compare only the entries in the cache's ValidPixels list, with X
                // and Y relative to the template's top-left corner.
                var cache = new ResizedTemplateCache(itemName, targetSize, pixels, data.Stride, targetSize, targetSize);
                lock (_templateCache)
                {
                    _templateCache[itemName] = cache;
                }
                return cache;
            }
        }

        /// <summary>
        /// Returns one DopingStatus per name in the order of targetItemNames, including names with
        /// no template (IsOn false, RemainingTime empty); null or empty input gives an empty list.
        /// Example: with targetSize 32, an icon found at (100, 50) is read for text in the strip x
        /// 96..135, y 80..97.
        /// </summary>
        public async Task<List<DopingStatus>> PerformDebuffScanAsync(Bitmap scene, List<string> targetItemNames, int targetSize)
        {
            var results = new List<DopingStatus>();
            if (targetItemNames == null || targetItemNames.Count == 0) return results;

            // Positions found at another icon size point to the wrong place, so they are dropped;
            // _templateCache clears itself the same way inside GetOrCreateTemplateCache.
            if (_lastTargetSize != targetSize)
            {
                lock (_calibratedPositions) _calibratedPositions.Clear();
                _lastTargetSize = targetSize;
            }

            int sceneW = scene.Width;
            int sceneH = scene.Height;

            // Lock scene points once for all threads reading
            var rect = new Rectangle(0, 0, sceneW, sceneH);
            // The bitmap is unlocked right after the copy, so the tasks share one read-only array
            // and the bitmap stays free for the OCR crops later.
            BitmapData sceneData = scene.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int sceneStride = sceneData.Stride;
            int sceneBytesCount = sceneStride * sceneH;
            byte[] sceneBytes = new byte[sceneBytesCount];
            Marshal.Copy(sceneData.Scan0, sceneBytes, 0, sceneBytesCount);
            scene.UnlockBits(sceneData);

            // Each task writes only its own index, so results keep input order without locking,
            // and every return path fills its slot.
            DopingStatus[] statusArray = new DopingStatus[targetItemNames.Count];

            // Each async lambda runs on the calling thread until its first await, so template
            // matching for the items happens one after another; only the OCR steps overlap.
            await Task.WhenAll(targetItemNames.Select(async (name, index) =>
            {
                var status = new DopingStatus { Name = name, IsOn = false, RemainingTime = "" };
                var tempCache = GetOrCreateTemplateCache(name, targetSize);
                if (tempCache == null)
                {
                    statusArray[index] = status;
                    return;
                }

                double bestScore = double.MaxValue;
                double brightnessRatio = 0;
                double colorfulness = 0;
                bool isImageMatched = false;
                int foundX = -1;
                int foundY = -1;

                Point cached;
                bool hasCalibrated;
                lock (_calibratedPositions)
                {
                    hasCalibrated = _calibratedPositions.TryGetValue(name, out cached);
                }

                // A name that failed within the last 500 ms is reported off without any search.
                // This avoids a full-scene scan on every call for an absent icon. Names with a
                // remembered position skip this check.
                if (!hasCalibrated)
                {
                    lock (_lastNotFoundTime)
                    {
                        if (_lastNotFoundTime.TryGetValue(name, out DateTime lastTime))
                        {
                            if ((DateTime.UtcNow - lastTime).TotalMilliseconds < 500)
                            {
                                status.IsOn = false;
                                statusArray[index] = status;
                                return;
                            }
                        }
                    }
                }

                // With a remembered position, only that spot is compared. If it no longer matches,
                // the entry is removed and the whole scene is searched, just as for a new name.
                if (hasCalibrated)
                {
                    isImageMatched = MatchTemplateAtPosition(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                                                             cached.X, cached.Y,
                                                             out bestScore, out brightnessRatio, out colorfulness);
                    if (isImageMatched)
                    {
                        foundX = cached.X;
                        foundY = cached.Y;
                    }
                    else
                    {
                        lock (_calibratedPositions) _calibratedPositions.Remove(name);
                        isImageMatched = MatchTemplate(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                                                       out bestScore, out brightnessRatio, out colorfulness,
                                                       out foundX, out foundY);
                        if (isImageMatched)
                        {
                            lock (_calibratedPositions) _calibratedPositions[name] = new Point(foundX, foundY);
                            lock (_lastNotFoundTime) _lastNotFoundTime.Remove(name); // clear blacklist
                        }
                        else
                        {
                            lock (_lastNotFoundTime) _lastNotFoundTime[name] = DateTime.UtcNow; // blacklist for 0.5s
                        }
                    }
                }
                else
                {
                    isImageMatched = MatchTemplate(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                                                   out bestScore, out brightnessRatio, out colorfulness,
                                                   out foundX, out foundY);
                    if (isImageMatched)
                    {
                        lock (_calibratedPositions) _calibratedPositions[name] = new Point(foundX, foundY);
                        lock (_lastNotFoundTime) _lastNotFoundTime.Remove(name); // clear blacklist
                    }
                    else
                    {
                        lock (_lastNotFoundTime) _lastNotFoundTime[name] = DateTime.UtcNow; // blacklist for 0.5s
                    }
                }

                // An image match stays on unless the OCR step below turns it off; when the strip
                // is empty or cannot be cropped, the image result stands.
                status.IsOn = isImageMatched;

                if (isImageMatched && foundX >= 0 && foundY >= 0)
                {
                    // OCR search ROI just below the icon, upscaled 3x
                    int roiX = Math.Max(0, foundX - 4);
                    // The strip starts 2 px above the icon's bottom edge and extends 4 px past
                    // each side, clipped to the scene. Near the bottom edge roiHeight can reach
                    // zero or less, and OCR is then skipped.
                    int roiY = Math.Max(0, foundY + targetSize - 2);
                    int roiWidth = Math.Min(sceneW - roiX, targetSize + 8);
                    int roiHeight = Math.Min(sceneH - roiY, 18);

                    if (roiWidth > 0 && roiHeight > 0)
                    {
                        Bitmap cropped = null;
                        // The scene bitmap is shared by all tasks, so Clone runs under its lock; a
                        // failed clone leaves cropped null and keeps the image-only result.
                        lock (scene)
                        {
                            try
                            {
                                var cropRect = new Rectangle(roiX, roiY, roiWidth, roiHeight);
                                cropped = scene.Clone(cropRect, PixelFormat.Format32bppArgb);
                            }
                            catch { }
                        }

                        if (cropped != null)
                        {
                            using (cropped)
                            {
                                // Enlarging three times gives the OCR engine bigger glyphs; a 40 x
                                // 18 strip becomes 120 x 54.
                                using (var resizedCrop = ResizeImage(cropped, cropped.Width * 3, cropped.Height * 3))
                                {
                                    if (resizedCrop != null)
                                    {
                                        using (var preprocessed = PreprocessOcrImage(resizedCrop))
                                        {
                                            string outputText = await RunOcrOnBitmapAsync(preprocessed);
                                            // RemainingTime is empty when OCR returned nothing, or
                                            // nothing but characters the cleaner removes.
                                            status.RemainingTime = CleanTimeText(outputText);

                                            // 🔥 OCR 하드 네거티브 필터링
                                            bool isReallyOn = false;
                                            
                                            // 1. 점수 55 미만: 이미지만으로 확정
                                            if (bestScore < 55)
                                            {
                                                isReallyOn = true;
                                            }
                                            // 2. 점수 55~75: OCR 시간 텍스트가 있을 때만 인정
                                            else if (bestScore < 75)
                                            {
                                                // A score from 55 up to below 75 counts only with
                                                // time text: a score of 60 with an empty
                                                // RemainingTime turns the item off. Scores of 75 or
                                                // more cannot reach here because both matchers
                                                // reject them.
                                                if (!string.IsNullOrEmpty(status.RemainingTime))
                                                {
                                                    isReallyOn = true;
                                                }
                                            }

                                            if (!isReallyOn)
                                            {
                                                status.IsOn = false;
                                                // Removing the remembered position forces a full
                                                // search on the next scan instead of retesting the
                                                // rejected spot; the skip list is not set here.
                                                lock (_calibratedPositions) _calibratedPositions.Remove(name);
                                            }
                                            else
                                            {
                                                status.IsOn = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                statusArray[index] = status;
            }));

            results.AddRange(statusArray);
            return results;
        }

        /// <summary>
        /// A Regex instance can be used from several threads at once, so one static compiled copy
        /// serves every scan task.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _cleanRegex = new System.Text.RegularExpressions.Regex("[^0-9MS분초]", System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Spaces are removed and letters uppercased before filtering, so "12 m 3s" becomes
        /// "12M3S". Null, empty or whitespace text gives an empty string.
        /// </summary>
        private static string CleanTimeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            string cleaned = text.Replace(" ", "").ToUpper();

            // 숫자, M, S, 분, 초 외의 문자 제거
            cleaned = _cleanRegex.Replace(cleaned, "");
            return cleaned;
        }

        // OCR grayscale binarization (black text on white background, average > 120)
        private static Bitmap PreprocessOcrImage(Bitmap src)
        {
            // Each pixel's RGB mean decides its colour, and alpha is always set to 255. For
            // example, (200, 130, 50) averages 126 and turns white, while (100, 120, 130) averages
            // 116 and turns black. The caller owns and disposes the returned bitmap.
            int width = src.Width;
            int height = src.Height;
            Bitmap dest = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, width, height);
            BitmapData srcData = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            BitmapData destData = dest.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

            // Both bitmaps are unlocked in finally, even when a copy throws.
            try
            {
                int length = srcData.Stride * height;
                byte[] srcPixels = new byte[length];
                byte[] dstPixels = new byte[length];
                Marshal.Copy(srcData.Scan0, srcPixels, 0, length);

                // Stepping by 4 over the whole stride-sized buffer works because 32-bit rows carry
                // no padding, so every 4 bytes are one BGRA pixel.
                for (int j = 0; j < length; j += 4)
                {
                    byte b = srcPixels[j];
                    byte g = srcPixels[j + 1];
                    byte r = srcPixels[j + 2];
                    byte a = srcPixels[j + 3];

                    int avg = (r + g + b) / 3;
                    if (avg > 120)
                    {
                        dstPixels[j] = 255;     // White pixels = white background (255, 255, 255)
                        dstPixels[j + 1] = 255;
                        dstPixels[j + 2] = 255;
                        dstPixels[j + 3] = 255;
                    }
                    else
                    {
                        dstPixels[j] = 0;       // Black pixels = text characters (0, 0, 0)
                        dstPixels[j + 1] = 0;
                        dstPixels[j + 2] = 0;
                        dstPixels[j + 3] = 255;
                    }
                }

                Marshal.Copy(dstPixels, 0, destData.Scan0, length);
            }
            finally
            {
                src.UnlockBits(srcData);
                dest.UnlockBits(destData);
            }

            return dest;
        }

        /// <summary>
        /// Copies the bitmap into a BGRA8 SoftwareBitmap and runs the shared engine on it, one call
        /// at a time through _semaphore. Any exception, from LockBits through recognition, yields
        /// an empty string instead of failing the scan, and the semaphore is released in every
        /// case.
        /// </summary>
        private async Task<string> RunOcrOnBitmapAsync(Bitmap bmp)
        {
            await _semaphore.WaitAsync();
            try
            {
                var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                SoftwareBitmap softwareBitmap = null;

                try
                {
                    int length = data.Stride * bmp.Height;
                    byte[] pixels = new byte[length];
                    Marshal.Copy(data.Scan0, pixels, 0, length);

                    // Marking the data as premultiplied makes no difference for the opaque pixels
                    // PreprocessOcrImage produces.
                    softwareBitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, bmp.Width, bmp.Height, BitmapAlphaMode.Premultiplied);
                    softwareBitmap.CopyFromBuffer(pixels.AsBuffer());
                }
                finally
                {
                    bmp.UnlockBits(data);
                }

                if (softwareBitmap == null) return "";

                using (softwareBitmap)
                {
                    var ocrResult = await _ocrEngine.RecognizeAsync(softwareBitmap);
                    return ocrResult?.Text ?? "";
                }
            }
            catch
            {
                return "";
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Tests every top-left position from (0, 0) to (sceneW - tWidth, sceneH - tHeight). Each
        /// position is scored by the mean absolute per-channel RGB difference over ValidPixels,
        /// which ranges from 0 to 765. The lowest mean wins, and on a tie the first position in
        /// row-major order is kept. Brightness ratio and colorfulness are then computed for the
        /// winner only. The out values describe the winner even when the thresholds reject it.
        /// </summary>
        private bool MatchTemplate(int sceneW, int sceneH, byte[] sceneBytes, int sceneStride, ResizedTemplateCache tempCache,
                                   out double bestScore, out double brightnessRatio, out double colorfulness,
                                   out int foundX, out int foundY)
        {
            bestScore = double.MaxValue;
            brightnessRatio = 0.0;
            colorfulness = 0.0;
            foundX = -1;
            foundY = -1;

            // A scene smaller than the template has no position to test, so the method returns
            // false with the default out values.
            if (sceneW < tempCache.Width || sceneH < tempCache.Height)
                return false;

            int tWidth = tempCache.Width;
            int tHeight = tempCache.Height;

            int maxX = sceneW - tWidth;
            int maxY = sceneH - tHeight;

            double globalBestScore = double.MaxValue;
            int globalBestX = -1;
            int globalBestY = -1;

            var pixels = tempCache.ValidPixels;
            int pCount = pixels.Count;
            // An empty ValidPixels list cannot produce a score, so it counts as no match.
            if (pCount == 0) return false;

            for (int y = 0; y <= maxY; y++)
            {
                int rowOffset = y * sceneStride;
                for (int x = 0; x <= maxX; x++)
                {
                    int basePixelOffset = rowOffset + x * 4;
                    double currentDiff = 0.0;
                    int processed = 0;
                    bool earlyExit = false;

                    for (int i = 0; i < pCount; i++)
                    {
                        var tp = pixels[i];
                        int targetIdx = basePixelOffset + tp.Y * sceneStride + tp.X * 4;

                        byte sB = sceneBytes[targetIdx];
                        byte sG = sceneBytes[targetIdx + 1];
                        byte sR = sceneBytes[targetIdx + 2];

                        currentDiff += Math.Abs(tp.R - sR) + Math.Abs(tp.G - sG) + Math.Abs(tp.B - sB);
                        processed++;

                        // Every 8 pixels, the running sum is compared with the best mean times the
                        // count so far. A position is dropped once its running mean is no lower
                        // than the best, so it survives only if it is ahead at every check. For
                        // example, with a best of 20.0, a sum of 320 or more after 16 pixels stops
                        // it. The first position always finishes, because the best starts at
                        // double.MaxValue.
                        if ((i & 7) == 7)
                        {
                            if (currentDiff >= globalBestScore * processed)
                            {
                                earlyExit = true;
                                break;
                            }
                        }
                    }

                    if (!earlyExit && processed > 0)
                    {
                        double avgDiff = currentDiff / processed;
                        if (avgDiff < globalBestScore)
                        {
                            globalBestScore = avgDiff;
                            globalBestX = x;
                            globalBestY = y;
                        }
                    }
                }
            }

            if (globalBestX == -1 || globalBestY == -1)
                return false;

            bestScore = globalBestScore;
            foundX = globalBestX;
            foundY = globalBestY;

            // Compute metrics for only the winning template position!
            double globalColorfulness = 0.0;
            double globalSceneLuma = 0.0;
            double globalTempLuma = 0.0;
            int finalProcessed = 0;

            int winRowOffset = globalBestY * sceneStride;
            int winBaseOffset = winRowOffset + globalBestX * 4;

            for (int i = 0; i < pCount; i++)
            {
                var tp = pixels[i];
                int targetIdx = winBaseOffset + tp.Y * sceneStride + tp.X * 4;

                byte sB = sceneBytes[targetIdx];
                byte sG = sceneBytes[targetIdx + 1];
                byte sR = sceneBytes[targetIdx + 2];

                // Luma uses the BT.601 weights, so brightnessRatio compares the perceived
                // brightness of the scene with that of the template over the same pixels.
                double sLuma = 0.299 * sR + 0.587 * sG + 0.114 * sB;
                double tLuma = 0.299 * tp.R + 0.587 * tp.G + 0.114 * tp.B;

                globalSceneLuma += sLuma;
                globalTempLuma += tLuma;

                // Colorfulness per pixel is the largest channel minus the smallest, which is 0 for
                // any gray; for example, (200, 120, 80) adds 120. The mean must reach 30, which
                // rejects gray copies of the icon.
                int maxC = Math.Max(sR, Math.Max(sG, sB));
                int minC = Math.Min(sR, Math.Min(sG, sB));
                globalColorfulness += (maxC - minC);

                finalProcessed++;
            }

            // A template whose pixels are all black leaves the ratio at 0, which fails the 0.65
            // test.
            if (globalTempLuma > 0)
            {
                brightnessRatio = globalSceneLuma / globalTempLuma;
            }
            if (finalProcessed > 0)
            {
                globalColorfulness /= finalProcessed;
            }

            // The same three thresholds apply in MatchTemplateAtPosition, so a remembered spot is
            // judged as strictly as a fresh search; for example, a score of 40 with a ratio of 0.5
            // fails because the scene is too dark.
            colorfulness = globalColorfulness;

            // 🔥 Strict template image filtering (score, brightness, colorfulness)
            return (bestScore < 75.0) &&
                   (brightnessRatio >= 0.65) && 
                   (colorfulness >= 30.0);
        }

        /// <summary>
        /// Scores one given top-left position with the same mean difference, luma ratio and
        /// colorfulness as MatchTemplate, without early exit, and applies the same thresholds. A
        /// position whose template would run past the scene edge returns false with the score left
        /// at double.MaxValue.
        /// </summary>
        private bool MatchTemplateAtPosition(int sceneW, int sceneH, byte[] sceneBytes, int sceneStride, ResizedTemplateCache tempCache,
                                             int sx, int sy,
                                             out double score, out double brightnessRatio, out double colorfulness)
        {
            score = double.MaxValue;
            brightnessRatio = 0.0;
            colorfulness = 0.0;

            int tWidth = tempCache.Width;
            int tHeight = tempCache.Height;

            if (sx < 0 || sy < 0 || sx + tWidth > sceneW || sy + tHeight > sceneH)
                return false;

            double totalDiff = 0.0;
            int processed = 0;

            double sceneLuma = 0.0;
            double tempLuma = 0.0;
            double colorfulnessSum = 0.0;

            var pixels = tempCache.ValidPixels;
            int pCount = pixels.Count;
            int baseSceneOffset = sy * sceneStride + sx * 4;

            for (int i = 0; i < pCount; i++)
            {
                var tp = pixels[i];
                int targetIdx = baseSceneOffset + tp.Y * sceneStride + tp.X * 4;

                byte sB = sceneBytes[targetIdx];
                byte sG = sceneBytes[targetIdx + 1];
                byte sR = sceneBytes[targetIdx + 2];

                totalDiff += Math.Abs(tp.R - sR) + Math.Abs(tp.G - sG) + Math.Abs(tp.B - sB);

                double sLuma = 0.299 * sR + 0.587 * sG + 0.114 * sB;
                double tLuma = 0.299 * tp.R + 0.587 * tp.G + 0.114 * tp.B;

                sceneLuma += sLuma;
                tempLuma += tLuma;

                int maxC = Math.Max(sR, Math.Max(sG, sB));
                int minC = Math.Min(sR, Math.Min(sG, sB));
                colorfulnessSum += (maxC - minC);

                processed++;
            }

            // With no valid pixels, the score stays at double.MaxValue and the match fails.
            if (processed > 0)
            {
                score = totalDiff / processed;
                if (tempLuma > 0) brightnessRatio = sceneLuma / tempLuma;
                colorfulness = colorfulnessSum / processed;
            }

            // 🔥 Strict template image filtering (score, brightness, colorfulness)
            return (score < 75.0) &&
                   (brightnessRatio >= 0.65) &&
                   (colorfulness >= 30.0);
        }

        /// <summary>
        /// Draws the whole source, scaled with bilinear filtering, into a new 32-bit ARGB bitmap
        /// that the caller disposes. Non-positive sizes and GDI+ errors return null. Errors are
        /// appended to debug_resize_error.log in the application folder, and a failure to write
        /// that log is ignored.
        /// </summary>
        private Bitmap ResizeImage(Bitmap original, int width, int height)
        {
            if (width <= 0 || height <= 0) return null;
            try
            {
                Bitmap dest = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                // _globalResizeLock is static, so resizes from every scanner instance and scan
                // task run one at a time.
                lock (_globalResizeLock)
                {
                    using (Graphics g = Graphics.FromImage(dest))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.DrawImage(original, 0, 0, width, height);
                    }
                }
                return dest;
            }
            catch (Exception ex)
            {
                try
                {
                    string logPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_resize_error.log");
                    string logMsg = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ResizeImage Error: {ex.Message}\n{ex.StackTrace}\n";
                    System.IO.File.AppendAllText(logPath, logMsg);
                }
                catch { }
                return null;
            }
        }

        private static readonly object _globalResizeLock = new object();

        public void Dispose()
        {
            _semaphore.Dispose();
        }
    }
}
