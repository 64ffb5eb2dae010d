/*
 * Finds buff icons in a screenshot by sliding resized item icons over the scene's raw pixels and
 * reporting which configured items appear. The item list comes from a JSON file or an embedded
 * fallback resource. The constructor loads it into DopingConfig and indexes it by name in
 * DopingItemMap. DetectOptimalIconSize estimates the icon edge length from a scene, and
 * PerformTemplateMatching takes such a size for each scan. That method reuses resized templates
 * for the current size, remembers where each icon was last found, and briefly skips full searches
 * for icons that were just missed. Changing the size or calling ClearCalibration discards these
 * caches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace dravofen
{
    public class Scanner : IDisposable
    {
        // ── 캐시 (렉 방지) ──
        private readonly Dictionary<string, Point> _calibratedPositions = new Dictionary<string, Point>();
        /// <summary>
        /// Item name to resized icon pixels for the single size held in _cachedSize, next to the
        /// remembered top-left match positions above; a size change empties the whole dictionary
        /// rather than keeping several sizes.
        /// </summary>
        private readonly Dictionary<string, ResizedTemplateCache> _templateCache = new Dictionary<string, ResizedTemplateCache>();
        /// <summary>
        /// UTC time of the last failed full-scene search per item. While it is under 500 ms old and
        /// no position is remembered, PerformTemplateMatching reports the item as off without
        /// searching. A successful full search removes the entry.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastNotFoundTime = new Dictionary<string, DateTime>();
        /// <summary>
        /// Static, so resizing is serialized across every Scanner instance, not just this one.
        /// </summary>
        private static readonly object _globalResizeLock = new object();
        /// <summary>
        /// Size for which the remembered positions in _calibratedPositions are valid; 0 means none
        /// yet.
        /// </summary>
        private int _lastTargetSize = 0;
        /// <summary>
        /// Size the entries in _templateCache were built for; 0 after a clear, so the next lookup
        /// rebuilds.
        /// </summary>
        private int _cachedSize = 0;

        /// <summary>
        /// Drops remembered positions, resized templates and failure timestamps, and resets both
        /// size markers, so the next scan starts from full searches.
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
        /// Returns the item's icon resized to targetSize as raw 32bpp ARGB bytes, building and
        /// storing it on a miss. Returns null when the icon is unavailable or resizing fails, and
        /// nothing is stored in that case.
        /// </summary>
        private ResizedTemplateCache GetOrCreateTemplateCache(string itemName, int targetSize)
        {
            lock (_templateCache)
            {
                // Only one size is cached at a time: asking for 20 after 16 clears every 16-pixel
                // entry first.
                if (_cachedSize != targetSize)
                {
                    _templateCache.Clear();
                    _cachedSize = targetSize;
                }

                if (_templateCache.TryGetValue(itemName, out var cache))
                    return cache;
            }

            // The cache lock is released while the icon is loaded and resized, so two callers can
            // build the same entry; the later store replaces the earlier one.
            var rawIcon = IconManager.GetRawIcon(itemName) as Bitmap;
            if (rawIcon == null) return null;

            Bitmap resized = null;
            // Locks the shared icon bitmap so no other resize reads it at the same time.
            lock (rawIcon)
            {
                resized = ResizeImage(rawIcon, targetSize, targetSize);
            }
            if (resized == null) return null;

            using (resized)
            {
                var rect = new Rectangle(0, 0, targetSize, targetSize);
                // Forcing Format32bppArgb gives 4 bytes per pixel in B, G, R, A order, the layout
                // the matchers index into.
                BitmapData bmpData = resized.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                // Stride is the row length in bytes, so stride times rows covers the whole locked
                // image.
                int byteCount = bmpData.Stride * targetSize;
                byte[] bytes = new byte[byteCount];
                Marshal.Copy(bmpData.Scan0, bytes, 0, byteCount);
                resized.UnlockBits(bmpData);

                // The bytes are a copy, so the cache stays valid after the using block disposes
                // the bitmap.
                var cache = new ResizedTemplateCache(itemName, targetSize, bytes, bmpData.Stride, targetSize, targetSize);
                lock (_templateCache)
                {
                    _templateCache[itemName] = cache;
                }
                return cache;
            }
        }

        /// <summary>
        /// Categories of items loaded from JSON; PerformTemplateMatching and DetectOptimalIconSize
        /// only consider items listed here.
        /// </summary>
        public List<DopingCategory> DopingConfig { get; private set; } = new List<DopingCategory>();

        /// <summary>아이템 name → DopingItem 매핑 (rerank 시 LargerIsBetter 조회용)</summary>
        public Dictionary<string, DopingItem> DopingItemMap { get; private set; } = new Dictionary<string, DopingItem>(StringComparer.OrdinalIgnoreCase);

        /// <summary>도핑 분류 설정 파일(JSON) 로드</summary>
        private void LoadDopingConfig()
        {
            // Prefers the file from GetDopingItemsJsonPath. If that file is missing or
            // deserializes to null, it falls back to the first embedded resource whose name ends
            // in doping_items.json. If neither yields a list, the previous DopingConfig and map
            // stay as they were. Malformed JSON in the file throws into the catch, so the embedded
            // fallback is not tried and only a message box reports the failure.
            try
            {
                string jsonPath = GetDopingItemsJsonPath();
                if (File.Exists(jsonPath))
                {
                    string json = File.ReadAllText(jsonPath, Encoding.UTF8);
                    var loaded = JsonConvert.DeserializeObject<List<DopingCategory>>(json);
                    if (loaded != null)
                    {
                        DopingConfig = loaded;
                        // The map is rebuilt only together with a successful load, keeping both in
                        // step.
                        BuildDopingItemMap();
                        return;
                    }
                }
                // 폴백: 임베드된 리소스에서 로드
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                string resourceName = asm.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("doping_items.json"));
                if (resourceName != null)
                {
                    using (Stream stream = asm.GetManifestResourceStream(resourceName))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        var loaded = JsonConvert.DeserializeObject<List<DopingCategory>>(reader.ReadToEnd());
                        if (loaded != null)
                        {
                            DopingConfig = loaded;
                            BuildDopingItemMap();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(null, "도핑 목록 로드 실패: " + ex.Message, "오류");
            }
        }

        /// <summary>
        /// Indexes every item by name, case-insensitively. A name repeated across categories keeps
        /// the last item seen, and items with an empty or null name are left out.
        /// </summary>
        private void BuildDopingItemMap()
        {
            DopingItemMap.Clear();
            if (DopingConfig != null)
            {
                foreach (var cat in DopingConfig)
                {
                    foreach (var item in cat.Items)
                    {
                        if (!string.IsNullOrEmpty(item.Name))
                            DopingItemMap[item.Name] = item;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the location of doping_items.json: the project directory when one is found above
        /// the base directory, otherwise a per-user folder.
        /// </summary>
        private string GetDopingItemsJsonPath()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // 개발 환경: .csproj / .sln 이 있는 디렉터리 (상위 최대 6단계 탐색)
            string parent = baseDir;
            bool projectDirFound = false;
            // Checks the base directory and then each parent, up to six checks, stopping early at
            // the filesystem root where GetDirectoryName returns null or empty.
            for (int i = 0; i < 6; i++)
            {
                if (File.Exists(Path.Combine(parent, "전빠.csproj")) || File.Exists(Path.Combine(parent, "전빠.sln")))
                {
                    projectDirFound = true;
                    break;
                }

                string next = Path.GetDirectoryName(parent);
                if (string.IsNullOrEmpty(next)) break;
                parent = next;
            }

            if (projectDirFound)
                return Path.Combine(parent, "doping_items.json");

            // 배포 환경: AppData 폴더에 저장하여 쓰기 권한 보장 (Program Files 쓰기 거부 방지)
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "전빠");
            // With no project or solution file found, a folder under the user's local application
            // data is used and created here if absent, because the install directory may not be
            // writable.
            if (!Directory.Exists(appDataDir))
            {
                Directory.CreateDirectory(appDataDir);
            }
            return Path.Combine(appDataDir, "doping_items.json");
        }

        /// <summary>
        /// Re-reads the file or embedded resource; a failed reload keeps the previous lists.
        /// </summary>
        public void ReloadDopingConfig() => LoadDopingConfig();

        /// <summary>
        /// Configuration is loaded up front, so load errors surface as a dialog during
        /// construction.
        /// </summary>
        public Scanner() { LoadDopingConfig(); }

        /// <summary>
        /// Returns one DopingStatus per configured item whose name is in targetItemNames, in
        /// configuration order. Names not present in DopingConfig produce no entry, and an item
        /// whose icon cannot be loaded is reported off. Each item is first checked at its
        /// remembered position, and a miss falls back to a full-scene search. The outcome is
        /// recorded in the position and failure caches.
        /// </summary>
        public List<DopingStatus> PerformTemplateMatching(Bitmap scene, List<string> targetItemNames, int targetSize)
        {
            var results = new List<DopingStatus>();
            if (targetItemNames == null || targetItemNames.Count == 0) return results;

            // Positions found at another icon size do not apply at this one, so they are
            // forgotten; the template cache is cleared separately by GetOrCreateTemplateCache.
            if (_lastTargetSize != targetSize)
            {
                lock (_calibratedPositions)
                {
                    _calibratedPositions.Clear();
                }
                _lastTargetSize = targetSize;
            }

            int sceneW = scene.Width;
            int sceneH = scene.Height;

            var rect = new Rectangle(0, 0, sceneW, sceneH);
            // The scene is copied once into a managed array and unlocked immediately, so every
            // item is matched against the same snapshot without holding the bitmap lock.
            BitmapData sceneData = scene.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            int sceneStride = sceneData.Stride;
            int byteCount = sceneStride * sceneH;
            byte[] sceneBytes = new byte[byteCount];
            Marshal.Copy(sceneData.Scan0, sceneBytes, 0, byteCount);
            scene.UnlockBits(sceneData);

            // Items come from the configuration, not from targetItemNames, which fixes the result
            // order and means an item listed in two categories is matched and reported twice.
            var itemsToMatch = DopingConfig
                .SelectMany(c => c.Items)
                .Where(i => targetItemNames.Contains(i.Name))
                .ToList();

            var resultsArr = new DopingStatus[itemsToMatch.Count];
            for (int idx = 0; idx < itemsToMatch.Count; idx++)
            {
                var item = itemsToMatch[idx];
                // Every item starts as off with an empty RemainingTime; nothing in this method
                // fills in a time.
                var status = new DopingStatus { Name = item.Name, DisplayName = item.DisplayName, IsOn = false, RemainingTime = "" };

                var tempCache = GetOrCreateTemplateCache(item.Name, targetSize);
                if (tempCache != null)
                {
                    double bestScore = double.MaxValue;
                    double ratio = 0;
                    double colorfulness = 0;
                    bool isMatch = false;

                    bool hasCached;
                    Point cachedPt;
                    lock (_calibratedPositions)
                    {
                        hasCached = _calibratedPositions.TryGetValue(item.Name, out cachedPt);
                    }

                    // 미발견 쿨링 최적화 (500ms)
                    if (!hasCached)
                    {
                        // Without a remembered position, an item whose last full search failed
                        // less than 500 ms ago is reported off without searching again, so a
                        // missing icon does not trigger a full scan on every call.
                        lock (_lastNotFoundTime)
                        {
                            if (_lastNotFoundTime.TryGetValue(item.Name, out DateTime lastFail))
                            {
                                if ((DateTime.UtcNow - lastFail).TotalMilliseconds < 500)
                                {
                                    status.IsOn = false;
                                    resultsArr[idx] = status;
                                    continue;
                                }
                            }
                        }
                    }

                    if (hasCached)
                    {
                        // Checks only the remembered spot, which costs one pass over the
                        // template's pixels instead of one per scene position. A hit here leaves
                        // the failure timestamps untouched.
                        isMatch = MatchTemplateAtPosition(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                            cachedPt.X, cachedPt.Y, out bestScore, out ratio, out colorfulness);

                        if (!isMatch)
                        {
                            // A failed check forgets the position and falls back to a full search,
                            // whose result either re-anchors the item or starts its 500 ms
                            // cooldown.
                            lock (_calibratedPositions)
                            {
                                _calibratedPositions.Remove(item.Name);
                            }
                            
                            isMatch = MatchTemplate(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                                out bestScore, out ratio, out colorfulness, out int foundX, out int foundY);
                            if (isMatch)
                            {
                                lock (_calibratedPositions)
                                {
                                    _calibratedPositions[item.Name] = new Point(foundX, foundY);
                                }
                                lock (_lastNotFoundTime)
                                {
                                    _lastNotFoundTime.Remove(item.Name);
                                }
                            }
                            else
                            {
                                lock (_lastNotFoundTime)
                                {
                                    _lastNotFoundTime[item.Name] = DateTime.UtcNow;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Full search for an item with no remembered position. A hit stores the
                        // found top-left for the next call and clears any failure time.
                        isMatch = MatchTemplate(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                            out bestScore, out ratio, out colorfulness, out int fx, out int fy);

                        if (isMatch)
                        {
                            lock (_calibratedPositions)
                            {
                                _calibratedPositions[item.Name] = new Point(fx, fy);
                            }
                            lock (_lastNotFoundTime)
                            {
                                _lastNotFoundTime.Remove(item.Name);
                            }
                        }
                        else
                        {
                            lock (_lastNotFoundTime)
                            {
                                _lastNotFoundTime[item.Name] = DateTime.UtcNow;
                            }
                        }
                    }

                    status.IsOn = isMatch;
                }

                resultsArr[idx] = status;
            }

            // resultsArr keeps item order, and an entry is set on every path, including the
            // cooldown skip.
            results.AddRange(resultsArr);
            return results;
        }

        /// <summary>
        /// Slides the template over every top-left position where it fits and keeps the position
        /// with the lowest mean absolute difference across the template's valid pixels, summed over
        /// R, G and B. Brightness ratio and colorfulness are computed only at that position, and
        /// the match is accepted only if all three thresholds pass. foundX and foundY hold the best
        /// position even when the thresholds reject it.
        /// </summary>
        private bool MatchTemplate(int sceneW, int sceneH, byte[] sceneBytes, int sceneStride, ResizedTemplateCache tempCache,
            out double bestScore, out double brightnessRatio, out double colorfulness, out int foundX, out int foundY)
        {
            bestScore = double.MaxValue;
            brightnessRatio = 0.0;
            colorfulness = 0.0;
            foundX = -1;
            foundY = -1;

            // A scene smaller than the template has no position to test.
            if (sceneW < tempCache.Width || sceneH < tempCache.Height) return false;

            int tempW = tempCache.Width;
            int tempH = tempCache.Height;
            // These are the last top-left coordinates where the template still fits, and both
            // loops include them: a 100-wide scene and a 16-wide template test sx 0 to 84.
            int maxSX = sceneW - tempW;
            int maxSY = sceneH - tempH;

            double minScore = double.MaxValue;
            int bestSX = -1, bestSY = -1;

            var validPixels = tempCache.ValidPixels;
            int pixelCount = validPixels.Count;
            // With no valid pixels there is nothing to compare, so the item is reported not found.
            if (pixelCount == 0) return false;

            for (int sy = 0; sy <= maxSY; sy++)
            {
                int sceneRowBase = sy * sceneStride;
                for (int sx = 0; sx <= maxSX; sx++)
                {
                    int currentPixelBase = sceneRowBase + (sx * 4);
                    double sum = 0;
                    double count = 0;
                    bool earlyTerminated = false;

                    for (int i = 0; i < pixelCount; i++)
                    {
                        var p = validPixels[i];
                        // Byte offset of the template pixel inside the scene: the row offset comes
                        // from the stride, and the column offset uses 4 bytes per pixel.
                        int p_idx = currentPixelBase + (p.Y * sceneStride) + (p.X * 4);

                        // Format32bppArgb stores bytes in B, G, R order, so blue comes first;
                        // alpha is ignored.
                        byte sB = sceneBytes[p_idx];
                        byte sG = sceneBytes[p_idx + 1];
                        byte sR = sceneBytes[p_idx + 2];

                        // The per-pixel difference ranges from 0 to 765, the three channel
                        // distances added together.
                        sum += Math.Abs(p.R - sR) + Math.Abs(p.G - sG) + Math.Abs(p.B - sB);
                        count++;

                        // 8개 픽셀 단위 Early Termination
                        if ((i & 7) == 7 && sum >= minScore * count)
                        {
                            // Every 8 pixels (i = 7, 15, ...) the position is abandoned once its
                            // running mean reaches the best mean so far: with a best of 20 and a
                            // sum of 170 after 8 pixels, 170 >= 160 stops it. On the first
                            // position minScore is double.MaxValue, whose product with count
                            // overflows to infinity, so that position is always scored in full.
                            earlyTerminated = true;
                            break;
                        }
                    }

                    // Only positions scanned to the end are compared, so minScore is always a full
                    // mean, never a partial one.
                    if (!earlyTerminated && count > 0)
                    {
                        double avgDiff = sum / count;
                        // The strict comparison keeps the first position in top-to-bottom,
                        // left-to-right order when two means tie.
                        if (avgDiff < minScore)
                        {
                            minScore = avgDiff;
                            bestSX = sx;
                            bestSY = sy;
                        }
                    }
                }
            }

            if (bestSX < 0 || bestSY < 0)
            {
                return false;
            }

            bestScore = minScore;
            foundX = bestSX;
            foundY = bestSY;

            // 밝기 비율 및 채도 평가 (최적 위치 1회 연산)
            double colorSum = 0;
            double sumLumScene = 0;
            double sumLumTemp = 0;
            int colorCount = 0;

            // Brightness and colorfulness are measured once, at the winning position only.
            int currentBase = bestSY * sceneStride + (bestSX * 4);
            for (int i = 0; i < pixelCount; i++)
            {
                var p = validPixels[i];
                int p_idx = currentBase + (p.Y * sceneStride) + (p.X * 4);

                byte sB = sceneBytes[p_idx];
                byte sG = sceneBytes[p_idx + 1];
                byte sR = sceneBytes[p_idx + 2];

                // Luma uses the 0.299, 0.587 and 0.114 weights. The ratio compares total scene
                // luma against total template luma over the same pixels.
                double lumScene = (0.299 * sR + 0.587 * sG + 0.114 * sB);
                double lumTemp = (0.299 * p.R + 0.587 * p.G + 0.114 * p.B);
                sumLumScene += lumScene;
                sumLumTemp += lumTemp;

                int maxC = Math.Max(sR, Math.Max(sG, sB));
                int minC = Math.Min(sR, Math.Min(sG, sB));
                // Colorfulness is the spread between a scene pixel's largest and smallest channel,
                // averaged afterwards: R 200, G 100, B 50 contributes 150.
                colorSum += (maxC - minC);
                colorCount++;
            }

            // A fully black template leaves the ratio at 0, which fails the 0.65 check below.
            if (sumLumTemp > 0)
            {
                brightnessRatio = sumLumScene / sumLumTemp;
            }
            if (colorCount > 0)
            {
                colorSum /= colorCount;
            }
            // Acceptance needs a mean difference under 75, scene brightness at least 65% of the
            // template's, and a mean colorfulness of at least 30. A grey or strongly dimmed copy
            // of the icon is therefore rejected even when its shape matches.
            colorfulness = colorSum;

            // 추가 필터 (점수 75.0 상한)
            return bestScore < 75.0 && brightnessRatio >= 0.65 && colorSum >= 30;
        }

        /// <summary>
        /// Scores the template at one given top-left position with the same three measures and
        /// thresholds as MatchTemplate, without early termination. When the position does not fit,
        /// the out values stay at double.MaxValue and 0.
        /// </summary>
        private bool MatchTemplateAtPosition(
            int sceneW, int sceneH,
            byte[] sceneBytes, int sceneStride,
            ResizedTemplateCache tempCache,
            int sx, int sy,
            out double score, out double brightnessRatio, out double colorfulness)
        {
            score = double.MaxValue;
            brightnessRatio = 0;
            colorfulness = 0;

            int tempW = tempCache.Width;
            int tempH = tempCache.Height;
            // Rejects positions that would put part of the template outside the scene, such as a
            // remembered point from a larger screenshot.
            if (sx < 0 || sy < 0 || sx + tempW > sceneW || sy + tempH > sceneH)
            {
                return false;
            }

            double sum = 0;
            int count = 0;
            double sumLumScene = 0, sumLumTemp = 0;

            var validPixels = tempCache.ValidPixels;
            int pixelCount = validPixels.Count;
            int currentBase = sy * sceneStride + (sx * 4);

            for (int i = 0; i < pixelCount; i++)
            {
                var p = validPixels[i];
                int p_idx = currentBase + (p.Y * sceneStride) + (p.X * 4);

                byte sB = sceneBytes[p_idx];
                byte sG = sceneBytes[p_idx + 1];
                byte sR = sceneBytes[p_idx + 2];

                sum += Math.Abs(p.R - sR) + Math.Abs(p.G - sG) + Math.Abs(p.B - sB);
                double lumScene = (0.299 * sR + 0.587 * sG + 0.114 * sB);
                double lumTemp = (0.299 * p.R + 0.587 * p.G + 0.114 * p.B);
                sumLumScene += lumScene;
                sumLumTemp += lumTemp;

                int maxC = Math.Max(sR, Math.Max(sG, sB));
                int minC = Math.Min(sR, Math.Min(sG, sB));
                colorfulness += (maxC - minC);
                count++;
            }

            // With zero valid pixels the score stays double.MaxValue and the check below fails.
            if (count > 0)
            {
                score = sum / count;
                if (sumLumTemp > 0)
                {
                    brightnessRatio = sumLumScene / sumLumTemp;
                }
                colorfulness /= count;
            }

            // 캐시된 위치는 Early Termination을 하지 않으므로 원본 75.0 임계값으로 판단
            return score < 75.0 && brightnessRatio >= 0.65 && colorfulness >= 30;
        }

        // ── 리사이징 헬퍼 ──
        private Bitmap ResizeImage(Bitmap original, int width, int height)
        {
            // Returns null for non-positive sizes, and also on any drawing error after logging it,
            // so callers treat null as having no template.
            if (width <= 0 || height <= 0) return null;
            try
            {
                Bitmap resized = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                lock (_globalResizeLock)
                {
                    using (Graphics g = Graphics.FromImage(resized))
                    {
                        // High-quality bicubic scaling; the resulting pixel values are what every
                        // score is measured against the fixed thresholds.
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(original, 0, 0, width, height);
                    }
                }
                return resized;
            }
            catch (Exception ex)
            {
                // Logging is best effort: a failure to append is swallowed so that null is still
                // returned.
                try
                {
                    File.AppendAllText(
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug_resize_error.log"),
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] ResizeImage Error: {ex.Message}\n{ex.StackTrace}\n");
                }
                catch { }
                return null;
            }
        }

        /// <summary>
        /// Estimates the icon edge length in the scene by matching each configured target item's
        /// icon at every size in sizesToTest. Items run in parallel. For each item, the size with
        /// the lowest score whose brightness ratio is at least 0.70 wins, and the first item to
        /// settle on a size publishes it and stops the loop. Returns 0 when no target is given or
        /// no item matches at any size. Which item finishes first depends on thread timing, so with
        /// several visible items the returned size can vary between calls.
        /// </summary>
        public int DetectOptimalIconSize(Bitmap scene, List<string> targetItemNames)
        {
            if (targetItemNames == null || targetItemNames.Count == 0) return 0;

            int sceneW = scene.Width;
            int sceneH = scene.Height;
            var rect = new Rectangle(0, 0, sceneW, sceneH);
            BitmapData sceneData = scene.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int sceneStride = sceneData.Stride;
            int byteCount = sceneStride * sceneH;
            byte[] sceneBytes = new byte[byteCount];
            Marshal.Copy(sceneData.Scan0, sceneBytes, 0, byteCount);
            scene.UnlockBits(sceneData);

            var items = DopingConfig
                .SelectMany(c => c.Items)
                .Where(i => targetItemNames.Contains(i.Name))
                .ToList();

            // Every size in the list is scored for an item unless another item has already
            // finished; the order only decides which sizes are skipped once that happens.
            int[] sizesToTest = { 14, 20, 15, 16, 17, 18, 12, 13, 19, 21, 22, 23, 24, 25, 26, 28, 30, 10, 11 };
            int detectedSize = 0;
            object sizeLock = new object();

            Parallel.ForEach(items, (item, state) =>
            {
                // Items check the shared result and quit once another item has published.
                // detectedSize is read without the lock, so a thread may score one more size
                // before it sees the value.
                if (detectedSize > 0) { state.Stop(); return; }

                var rawIcon = IconManager.GetRawIcon(item.Name) as Bitmap;
                if (rawIcon == null) return;

                int bestS = 0;
                double matchedScore = double.MaxValue;

                foreach (int size in sizesToTest)
                {
                    if (detectedSize > 0) break;

                    Bitmap temp;
                    lock (rawIcon)
                    {
                        temp = ResizeImage(rawIcon, size, size);
                    }
                    if (temp == null) continue;

                    using (temp)
                    {
                        var tRect = new Rectangle(0, 0, size, size);
                        BitmapData tData = temp.LockBits(tRect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                        int tByteCount = tData.Stride * size;
                        byte[] tBytes = new byte[tByteCount];
                        Marshal.Copy(tData.Scan0, tBytes, 0, tByteCount);
                        temp.UnlockBits(tData);

                        // Built for this trial only and never stored, so detection leaves
                        // _templateCache untouched.
                        var tempCache = new ResizedTemplateCache(item.Name, size, tBytes, tData.Stride, size, size);

                        if (MatchTemplate(sceneW, sceneH, sceneBytes, sceneStride, tempCache,
                            out double score, out double ratio, out _, out _, out _))
                        {
                            // MatchTemplate has already applied these checks; the tighter 0.70
                            // ratio below narrows the choice. For example, a hit at 16 with score
                            // 40 and ratio 0.8 is replaced by a later hit at 18 with score 30 and
                            // ratio 0.9.
                            if (score < 75.0 && ratio >= 0.65)
                            {
                                lock (sizeLock)
                                {
                                    if (score < matchedScore && ratio >= 0.70)
                                    {
                                        matchedScore = score;
                                        bestS = size;
                                    }
                                }
                            }
                        }
                    }
                }

                if (bestS > 0)
                {
                    // Published under sizeLock; another item finishing at the same moment can
                    // still overwrite this value.
                    lock (sizeLock) { detectedSize = bestS; }
                    state.Stop();
                }
            });

            return detectedSize;
        }

        /// <summary>
        /// Nothing to release: every bitmap created here is disposed in the method that made it,
        /// and the dictionaries are left to garbage collection.
        /// </summary>
        public void Dispose() { }
    }
}
