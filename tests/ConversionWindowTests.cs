/*
 * Runs ConversionWindow against a LIVE container whose path is remembered in the settings folder.
 * The test checks that extraction and conversion produce their files while the final preparation
 * step reports an error. Tests run one at a time because they change the process-wide
 * XDG_DATA_HOME and share a fixed local server port and one UI thread.
 */
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PixelBoarderStandalone.Tests;

public class ConversionWindowTests
{
    [Fact]
    public void ConversionWindowChecksExtractsAndConvertsTheRememberedContainerUpToPrepare()
    {
        var folder = Made.Folder();
        // Pointing XDG_DATA_HOME at the temporary folder moves LocalApplicationData there, which
        // the next assertion confirms before any settings are written.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixelBoarder");
        Assert.StartsWith(folder, settings);
        var files = Made.ContentFiles();
        files["Songs/song.wma"] = Made.Song(Path.Combine(folder, "song.wma"));
        // The song key already exists among the 200 content files, so adding the padlock makes the
        // 201 files that the report counts.
        files["Textures/padlock.xnb"] = Made.Texture('x', 32, 32, new uint[32 * 32]);
        Directory.CreateDirectory(settings);
        File.WriteAllText(Path.Combine(settings, "OriginalXboxPath.txt"), Made.Container(Path.Combine(folder, "live.bin"), files));

        using var activate = new EventWaitHandle(false, EventResetMode.AutoReset);
        var window = Made.Show(() => new ConversionWindow(activate));
        var close = Made.On(window, () => window.Controls.OfType<Button>().Single());
        // The test takes the window's single button turning enabled as the end of the whole run.
        Made.Until(() => Made.On(window, () => close.Enabled));
        var texts = Made.On(window, () => window.Controls.OfType<Label>().Select(l => l.Text).ToList());
        window.Invoke(window.Close);

        Assert.Contains("Erreur de preparation.", texts);
        Assert.Contains("Conversion incomplete : voir le rapport.", texts);
        Assert.True(File.Exists(Path.Combine(settings, "OriginalXbox", "Content", "_extraction_v302.ok")));
        Assert.True(File.Exists(Path.Combine(settings, "Content_V316_Experimental", "Textures", "padlock.png")));
        Assert.True(File.Exists(Path.Combine(settings, "Content_V316_Experimental", "Songs", "song.ogg")));
        var report = File.ReadAllText(Path.Combine(settings, "V321_Conversion_Report.txt"));
        Assert.Contains("CONVERSION : 201 fichiers", report);
        Assert.Contains("ERREUR FATALE : System.IO.InvalidDataException: Conversion incomplete", report);
    }
}
