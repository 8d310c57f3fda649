/*
 * Tests that StfsExtractor.ExtractContent copies every file of a container built by Made into the
 * output folder, reports each through its callback and writes a marker file naming the file count.
 * They also check that a damaged or incomplete container throws InvalidDataException and leaves no
 * marker behind.
 */
using System.Text;

namespace PixelBoarderStandalone.Tests;

public class StfsExtractorTests
{
    [Fact]
    public void ExtractContentWritesEveryFileUnderContentAndTheMarker()
    {
        var folder = Made.Folder();
        var files = Made.ContentFiles();
        var container = Made.Container(Path.Combine(folder, "live.bin"), files);
        var output = Path.Combine(folder, "Content");
        var reported = new List<string>();

        StfsExtractor.ExtractContent(container, output, (file, _) => reported.Add(file));

        foreach (var file in files)
            Assert.Equal(file.Value, File.ReadAllBytes(Path.Combine(output, file.Key)));
        Assert.Equal(files.Count, reported.Count);
        // The marker must hold the count, e.g. "3 files" for three entries, so a partial run
        // cannot pass for a finished one.
        Assert.Contains($"{files.Count} files", File.ReadAllText(Path.Combine(output, "_extraction_v302.ok")));
    }

    [Fact]
    public void ExtractContentRefusesBrokenContainers()
    {
        var folder = Made.Folder();
        // Each case gets a fresh container and output folder under random names so cases cannot
        // see each other's files; the returned message lets each case check its own wording.
        string Refusal(Dictionary<string, byte[]> files, Action<FileStream>? damage = null, bool contentAtRoot = false)
        {
            var path = Made.Container(Path.Combine(folder, Guid.NewGuid().ToString("N")), files, contentAtRoot);
            // OpenWrite does not truncate and starts at position 0, so Write overwrites the first
            // four bytes while SetLength drops the last byte.
            using (var stream = File.OpenWrite(path)) damage?.Invoke(stream);
            var output = Path.Combine(folder, "out" + Guid.NewGuid().ToString("N"));
            var error = Assert.Throws<InvalidDataException>(() => StfsExtractor.ExtractContent(path, output));
            Assert.False(File.Exists(Path.Combine(output, "_extraction_v302.ok")));
            return error.Message;
        }

        Assert.Contains("Taille", Refusal(Made.ContentFiles(), s => s.SetLength(s.Length - 1)));
        Assert.Contains("LIVE", Refusal(Made.ContentFiles(), s => s.Write(Encoding.ASCII.GetBytes("CON "), 0, 4)));
        Assert.Contains("Content", Refusal(Made.ContentFiles(), contentAtRoot: true));
        var few = Made.ContentFiles();
        few.Remove("Data/0/file0.txt");
        Assert.Contains("incomplète", Refusal(few));
        var badSize = Made.ContentFiles();
        var xnb = badSize["Textures/sprite_atlas.xnb"];
        // Changing one byte of the XNB file's contents must make the extractor reject the
        // container with a message naming XNB.
        xnb[6]++;
        Assert.Contains("XNB", Refusal(badSize));
    }
}
