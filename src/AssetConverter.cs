/*
 * Turns an extracted Xbox content tree into files a PC build can load. AnalyzeAndConvert walks the
 * files in ordinal path order and picks a path by extension: plain XNB Color textures of known
 * name and size become PNG, WMA files go through an FFmpeg process to Ogg Vorbis, XACT files go to
 * XactAnalyzer.Inspect, and anything else is copied. PNG and Ogg outputs pass through a content
 * cache keyed by a SHA-256 of the recipe and the source bytes, so a rerun copies earlier results
 * instead of converting again. Counts and log lines gather per file and are appended to the report
 * at the end.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace PixelBoarderStandalone;

internal static class AssetConverter
{
    /// <summary>
    /// Totals from one run, in the order the constructor call passes them. Ready is true only when
    /// no file raised a handled failure; unsupported files do not change it.
    /// </summary>
    internal sealed record Result(
        int RawFiles,
        int XnbFiles,
        int CompressedXnb,
        int PlainXnb,
        int TexturesConverted,
        int AudioConverted,
        int Unsupported,
        string ReportFile,
        bool Ready,
        int WavConverted);

    /// <summary>
    /// Streams the file rather than loading it whole and returns the digest as uppercase hex, the
    /// same form that is stored in cache marker files.
    /// </summary>
    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Folding the recipe into the key means a change to conversion settings yields a new key, so
    /// outputs made with old settings are not reused, while identical source bytes under any path
    /// share one key.
    /// </summary>
    private static string CacheKey(string source, string recipe) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(recipe + ":" + FileHash(source))));

    private static bool TryReuse(string cache, string key, string ext, string dest)
    {
        try
        {
            // A cached item counts only if its .sha256 marker matches the item's current hash, so
            // a truncated or altered cache file is rejected and the caller converts again; I/O and
            // access errors also answer false rather than failing the file.
            var item = Path.Combine(cache, key + ext); var marker = item + ".sha256";
            if (!File.Exists(item) || !File.Exists(marker) || File.ReadAllText(marker).Trim() != FileHash(item))
            {
                return false;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // Overwrites any existing output at the destination.
            File.Copy(item, dest, true);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Stores a finished output under its key and writes the hash marker after the copy, so an item
    /// left without a matching marker is rejected later by TryReuse. Errors only become warnings in
    /// the log, and the output at its destination is kept either way.
    /// </summary>
    private static void SaveCache(string cache, string key, string ext, string source, List<string> messages)
    {
        try
        {
            Directory.CreateDirectory(cache);
            var item = Path.Combine(cache, key + ext);
            File.Copy(source, item, true);
            // Hashing the just-written output gives the same value as hashing its cache copy.
            File.WriteAllText(item + ".sha256", FileHash(source));
        }
        catch (IOException ex) { messages.Add("CACHE AVERTISSEMENT : " + ex.Message); }
        catch (UnauthorizedAccessException ex) { messages.Add("CACHE AVERTISSEMENT : " + ex.Message); }
    }

    /// <summary>
    /// Expected size of each known texture, looked up by file name without extension and ignoring
    /// case. A texture is converted only when its name is here and its header width and height
    /// match exactly; otherwise it is logged as unsupported.
    /// </summary>
    private static readonly Dictionary<string, (int Width, int Height)> ReferenceDimensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["0"] = (48, 16), ["1"] = (48, 16), ["2"] = (48, 16), ["3"] = (48, 16), ["4"] = (48, 16),
            ["5"] = (48, 16), ["6"] = (48, 16), ["7"] = (48, 16), ["8"] = (48, 16), ["9"] = (48, 16),
            ["10"] = (48, 16), ["11"] = (48, 16), ["12"] = (48, 16), ["13"] = (48, 16), ["14"] = (48, 16),
            ["15"] = (48, 16), ["16"] = (48, 16), ["17"] = (48, 16), ["18"] = (48, 16), ["19"] = (48, 16),
            ["20"] = (48, 16), ["21"] = (48, 16), ["22"] = (48, 16), ["23"] = (48, 16), ["24"] = (48, 16),
            ["25"] = (48, 16), ["26"] = (48, 16), ["27"] = (48, 16), ["28"] = (48, 16), ["29"] = (48, 16),
            ["30"] = (48, 16), ["31"] = (48, 16), ["32"] = (48, 16), ["33"] = (48, 16), ["34"] = (48, 16),
            ["35"] = (48, 16), ["36"] = (48, 16), ["37"] = (48, 16), ["38"] = (48, 16), ["39"] = (48, 16),
            ["40"] = (48, 16),
            ["bear"] = (64, 32), ["bear_head"] = (32, 12), ["bear_head_h"] = (32, 12),
            ["std2"] = (64, 32),
            ["bikini_girl"] = (64, 32), ["brazil"] = (64, 32), ["byzanite"] = (64, 32),
            ["byzanite_h"] = (64, 32), ["canada"] = (64, 32), ["ccivory"] = (64, 32),
            ["ccivory_h"] = (64, 32), ["china"] = (64, 32), ["controller_base"] = (32, 32),
            ["controller_stick"] = (9, 9), ["controller_triggers"] = (22, 6),
            ["credits_01"] = (1280, 720), ["credits_02"] = (1280, 720), ["credits_03"] = (1280, 720),
            ["debug_line"] = (2, 8), ["dither_01"] = (1280, 720), ["edward_shallow"] = (64, 32), ["edward_shallow_h"] = (64, 32),
            ["france"] = (64, 32), ["germany"] = (64, 32), ["girl01a"] = (32, 12), ["girl01b"] = (32, 12),
            ["girl01c"] = (32, 12), ["girl01_h"] = (32, 12), ["italy"] = (64, 32),
            ["japan"] = (64, 32), ["kris_keyser_head"] = (32, 12), ["kris_keyser_head_h"] = (32, 12),
            ["logo"] = (1280, 720), ["man01a"] = (32, 12), ["man01b"] = (32, 12), ["man01c"] = (32, 12),
            ["man01_h"] = (32, 12), ["man02a"] = (32, 12), ["man02b"] = (32, 12), ["man02c"] = (32, 12),
            ["man02_h"] = (32, 12), ["mexico"] = (64, 32), ["norway"] = (64, 32), ["padlock"] = (32, 32),
            ["panda"] = (64, 32), ["panda_head"] = (32, 12),
            ["panda_head_h"] = (32, 12), ["panda_h"] = (64, 32), ["rag_test"] = (64, 32),
            ["rag_test_h"] = (64, 32), ["replay_dial"] = (80, 80), ["replay_numbers"] = (80, 80),
            ["rock_01"] = (32, 32), ["rock_01_n"] = (32, 32), ["santa"] = (64, 32),
            ["santa_head"] = (32, 12), ["santa_head_h"] = (32, 12), ["santa_h"] = (64, 32),
            ["sievert"] = (64, 32), ["sievert_h"] = (64, 32), ["skybox1_bg"] = (1782, 512),
            ["skybox1_clouds"] = (1782, 512), ["snow_01"] = (32, 32), ["snow_01_n"] = (32, 32),
            ["x_anticlimax_head"] = (32, 12), ["x_anticlimax_head_h"] = (32, 12),
            ["x_byzanite_head"] = (32, 12), ["x_byzanite_head_h"] = (32, 12),
            ["x_ccivory_head"] = (32, 12), ["x_ccivory_head_h"] = (32, 12),
            ["x_chipzel_head"] = (32, 12), ["x_chipzel_head_h"] = (32, 12),
            ["x_derris_kharlan_head"] = (32, 12), ["x_derris_kharlan_head_h"] = (32, 12),
            ["x_dise_agm_head"] = (32, 12), ["x_dise_agm_head_h"] = (32, 12),
            ["x_edward_shallow_head"] = (32, 12), ["x_edward_shallow_head_h"] = (32, 12),
            ["x_sievert_head"] = (32, 12), ["x_sievert_head_h"] = (32, 12),
            ["x_sycamore_drive_head"] = (32, 12), ["x_sycamore_drive_head_h"] = (32, 12),
            ["x_youdo_head"] = (32, 12), ["x_youdo_head_h"] = (32, 12),
            ["snow_sweater"] = (64, 32), ["snow_sweater_h"] = (64, 32),
            ["snowboard"] = (48, 16), ["snowboard_h"] = (48, 16), ["snowboard_mask"] = (48, 16),
            ["spain"] = (64, 32), ["sprite_atlas"] = (256, 256), ["sprite_atlas_h"] = (256, 256), ["splash_ground"] = (32, 32),
            ["splash_ground_n"] = (32, 32), ["swiss"] = (64, 32), ["taiwan"] = (64, 32),
            ["taxi"] = (64, 32), ["trans_blue"] = (160, 120), ["trans_blue_face"] = (160, 120),
            ["trans_blue_pressa"] = (160, 120), ["trans_goodbye"] = (160, 120),
            ["trans_replaysave"] = (160, 120), ["uk"] = (64, 32), ["usa"] = (64, 32),
            ["video_snow"] = (320, 240), ["wood_01"] = (32, 32), ["wood_01_n"] = (32, 32),
            ["font_main"] = (256, 62),
            ["yeti"] = (64, 32), ["yeti_h"] = (64, 32), ["yeti_head"] = (32, 12),
            ["yeti_head_h"] = (32, 12)
        };

    /// <summary>
    /// Decodes the 7-bit variable-length integer used for XNB counts and string lengths: each byte
    /// supplies 7 low-order bits, and a set top bit means another byte follows. For bytes 0x96
    /// 0x01, the first adds 0x16 and continues, the second adds 1 &lt;&lt; 7, giving 150.
    /// </summary>
    private static int Read7Bit(BinaryReader reader)
    {
        var shift = 0;
        var result = 0;
        while (true)
        {
            var item = reader.ReadByte();
            result |= (item & 0x7F) << shift;
            if ((item & 0x80) == 0)
            {
                return result;
            }
            shift += 7;
            // A fifth byte is read at shift 28; if it still has the continuation bit, shift
            // becomes 35, past the width of an int, so the value is rejected as invalid data.
            if (shift > 28)
            {
                throw new InvalidDataException("Nombre 7-bit invalide");
            }
        }
    }
    /// <summary>
    /// Converts every extracted file: Color textures to PNG, songs to Ogg Vorbis with FFmpeg and
    /// XACT banks to WAV, and copies the data files unchanged. A failed file is logged and the run
    /// goes on; Ready is false if any file failed.
    /// </summary>
    internal static Result AnalyzeAndConvert(
        string rawRoot, string outputRoot, string reportFile, Action<int, int, string> progress, string ffmpeg)
    {
        // Trimming a trailing separator keeps root.Length + 1 pointing at the first character
        // after the separator, so each relative path is cut correctly.
        var root = rawRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Relative paths use '/' and are sorted ordinally so processing order and report are the
        // same on every run; the extraction marker is skipped only at the top level, since a
        // nested file of that name has a longer relative path.
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories)
            .Select(f => f[(root.Length + 1)..].Replace('\\', '/'))
            .Where(f => f != "_extraction_v302.ok")
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
        // The cache sits beside the output folder rather than inside it.
        var cache = Path.GetFullPath(Path.Combine(outputRoot, "..", "Cache"));
        var log = new List<string>();
        int xnb = 0, compressed = 0, plain = 0, textures = 0, audio = 0, unsupported = 0, wav = 0, failed = 0;
        Directory.CreateDirectory(outputRoot);
        // Copies a cached output for this source and recipe, or converts and caches it; either way
        // the output counts as converted.
        void Cached(string file, string relative, string recipe, string dest, Action convert)
        {
            var extension = Path.GetExtension(dest);
            var key = CacheKey(file, recipe);
            if (TryReuse(cache, key, extension, dest))
            {
                log.Add(extension.TrimStart('.').ToUpperInvariant() + " REUTILISE : " + relative);
                return;
            }
            // convert runs only on a cache miss; if it throws, SaveCache and the OK line are
            // skipped, so a failed conversion is never cached and the exception reaches the
            // per-file handler.
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            convert();
            SaveCache(cache, key, extension, dest, log);
            log.Add(extension.TrimStart('.').ToUpperInvariant() + " OK : " + relative);
        }
        for (var index = 0; index < files.Count; index++)
        {
            var relative = files[index];
            var file = Path.Combine(root, relative);
            var name = Path.GetFileNameWithoutExtension(file);
            // Only InvalidDataException, IOException and OverflowException are caught per file;
            // any other exception leaves the loop and the method without writing the report.
            try
            {
                switch (Path.GetExtension(file).ToLowerInvariant())
                {
                    case ".xnb":
                        xnb++;
                        using (var reader = new BinaryReader(File.OpenRead(file)))
                        {
                            if (!reader.ReadBytes(3).AsSpan().SequenceEqual("XNB"u8))
                            {
                                throw new InvalidDataException("En-tete XNB invalide");
                            }
                            // Xbox 360 content is written for a big-endian machine.
                            var big = reader.ReadByte() == 'x';
                            // Skips the format version byte, reads the flags byte, then skips the
                            // stored file size.
                            reader.ReadByte();
                            var flags = reader.ReadByte();
                            reader.ReadInt32();
                            // Bit 0x80 marks compressed content, which is counted as both
                            // compressed and unsupported and left unconverted; it is not a
                            // failure.
                            if ((flags & 0x80) != 0)
                            {
                                compressed++;
                                unsupported++;
                                log.Add("XNB COMPRESSE (XMemCompress non gere) : " + relative);
                                break;
                            }
                            plain++;
                            // Each type-reader entry is a name string followed by a 32-bit version
                            // that is read and dropped.
                            var readers = new string[Read7Bit(reader)];
                            for (var i = 0; i < readers.Length; i++)
                            {
                                readers[i] = Encoding.UTF8.GetString(reader.ReadBytes(Read7Bit(reader)));
                                reader.ReadInt32();
                            }
                            // Skips the shared resource count; the next value is the primary
                            // object's reader index, which is 1-based, so 0 or a value past the
                            // table is rejected.
                            Read7Bit(reader);
                            var primary = Read7Bit(reader);
                            if (primary < 1 || primary > readers.Length)
                            {
                                throw new InvalidDataException("Lecteur XNB principal invalide");
                            }
                            var type = readers[primary - 1];
                            // Song XNB files are only logged and counted as plain XNB; audio
                            // output comes from the .wma case.
                            if (type.StartsWith("Microsoft.Xna.Framework.Content.SongReader", StringComparison.Ordinal))
                            {
                                log.Add("XNB SONG : " + relative + " ; renvoie vers le WMA");
                                break;
                            }
                            if (!type.StartsWith("Microsoft.Xna.Framework.Content.Texture2DReader", StringComparison.Ordinal))
                            {
                                unsupported++;
                                log.Add("XNB TYPE NON GERE : " + relative + " ; " + type);
                                break;
                            }
                            // Header integers and pixel words are byte-reversed when the platform
                            // byte marked a big-endian file.
                            int ReadOrderedInt32() => big ? BinaryPrimitives.ReverseEndianness(reader.ReadInt32()) : reader.ReadInt32();
                            // Reads surface format, width and height, skips the mip level count,
                            // then reads the data size in bytes.
                            int format = ReadOrderedInt32(), width = ReadOrderedInt32(), height = ReadOrderedInt32();
                            ReadOrderedInt32();
                            var bytes = ReadOrderedInt32();
                            // Format 0 is the only one decoded, as 4 bytes per pixel.
                            if (format != 0 || !ReferenceDimensions.TryGetValue(name, out var reference) || reference != (width, height))
                            {
                                unsupported++;
                                log.Add($"TEXTURE NON GEREE : {relative} ; format={format} ; {width}x{height}");
                                break;
                            }
                            // Example: a 48x16 texture must declare 3072 bytes (48 * 16 * 4);
                            // exactly width * height words are then read.
                            if (bytes != width * height * 4)
                            {
                                throw new InvalidDataException("Taille de texture invalide");
                            }
                            // The PNG is named by file name alone, directly under Textures.
                            var dest = Path.Combine(outputRoot, "Textures", name + ".png");
                            // The lambda reads pixel data from the still-open reader, so it must
                            // run inside the using block, as Cached does synchronously; on a cache
                            // hit the pixel bytes are never read.
                            Cached(file, relative, "XNB Texture2D Color -> PNG ARGB32", dest, () =>
                            {
                                // Each pixel word holds R in its low byte, then G, B and A.
                                var pixels = new int[width * height];
                                for (var i = 0; i < pixels.Length; i++)
                                {
                                    var word = (uint)ReadOrderedInt32();
                                    // Swapping the low byte and the third byte turns R-low order
                                    // into the B-low order of Format32bppArgb: word 0xFF0000FF (R
                                    // = 0xFF, A = 0xFF) becomes 0xFFFF0000, opaque red.
                                    pixels[i] = (int)((word & 0xFF000000) | ((word & 0xFF) << 16) | (word & 0xFF00) | ((word >> 16) & 0xFF));
                                }
                                using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                                // One Marshal.Copy of the whole array relies on the row stride
                                // equalling width * 4, which holds for 32-bit pixels.
                                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                                Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
                                bitmap.UnlockBits(data);
                                bitmap.Save(dest, ImageFormat.Png);
                            });
                            // Counted whether the PNG was produced or reused from the cache.
                            textures++;
                        }
                        break;
                    case ".wma":
                    {
                        var dest = Path.Combine(outputRoot, "Songs", name + ".ogg");
                        // The recipe string is both the FFmpeg arguments and part of the cache
                        // key, so changing quality settings invalidates earlier Ogg files.
                        const string recipe = "-vn -c:a libvorbis -q:a 5";
                        Cached(file, relative, "ffmpeg " + recipe, dest, () =>
                        {
                            // -y lets FFmpeg overwrite an earlier output and -v error limits
                            // standard error to errors, which are quoted in the failure message.
                            using var process = Process.Start(new ProcessStartInfo(ffmpeg, $"-y -v error -i \"{file}\" {recipe} \"{dest}\"")
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                RedirectStandardError = true
                            })!;
                            // Standard error is read to its end before waiting, so a full pipe
                            // cannot stall FFmpeg while this thread waits for it to exit.
                            var errors = process.StandardError.ReadToEnd();
                            process.WaitForExit();
                            if (process.ExitCode != 0)
                            {
                                // A nonzero exit code becomes InvalidDataException, which the
                                // per-file handler counts as a failure.
                                throw new InvalidDataException($"FFmpeg code {process.ExitCode} : {errors.Trim()}");
                            }
                        });
                        audio++;
                        break;
                    }
                    case ".xwb" or ".xsb" or ".xgs":
                        // The count returned by XactAnalyzer.Inspect is added to the WAV total,
                        // and it writes into the same log.
                        wav += XactAnalyzer.Inspect(file, outputRoot, log);
                        break;
                    default:
                    {
                        // Any other extension is copied unchanged to the same relative path,
                        // overwriting an earlier copy.
                        var dest = Path.Combine(outputRoot, relative);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        File.Copy(file, dest, true);
                        break;
                    }
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or OverflowException)
            {
                failed++;
                log.Add("ECHEC : " + relative + " ; " + ex.Message);
            }
            // Progress is reported after every file, including failed ones, so Done reaches Total
            // when the loop ends.
            progress(index + 1, files.Count, relative);
        }
        log.Add($"CONVERSION : {files.Count} fichiers ; XNB {xnb} (compresses {compressed}, simples {plain}) ; " +
            $"PNG {textures} ; OGG {audio} ; WAV {wav} ; non geres {unsupported} ; echecs {failed}");
        // The log is appended after whatever the report already holds.
        File.AppendAllText(reportFile, "\n" + string.Join("\n", log) + "\n");
        return new Result(files.Count, xnb, compressed, plain, textures, audio, unsupported, reportFile, failed == 0, wav);
    }
}
