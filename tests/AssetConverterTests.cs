/*
 * Drives AssetConverter.AnalyzeAndConvert over a temporary Raw folder built from Made's XNB
 * textures, an FFmpeg-encoded song and a wave bank. It then checks the counts in the returned
 * Result, the progress calls, the files under Out and the report. Each test gets its own folder,
 * and FFmpeg must be on the path because the song is both made and converted with it.
 */
using System.Text;

namespace PixelBoarderStandalone.Tests;

public class AssetConverterTests
{
    /// <summary>
    /// Every run reads Raw and writes Out and report.txt inside the same folder, so repeated calls
    /// on one folder share everything outside Out; with no callback given, progress calls are
    /// discarded.
    /// </summary>
    private static AssetConverter.Result Convert(string folder, Action<int, int, string>? progress = null) =>
        AssetConverter.AnalyzeAndConvert(Path.Combine(folder, "Raw"), Path.Combine(folder, "Out"), Path.Combine(folder, "report.txt"), progress ?? ((_, _, _) => { }), "ffmpeg");

    private static void Write(string folder, string relative, byte[] data)
    {
        var path = Path.Combine(folder, "Raw", relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
    }

    [Fact]
    public void AnalyzeAndConvertWritesPngOggWavAndCopiesDataThenReusesTheCache()
    {
        var folder = Made.Folder();
        // Each pixel gets a different word, so a shifted or misplaced pixel fails the comparison
        // below.
        var board = Enumerable.Range(0, 48 * 16).Select(i => (uint)(i * 0x01020304 + 0x11)).ToArray();
        var line = Enumerable.Range(0, 2 * 8).Select(i => 0x80FF0000u | (uint)i).ToArray();
        Write(folder, "Textures/snowboard.xnb", Made.Texture('x', 48, 16, board));
        // The 'w' platform stores its words little-endian, so both byte orders go through the
        // converter in one run.
        Write(folder, "Textures/debug_line.xnb", Made.Texture('w', 2, 8, line));
        Made.Song(Path.Combine(folder, "Raw", "Songs", "Youdo_Sunshine_On_Your_Face.wma"));
        Write(folder, "Audio/Wave Bank.xwb", Made.Bank(false, Made.Pcm(1, 22050, true), [[1, 2, 3, 4]]));
        Write(folder, "Scenes/easy/01_olympic_jump.xml", Encoding.UTF8.GetBytes("<Scene />"));
        // Six files are written, but the Result counts five raw files and the progress never names
        // this marker, so it is left out of the conversion.
        Write(folder, "_extraction_v302.ok", []);
        var seen = new List<string>();

        var result = Convert(folder, (done, total, file) => seen.Add($"{done}/{total} {file}"));

        Assert.Equal(new AssetConverter.Result(5, 2, 0, 2, 2, 1, 0, Path.Combine(folder, "report.txt"), true, 0), result);
        // Progress arrives once per file, counting from 1, in sorted order of the relative path
        // with forward slashes.
        Assert.Equal(["1/5 Audio/Wave Bank.xwb", "2/5 Scenes/easy/01_olympic_jump.xml", "3/5 Songs/Youdo_Sunshine_On_Your_Face.wma", "4/5 Textures/debug_line.xnb", "5/5 Textures/snowboard.xnb"], seen);
        void Pixels(string name, int width, uint[] words)
        {
            using var png = new Bitmap(Path.Combine(folder, "Out", "Textures", name + ".png"));
            for (var i = 0; i < words.Length; i++)
            {
                var w = words[i];
                // A word maps to ARGB with alpha in the top byte and red in the low byte, so
                // 0x80FF0003 must become alpha 0x80, red 3, green 0 and blue 0xFF.
                Assert.Equal(Color.FromArgb((int)(w >> 24), (int)(w & 0xFF), (int)((w >> 8) & 0xFF), (int)((w >> 16) & 0xFF)), png.GetPixel(i % width, i / width));
            }
        }
        Pixels("snowboard", 48, board);
        Pixels("debug_line", 2, line);
        Assert.Equal("OggS"u8.ToArray(), File.ReadAllBytes(Path.Combine(folder, "Out", "Songs", "Youdo_Sunshine_On_Your_Face.ogg")).Take(4));
        // The bank's single entry comes out as a WAV, yet the last count in the Result stays 0.
        Assert.True(File.Exists(Path.Combine(folder, "Out", "Sounds", "XactExperimental", "000_unknown.wav")));
        Assert.Equal("<Scene />", File.ReadAllText(Path.Combine(folder, "Out", "Scenes", "easy", "01_olympic_jump.xml")));

        // With Out deleted, the second run must give the same Result, mark the PNG and OGG as
        // reused in the report and still rebuild the identical pixels, so what it reuses is kept
        // outside Out.
        Directory.Delete(Path.Combine(folder, "Out"), true);
        Assert.Equal(result, Convert(folder));
        var report = File.ReadAllText(Path.Combine(folder, "report.txt"));
        Assert.Contains("PNG REUTILISE : Textures/snowboard.xnb", report);
        Assert.Contains("OGG REUTILISE : Songs/Youdo_Sunshine_On_Your_Face.wma", report);
        Pixels("snowboard", 48, board);
    }

    [Fact]
    public void AnalyzeAndConvertCountsUnsupportedTexturesAndFailuresWithoutWritingThem()
    {
        var folder = Made.Folder();
        // Flag 0x80 makes this the one texture counted as compressed; none of these four textures
        // ends up converted, and no Textures output folder is created.
        Write(folder, "Textures/logo.xnb", Made.Texture('x', 2, 2, new uint[4], flags: 0x80));
        Write(folder, "Textures/padlock.xnb", Made.Texture('x', 2, 2, new uint[4]));
        Write(folder, "Textures/rock_01.xnb", Made.Texture('x', 32, 32, new uint[256], format: 4));
        Write(folder, "Textures/snow_01.xnb", Made.Texture('x', 32, 32, new uint[4]));
        // Only a short header, so FFmpeg exits with an error that the report records as a failure
        // and Ready turns false.
        Write(folder, "Songs/broken.wma", Made.Wma());

        var result = Convert(folder);

        Assert.Equal((5, 4, 1, 3, 0, 0, 3, false), (result.RawFiles, result.XnbFiles, result.CompressedXnb, result.PlainXnb, result.TexturesConverted, result.AudioConverted, result.Unsupported, result.Ready));
        Assert.False(Directory.Exists(Path.Combine(folder, "Out", "Textures")));
        var report = File.ReadAllText(result.ReportFile);
        Assert.Contains("ECHEC : Songs/broken.wma ; FFmpeg code", report);
        Assert.Contains("ECHEC : Textures/snow_01.xnb", report);
    }
}
