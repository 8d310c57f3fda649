/*
 * Shows a small progress window that, once displayed, validates the original Xbox container,
 * extracts and converts its content on a worker thread, and prepares the game content folder.
 * Closing is refused while that work runs; afterwards the single button either just closes or, if
 * content was prepared, reads Jouer and sets LaunchRequested before closing. A timer polls the
 * wait handle passed in and brings the window forward each time it is signalled.
 */
namespace PixelBoarderStandalone;

internal sealed class ConversionWindow : Form
{
    /// <summary>
    /// Read by the caller after the window closes; true only if the button was pressed after a
    /// successful run.
    /// </summary>
    internal bool LaunchRequested { get; private set; }
    internal string? GameContent { get; private set; }
    private readonly Label status = new()
    {
        AutoSize = false,
        Dock = DockStyle.Top,
        Height = 85,
        Text = "Initialisation..."
    };
    private readonly ProgressBar bar = new() { Dock = DockStyle.Top, Height = 24, Style = ProgressBarStyle.Marquee };
    private readonly Label summary = new()
    {
        Dock = DockStyle.Fill,
        Text = "Preparation des ressources originales."
    };
    private readonly Button close = new()
    {
        Text = "Fermer",
        Dock = DockStyle.Bottom,
        Height = 36,
        Enabled = false
    };
    /// <summary>
    /// Ticks on the UI thread every 250 ms, so the handle check runs between messages without
    /// blocking them.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 250 };
    private bool busy = true;

    public ConversionWindow(EventWaitHandle activate)
    {
        // Control order: the Fill label must be added before the Bottom and Top areas so that it
        // takes the remaining height without being squeezed.
        Text = "Pixel Boarder PC v1.0 - Preparation des ressources";
        ClientSize = new Size(600, 300);
        MinimumSize = new Size(480, 300);
        StartPosition = FormStartPosition.CenterScreen;
        Padding = new Padding(18);
        Controls.Add(summary);
        Controls.Add(close);
        Controls.Add(bar);
        Controls.Add(status);

        // GameContent is set only at the end of a successful run, so after a cancel or an error
        // the button only closes.
        close.Click += (_, _) =>
        {
            if (GameContent is not null)
            {
                LaunchRequested = true;
            }
            Close();
        };
        // While busy, every close request, including the title bar button, is cancelled.
        FormClosing += (_, e) =>
        {
            if (busy)
            {
                e.Cancel = true;
            }
        };
        timer.Tick += (_, _) =>
        {
            // WaitOne(0) tests the handle without waiting; for an auto-reset handle the test also
            // consumes the signal.
            if (activate.WaitOne(0))
            {
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                Show();
                Activate();
                BringToFront();
            }
        };
        timer.Start();
        FormClosed += (_, _) => timer.Dispose();
        // Work starts only once the window is visible, so the file dialog and progress have a
        // shown owner.
        Shown += async (_, _) => await RunConversion();
    }

    private async Task RunConversion()
    {
        string? report = null;
        try
        {
            var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixelBoarder");
            Directory.CreateDirectory(settings);
            report = Path.Combine(settings, "V321_Conversion_Report.txt");
            // The report is overwritten at each start; AnalyzeAndConvert and the error handler
            // append to it later.
            File.WriteAllText(report, "PIXEL BOARDER PC v1.0 (V321) - DEMARRAGE\n" + DateTime.Now.ToString("s"));

            var known = Path.Combine(settings, "OriginalXboxPath.txt");
            // A container beside the executable wins; the remembered path is used only if that
            // file is missing.
            var original = Path.Combine(AppContext.BaseDirectory, Program.Original);
            if (!File.Exists(original) && File.Exists(known))
            {
                original = File.ReadAllText(known).Trim();
            }

            if (!File.Exists(original))
            {
                using var filePicker = new OpenFileDialog
                {
                    Title = "Selectionner le conteneur Xbox original",
                    Filter = "Conteneur Xbox|*.*",
                    CheckFileExists = true
                };
                // Cancelling returns early; finally still clears busy and enables the button, and
                // GameContent stays null.
                if (filePicker.ShowDialog(this) != DialogResult.OK)
                {
                    status.Text = "Annule.";
                    return;
                }
                original = filePicker.FileName;
            }

            // Progress created here posts each report to the UI thread, so the worker can report
            // freely and this callback can touch controls.
            IProgress<(int Done, int Total, string Text)> reporter = new Progress<(int Done, int Total, string Text)>(p =>
            {
                bar.Style = ProgressBarStyle.Continuous;
                // Maximum is kept at least 1 and Value is clamped to it; the percent uses integer
                // division, so 37 of 150 shows 24 %.
                bar.Maximum = Math.Max(1, p.Total);
                bar.Value = Math.Min(p.Done, bar.Maximum);
                status.Text = $"{p.Done} / {p.Total} fichiers ({100 * p.Done / Math.Max(1, p.Total)} %)\n{p.Text}";
            });

            status.Text = "Verification et extraction du conteneur Xbox...";
            var result = await Task.Run(() =>
            {
                using (var stream = File.OpenRead(original))
                {
                    // The container must have the exact expected size and begin with LIVE before
                    // anything is remembered or extracted.
                    if (stream.Length != StfsExtractor.ContainerSize)
                    {
                        throw new InvalidDataException("Taille Xbox inattendue.");
                    }
                    var magic = new byte[4];
                    stream.ReadExactly(magic);
                    if (!magic.AsSpan().SequenceEqual("LIVE"u8))
                    {
                        throw new InvalidDataException("Signature LIVE absente.");
                    }
                }
                // The path is remembered only after it passed both checks.
                File.WriteAllText(known, original);
                var extracted = Path.Combine(settings, "OriginalXbox", "Content");
                // Extraction is skipped when its marker file exists, the same file
                // AnalyzeAndConvert leaves out of its file list.
                if (!File.Exists(Path.Combine(extracted, "_extraction_v302.ok")))
                {
                    StfsExtractor.ExtractContent(original, extracted, null);
                }
                var gameContent = Path.Combine(settings, "Content_V316_Experimental");
                // FFmpeg setup messages are shown as progress 0 of 1.
                var ffmpeg = FfmpegDependency.Ensure(settings, text => reporter.Report((0, 1, text)));
                // Conversion runs on every start; unchanged sources are served from its cache.
                var converted = AssetConverter.AnalyzeAndConvert(extracted, gameContent, report!, (d, n, f) => reporter.Report((d, n, f)), ffmpeg);
                RuntimeContent.Prepare(gameContent, converted);
                return converted;
            });

            // After the await this runs back on the UI thread, so controls are updated directly.
            bar.Style = ProgressBarStyle.Continuous;
            bar.Value = bar.Maximum;
            status.Text = "Conversion terminee.";
            close.Text = "Jouer";
            // Setting GameContent here is what turns the button press into a launch request.
            GameContent = Path.Combine(settings, "Content_V316_Experimental");
            summary.Text =
                $"PNG : {result.TexturesConverted}   OGG : {result.AudioConverted}   WAV identifies : {result.WavConverted}\n" +
                $"Formats a examiner : {result.Unsupported}\n\n" +
                $"Contenu pret. Clique sur Jouer.\nRapport : {result.ReportFile}";
        }
        catch (Exception ex)
        {
            status.Text = "Erreur de preparation.";
            summary.Text = ex.Message;
            // Errors while writing the report are swallowed so the original message stays shown.
            try { if (report is not null) { File.AppendAllText(report, "\nERREUR FATALE : " + ex); } } catch { }
        }
        finally
        {
            // Runs on every exit path, so the window can always be closed once the work ends.
            busy = false;
            close.Enabled = true;
            bar.Style = ProgressBarStyle.Continuous;
        }
    }
}
