/*
 * Turns a condition name into a bitmap by trying several sources in turn and caching what it
 * finds. The static constructor finds an icons folder and fills a name-to-id map from a JSON list,
 * preferring a local file to an embedded resource. GetIcon and GetRawIcon try id-named images, the
 * legacy name-to-file table and a file named after the condition, in different orders. Each source
 * is looked for on disk before among embedded resources, and the two methods keep separate caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using Newtonsoft.Json;

namespace dravofen
{
    public static class IconManager
    {
        /// <summary>
        /// Condition name to id, filled only by the static constructor; case-insensitive, so letter
        /// case never matters in lookups.
        /// </summary>
        private static readonly ConcurrentDictionary<string, int> NameToIdMap = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GetIcon results keyed by the requested name. Only non-null images are stored and nothing
        /// is removed, so a name without an icon is searched again on every call.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Image> Cache = new ConcurrentDictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GetRawIcon results, kept apart because that method prefers other files, so one name can
        /// map to different images in the two caches.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Image> RawCache = new ConcurrentDictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly string LocalIconsDir = "";

        /// <summary>
        /// Condition names, often in both spaced and unspaced spellings, mapped to image paths
        /// relative to the icons folder; a backslash marks a subfolder.
        /// </summary>
        private static readonly Dictionary<string, string> LegacyIconMapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "마법 공격력 강화", "magic_atk.png" },
            { "마법 공격력", "magic_atk.png" },
            { "공격력 증가", "phys_atk.png" },
            { "물리 공격력 강화", "phys_atk.png" },
            { "연금술 대미지 증가", "alchemy_dmg.png" },
            { "음악 버프 스킬 효과 증가", "music_buff.png" },
            
            { "방어/보호 감소", @"디버프\1164.png" },
            { "방어/보호감소", @"디버프\1164.png" },
            
            { "마법방어/마법보호 감소", @"디버프\1165.png" },
            { "마법방어/마법보호감소", @"디버프\1165.png" },

            { "받는 대미지 증가", @"디버프\1166.png" },
            { "받는대미지증가", @"디버프\1166.png" },

            { "본드래곤 악마의 질주", @"디버프\211.png" },
            { "본드래곤악마의질주", @"디버프\211.png" },

            { "데스 마커", @"디버프\426.png" },
            { "데스마커", @"디버프\426.png" },
            { "데마", @"디버프\426.png" },

            { "빙설효과", @"디버프\465.png" },
            
            { "원소 연마", @"디버프\483.png" },

            { "번개 파동", @"디버프\504.png" },
            { "번개파동", @"디버프\504.png" },

            { "출혈", @"디버프\551.png" },
            
            { "서클 오브 매직", @"디버프\578.png" },
            { "서클오브매직", @"디버프\578.png" },

            { "카트 라이더 물풍선", @"디버프\598.png" },
            
            { "폭스롯의 표식", @"디버프\716.png" },
            { "폭스롯의표식", @"디버프\716.png" },

            { "붕괴의 파동", @"디버프\803.png" },
            { "붕괴의파동", @"디버프\803.png" },

            { "야옹의 폭풍 질주", @"디버프\912.png" },
            { "야옹의폭풍질주", @"디버프\912.png" },

            { "공격력 감소", @"디버프\1011.png" },
            { "공격력감소", @"디버프\1011.png" },

            { "이동 속도 감소", @"디버프\1013.png" },
            { "이동속도감소", @"디버프\1013.png" },

            { "매달린 남자", @"디버프\1026.png" },
            { "매달린남자", @"디버프\1026.png" },

            { "보호 최대 감소", @"디버프\1093.png" },
            { "보호최대감소", @"디버프\1093.png" },

            { "마법보호 최대 감소", @"디버프\1094.png" },
            { "마법보호최대감소", @"디버프\1094.png" },

            { "슈터스 아이", @"디버프\1122.png" },
            { "슈터스아이", @"디버프\1122.png" },

            { "클로버 표식", @"디버프\1138.png" },
            { "생명의 역류", @"디버프\1178.png" },
            { "생명의역류", @"디버프\1178.png" },
            { "불협화음", @"디버프\1176.png" },
            { "카탈리스트 시너지", @"디버프\1144.png" },
            { "카탈리스트시너지", @"디버프\1144.png" },
            { "서먼 나이트메어", @"디버프\1147.png" },
            { "서먼나이트메어", @"디버프\1147.png" },
            
            { "물리 방어와 보호 감소의 마기그래프", @"디버프\10001.png" },
            { "물리방어와보호감소의마기그래프", @"디버프\10001.png" }
        };

        /// <summary>
        /// Name-to-id pairs consulted only after the JSON map, so a name the JSON list also holds
        /// gets the JSON id.
        /// </summary>
        private static readonly Dictionary<string, int> FallbackMappings = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "마법 공격력", 177 }, { "마법공격력강화", 177 },
            { "물리 공격력 강화", 63 }, { "물리공격력강화", 63 },
            { "마법속도증가", 62 }, { "마법시전속도", 62 },
            { "연금술 대미지 증가", 1150 }, { "연금술대미지증가", 1150 }, { "연금술 대미지", 1150 },
            { "음악 버프", 435 }, { "음악버프", 435 }, { "음악버프스킬효과증가", 435 },
            { "공격 딜레이 감소", 438 }, { "공격딜레이감소", 438 }
        };

        static IconManager()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            string iconsDir = Path.Combine(dir, "icons");
            // Walks up from the application base directory for at most six iterations looking for
            // an icons subfolder, stopping early at the root, where GetDirectoryName returns null
            // or empty.
            for (int i = 0; i < 6; i++)
            {
                if (Directory.Exists(Path.Combine(dir, "icons"))) { iconsDir = Path.Combine(dir, "icons"); break; }
                var par = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(par)) break;
                dir = par;
            }
            // If no folder was found, this is still the unchecked path under the base directory;
            // later File.Exists checks then fail and the embedded copies are used.
            LocalIconsDir = iconsDir;

            string localJsonPath = Path.Combine(LocalIconsDir, "character_conditions.json");
            bool loaded = false;
            if (File.Exists(localJsonPath))
            {
                try
                {
                    string json = File.ReadAllText(localJsonPath, System.Text.Encoding.UTF8);
                    List<ConditionItem> list = JsonConvert.DeserializeObject<List<ConditionItem>>(json);
                    if (list != null)
                    {
                        foreach (var item in list)
                        {
                            if (!string.IsNullOrWhiteSpace(item.Name))
                            {
                                // The indexer overwrites, so a name listed twice in the local file
                                // keeps its later id.
                                NameToIdMap[item.Name] = item.Id;
                            }
                        }
                        // Set only once a list was parsed; a missing file, a thrown exception or a
                        // JSON null leaves it false and sends loading to the embedded copy.
                        loaded = true;
                    }
                }
                catch (Exception) { }
            }

            if (!loaded)
            {
                try
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    string resourceName = "전빠.icons.character_conditions.json";

                    // GetManifestResourceStream gives null when no resource has this name, which
                    // is checked below; any parse exception is swallowed and the map stays as it
                    // was.
                    using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                    {
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string json = reader.ReadToEnd();
                                List<ConditionItem> list = JsonConvert.DeserializeObject<List<ConditionItem>>(json);
                                if (list != null)
                                {
                                    foreach (var item in list)
                                    {
                                        if (!string.IsNullOrWhiteSpace(item.Name))
                                        {
                                            // TryAdd keeps the first id when the embedded list
                                            // repeats a name.
                                            NameToIdMap.TryAdd(item.Name, item.Id);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        // 파일 잠금 없는 안전한 이미지 로딩 유틸리티
        private static Image LoadLocalImage(string fileName)
        {
            // Returns null when the file is absent or cannot be decoded, so callers can chain to
            // the next source.
            string path = Path.Combine(LocalIconsDir, fileName);
            if (File.Exists(path))
            {
                try
                {
                    byte[] buffer = File.ReadAllBytes(path);
                    using (var ms = new MemoryStream(buffer))
                    {
                        using (var img = Image.FromStream(ms))
                        {
                            // Image.FromStream needs its stream for the image's lifetime, so the
                            // pixels are drawn into a new 32bpp ARGB bitmap that outlives the
                            // stream and the decoded image.
                            var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            using (var g = Graphics.FromImage(bmp)) { g.DrawImage(img, 0, 0, img.Width, img.Height); }
                            return bmp;
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>
        /// Order: exact JSON name, exact fallback name, then both maps again with spaces removed on
        /// both sides. Example: with no matching JSON name, '마법공격력' misses both exact lookups, and
        /// the fallback scan finds '마법 공격력' without its space and returns 177.
        /// </summary>
        private static int? GetConditionId(string name)
        {
            if (NameToIdMap.TryGetValue(name, out int id)) return id;
            if (FallbackMappings.TryGetValue(name, out int fallbackId)) return fallbackId;

            string cleanSearch = name.Replace(" ", "");
            // Linear scans; if several keys reduce to the same spaceless text, which one wins
            // depends on enumeration order.
            foreach (var kvp in NameToIdMap)
            {
                if (kvp.Key.Replace(" ", "").Equals(cleanSearch, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            }

            foreach (var kvp in FallbackMappings)
            {
                if (kvp.Key.Replace(" ", "").Equals(cleanSearch, StringComparison.OrdinalIgnoreCase))
                    return kvp.Value;
            }
            return null;
        }

        /// <summary>
        /// Order: cache, '{id}.png' on disk, the same id as an embedded resource, the legacy file
        /// on disk then embedded, and last '&lt;name&gt;.png' on disk. The first hit is cached
        /// under the requested name, and that same instance goes to every later caller.
        /// </summary>
        public static Image GetIcon(string name)
        {
            // name must not be null, because ConcurrentDictionary lookups throw on a null key.
            if (Cache.TryGetValue(name, out var cachedImg))
                return cachedImg;

            int? id = GetConditionId(name);
            if (id.HasValue)
            {
                Image localImg = LoadLocalImage($"{id.Value}.png");
                if (localImg != null)
                {
                    Cache[name] = localImg;
                    return localImg;
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = $"전빠.icons.{id.Value}.png";
                Image embeddedImg = LoadEmbeddedImage(assembly, resourceName);
                if (embeddedImg != null)
                {
                    Cache[name] = embeddedImg;
                    return embeddedImg;
                }
            }

            if (LegacyIconMapping.TryGetValue(name, out string fileName))
            {
                Image localImg = LoadLocalImage(fileName);
                if (localImg != null)
                {
                    Cache[name] = localImg;
                    return localImg;
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                // Resource names use dots for folders, so a legacy path ending in \1164.png ends
                // in .1164.png here.
                string resourceName = "전빠.icons." + fileName.Replace('\\', '.');
                Image embeddedImg = LoadEmbeddedImage(assembly, resourceName);
                if (embeddedImg != null)
                {
                    Cache[name] = embeddedImg;
                    return embeddedImg;
                }
            }

            // Last resort: a file named exactly like the condition, searched for on disk only.
            Image fallbackImg = LoadLocalImage(name + ".png");
            if (fallbackImg != null)
            {
                Cache[name] = fallbackImg;
                return fallbackImg;
            }

            return null;
        }

        /// <summary>
        /// Unlike GetIcon, the legacy table comes before the id, and within it a '_raw' variant is
        /// preferred: raw on disk, plain on disk, raw embedded, plain embedded.
        /// </summary>
        public static Image GetRawIcon(string name)
        {
            if (RawCache.TryGetValue(name, out var cachedImg))
                return cachedImg;

            if (LegacyIconMapping.TryGetValue(name, out string fileName))
            {
                // Example: 'magic_atk.png' becomes 'magic_atk_raw.png'; Replace changes every
                // '.png' in the path, not just the extension.
                string rawFileName = fileName.Replace(".png", "_raw.png");
                Image localImg = LoadLocalImage(rawFileName);
                if (localImg != null) { RawCache[name] = localImg; return localImg; }

                localImg = LoadLocalImage(fileName);
                if (localImg != null) { RawCache[name] = localImg; return localImg; }

                Assembly assembly = Assembly.GetExecutingAssembly();
                string rawResourceName = "전빠.icons." + rawFileName.Replace('\\', '.');
                Image embeddedImg = LoadEmbeddedImage(assembly, rawResourceName);
                if (embeddedImg != null) { RawCache[name] = embeddedImg; return embeddedImg; }

                rawResourceName = "전빠.icons." + fileName.Replace('\\', '.');
                embeddedImg = LoadEmbeddedImage(assembly, rawResourceName);
                if (embeddedImg != null) { RawCache[name] = embeddedImg; return embeddedImg; }
            }

            int? id = GetConditionId(name);
            if (id.HasValue)
            {
                Image localImg = LoadLocalImage($"{id.Value}.png");
                if (localImg != null) { RawCache[name] = localImg; return localImg; }

                Assembly assembly = Assembly.GetExecutingAssembly();
                string resourceName = $"전빠.icons.{id.Value}.png";
                Image embeddedImg = LoadEmbeddedImage(assembly, resourceName);
                if (embeddedImg != null) { RawCache[name] = embeddedImg; return embeddedImg; }
            }

            // Tries '<name>_raw.png' and then '<name>.png', both on disk only.
            Image fallbackImg = LoadLocalImage(name + "_raw.png") ?? LoadLocalImage(name + ".png");
            if (fallbackImg != null) { RawCache[name] = fallbackImg; return fallbackImg; }

            return null;
        }

        /// <summary>
        /// Returns null when the resource is absent or fails to decode; the bare catch swallows
        /// every exception.
        /// </summary>
        private static Image LoadEmbeddedImage(Assembly assembly, string resourceName)
        {
            try
            {
                using (Stream stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        // Copied into a new bitmap for the same reason as in LoadLocalImage: the
                        // stream is disposed on return.
                        using (Image img = Image.FromStream(stream))
                        {
                            var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            using (Graphics g = Graphics.FromImage(bmp))
                            {
                                g.DrawImage(img, 0, 0, img.Width, img.Height);
                            }
                            return bmp;
                        }
                    }
                }
            }
            catch { }
            return null;
        }
    }
}
