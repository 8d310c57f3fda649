/*
 * Tests XactAnalyzer.Inspect by writing raw bank bytes to a fresh folder and reading back what it
 * produced. PCM entries from XWB banks must come out as WAV files under Sounds/XactExperimental,
 * with a summary line added to the log. A truncated bank must throw. A sound bank file should only
 * add a name line to the log, with no output folder.
 */
using System.Text;

namespace PixelBoarderStandalone.Tests;

public class XactAnalyzerTests
{
    /// <summary>
    /// Returns the analyzer's count, the folder where it is expected to write waves, and the log it
    /// filled.
    /// </summary>
    private static (int Count, string Output, List<string> Log) Inspect(string name, byte[] data)
    {
        var folder = Made.Folder();
        var file = Path.Combine(folder, name);
        File.WriteAllBytes(file, data);
        var log = new List<string>();
        return (XactAnalyzer.Inspect(file, folder, log), Path.Combine(folder, "Sounds", "XactExperimental"), log);
    }

    private static void AssertWave(string path, int channels, int rate, int bits, byte[] data)
    {
        using var reader = new BinaryReader(File.OpenRead(path));
        Assert.Equal("RIFF", Encoding.ASCII.GetString(reader.ReadBytes(4)));
        // The RIFF size counts the 36 header bytes after this field, the data, and a pad byte when
        // the data length is odd; 3 data bytes give 36 + 3 + 1 = 40.
        Assert.Equal(36 + data.Length + (data.Length & 1), reader.ReadInt32());
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(reader.ReadBytes(8)));
        Assert.Equal(16, reader.ReadInt32());
        // Format tag 1 marks PCM; for 2 channels at 22050 Hz and 16 bits the byte rate is 22050 *
        // 2 * 16 / 8 = 88200 and the block align is 4.
        Assert.Equal((1, channels, rate, rate * channels * bits / 8, channels * bits / 8, bits),
            (reader.ReadInt16(), reader.ReadInt16(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt16(), reader.ReadInt16()));
        Assert.Equal("data", Encoding.ASCII.GetString(reader.ReadBytes(4)));
        Assert.Equal(data.Length, reader.ReadInt32());
        Assert.Equal(data, reader.ReadBytes(data.Length));
    }

    [Fact]
    public void InspectWritesPcmEntriesOfBothByteOrdersAsWave()
    {
        var little = Inspect("little.xwb", Made.Bank(false, Made.Pcm(2, 22050, true), [[1, 2, 3, 4], [5, 6, 7, 8, 9, 10, 11, 12]]));
        AssertWave(Path.Combine(little.Output, "000_unknown.wav"), 2, 22050, 16, [1, 2, 3, 4]);
        AssertWave(Path.Combine(little.Output, "001_unknown.wav"), 2, 22050, 16, [5, 6, 7, 8, 9, 10, 11, 12]);
        Assert.Contains("XWB BILAN : 2/2 PCM extraits ; mapping XSB a valider", little.Log);

        // Big-endian 16-bit samples are swapped to the little-endian order WAV uses.
        var big = Inspect("big.xwb", Made.Bank(true, Made.Pcm(1, 44100, true), [[1, 2, 3, 4]]));
        AssertWave(Path.Combine(big.Output, "000_unknown.wav"), 1, 44100, 16, [2, 1, 4, 3]);

        // The 3-byte second entry has an odd length, so its RIFF size includes the pad byte.
        var compact = Inspect("compact.xwb", Made.Bank(false, Made.Pcm(1, 8000, false), [[1, 2, 3, 4], [5, 6, 7]], compact: true));
        AssertWave(Path.Combine(compact.Output, "000_unknown.wav"), 1, 8000, 8, [1, 2, 3, 4]);
        AssertWave(Path.Combine(compact.Output, "001_unknown.wav"), 1, 8000, 8, [5, 6, 7]);
        // Inspect returns 0 for all three banks even though they wrote waves, so the count is not
        // the number of files written.
        Assert.Equal(0, big.Count + little.Count + compact.Count);
    }

    [Fact]
    public void InspectRefusesTruncatedBanksAndOnlyReadsNamesElsewhere()
    {
        var bank = Made.Bank(false, Made.Pcm(1, 44100, true), [[1, 2, 3, 4]]);
        // Dropping only the last two bytes must already be refused.
        Assert.Throws<InvalidDataException>(() => Inspect("short.xwb", bank.Take(bank.Length - 2).ToArray()));
        var sounds = Inspect("Sound Bank.xsb", Encoding.ASCII.GetBytes("SDBK....MenuClick..Hit3"));
        Assert.Equal(0, sounds.Count);
        // No output folder is created for a sound bank.
        Assert.False(Directory.Exists(sounds.Output));
        Assert.Contains("XACT NOM CANDIDAT : Sound Bank.xsb ; MenuClick ; mapping non valide", sounds.Log);
    }
}
