/*
 * Runs a single-instance desktop host that first shows a conversion window and then serves the
 * game pages to an embedded WebView2 browser from a loopback HTTP server. Main holds a
 * session-wide named mutex, checks for the WebView2 runtime, and runs ConversionWindow; only if
 * that window asks to launch and yields a content folder does it open PixelBoarderWindow on that
 * folder. PixelBoarderWindow builds a LocalServer that serves HTML from a zip embedded in the
 * executable, plus files from the converted folder under the "Content/" prefix. The page can ask
 * the host for fullscreen or quit in two ways: a WebView2 web message, or a POST to a /__native__/
 * path on the server, which is marshalled back to the UI thread. FfmpegDependency separately
 * downloads, hash-checks and unpacks a pinned FFmpeg build and returns the command to run.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace PixelBoarderStandalone;

static class FfmpegDependency
{
    const string Version = "7.1.1";
    /// <summary>
    /// Uppercase hex SHA-256 of the zip; it is compared with Convert.ToHexString output, which is
    /// uppercase, so the case must stay as is for the ordinal string comparison to match.
    /// </summary>
    const string ArchiveHash = "04861D3339C5EBE38B56C19A15CF2C0CC97F5DE4FA8910E4D47E5E6404E4A2D4";
    /// <summary>
    /// Serves both as the cached zip's file name and as the top folder inside the archive, which
    /// the entry lookups further down depend on.
    /// </summary>
    const string Name = "ffmpeg-" + Version + "-essentials_build";
    static string Hash(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(s));
    }
    /// <summary>
    /// Blocks the calling thread through the whole download and extraction, reporting progress only
    /// through status. Failures surface as exceptions such as HttpRequestException or
    /// InvalidDataException. On Windows it returns the full path of the verified executable.
    /// </summary>
    internal static string Ensure(string settings, Action<string> status)
    {
        // The pinned build below is for Windows; elsewhere the system's FFmpeg on PATH is used.
        if (!OperatingSystem.IsWindows())
        {
            status("FFmpeg du systeme utilise (hors Windows).");
            return "ffmpeg";
        }
        string dir = Path.Combine(settings, "Tools", "FFmpeg");
        Directory.CreateDirectory(dir);
        string archive = Path.Combine(dir, Name + ".zip");
        string exe = Path.Combine(dir, Name, "bin", "ffmpeg.exe");
        status("Verification du cache FFmpeg...");
        // The whole cached archive is re-hashed on every call, so a truncated or altered zip is
        // downloaded again instead of being used.
        if (!File.Exists(archive) || Hash(archive) != ArchiveHash)
        {
            // A fresh random suffix keeps concurrent or leftover downloads from colliding. After a
            // successful Move the temp file is gone, so the finally block only cleans up after a
            // failure.
            string temp = archive + "." + Guid.NewGuid().ToString("N") + ".download";
            try
            {
                status("Telechargement FFmpeg " + Version + " depuis GitHub...");
                using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                // The same token is passed to the body reads in the loop, so the transfer of the
                // content is bounded as well as the request.
                using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(15));
                using var response = client.GetAsync(
                    "https://github.com/GyanD/codexffmpeg/releases/download/" + Version + "/" +
                    Name + ".zip",
                    HttpCompletionOption.ResponseHeadersRead,
                    cancel.Token).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                using (var input = response.Content.ReadAsStream(cancel.Token))
                using (var output = File.Create(temp))
                {
                    byte[] buffer = new byte[128 * 1024];
                    // expected is 0 when the server sends no Content-Length, which switches the
                    // progress unit from percent to MiB.
                    long total = 0, expected = response.Content.Headers.ContentLength ?? 0;
                    int count, last = -1;
                    while ((count = input.ReadAsync(buffer.AsMemory(), cancel.Token).AsTask().GetAwaiter().GetResult()) != 0)
                    {
                        output.Write(buffer, 0, count);
                        total += count;
                        // Stops the transfer once 250,000,000 bytes have been written, before any
                        // hashing is attempted.
                        if (total > 250_000_000)
                            throw new InvalidDataException("Archive FFmpeg trop volumineuse.");
                        // With expected = 100,000,000 and total = 25,000,000 this gives 25, shown
                        // as "25 %". Without a length, total = 5,242,880 gives 5 MiB. Status is
                        // only sent when this number changes.
                        int percent = expected > 0 ? (int)(100 * total / expected) : (int)(total / 1048576);
                        if (percent != last)
                        {
                            last = percent;
                            status(expected > 0 ? "Telechargement FFmpeg : " + percent + " %" :
                                "Telechargement FFmpeg : " + percent + " Mio");
                        }
                    }
                }
                // The temp file is checked before it replaces the cached archive, so a bad
                // download never overwrites a good cache.
                if (Hash(temp) != ArchiveHash)
                    throw new InvalidDataException("SHA256 de l'archive FFmpeg incorrect.");
                File.Move(temp, archive, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        using var zip = ZipFile.OpenRead(archive);
        var entry = zip.GetEntry(Name + "/bin/ffmpeg.exe") ?? throw new InvalidDataException("FFmpeg absent de l'archive verifiee.");
        string extractedHash;
        // The hash of the entry inside the verified archive becomes the reference for the
        // installed exe, so a missing or modified ffmpeg.exe is extracted again.
        using (var s = entry.Open())
            extractedHash = Convert.ToHexString(SHA256.HashData(s));
        if (!File.Exists(exe) || Hash(exe) != extractedHash)
        {
            status("Extraction de FFmpeg verifie...");
            Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
            string temp = exe + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                // ExtractToFile without overwrite is fine here because the temp name is new on
                // every run.
                entry.ExtractToFile(temp);
                if (Hash(temp) != extractedHash) throw new InvalidDataException("FFmpeg extrait incorrect.");
                File.Move(temp, exe, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Copies only the files that sit directly in the archive's top folder. For example, Name +
        // "/README.txt" becomes "README.txt", while "bin/ffmpeg.exe" contains '/' and is skipped,
        // and the folder entry itself yields an empty name. These files are overwritten on every
        // call and are not hash-checked.
        string prefix = Name + "/";
        foreach (var file in zip.Entries)
        {
            if (!file.FullName.StartsWith(prefix, StringComparison.Ordinal)) continue;
            string relative = file.FullName[prefix.Length..];
            if (relative.Length == 0 || relative.Contains('/') || relative.Contains('\\') ||
                relative.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || relative is "." or "..")
                continue;
            file.ExtractToFile(Path.Combine(dir, Name, relative), true);
        }
        status("FFmpeg verifie : conversion locale.");
        return exe;
    }
}

internal static class Program
{
    internal const string Original = "E7AA5D22BEB8422ACCDD0C000BC92A1DD0454E2E58";

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Auto-reset event in the per-session Local namespace; a second launch sets it and exits,
        // and this process hands the handle to ConversionWindow.
        using var activation = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"Local\PixelBoarderConversionActivate");
        // Only the first process in the session gets created = true; a later one signals and
        // returns before the try, so it never calls ReleaseMutex on a mutex it does not own.
        using var mutex = new Mutex(true, @"Local\PixelBoarderConversion", out bool created);
        if (!created) { activation.Set(); return; }
        try
        {
            try
            {
                // This call throws when no runtime is installed; both that case and an empty
                // version string lead to the message box and exit.
                if (string.IsNullOrWhiteSpace(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                    throw new InvalidOperationException("WebView2 Runtime absent.");
            }
            catch (Exception failure)
            {
                MessageBox.Show("Microsoft Edge WebView2 Runtime is required. Install the Evergreen Runtime from:\n" +
                    "https://developer.microsoft.com/microsoft-edge/webview2/\n\n" + failure.Message,
                    "Pixel Boarder - WebView2", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            using var progress = new ConversionWindow(activation);
            // Runs its own message loop; the game window is created only after this one closes,
            // and only when it set LaunchRequested and a string GameContent.
            Application.Run(progress);
            if (progress.LaunchRequested && progress.GameContent is string converted)
            {
                try
                {
                    // converted becomes the folder that LocalServer serves under "Content/".
                    using var window = new PixelBoarderWindow(AppContext.BaseDirectory, converted);
                    Application.Run(window);
                }
                catch (Exception failure)
                {
                    MessageBox.Show(failure.ToString(), "Pixel Boarder - lancement",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
        finally { mutex.ReleaseMutex(); }
    }
}

internal sealed class PixelBoarderWindow : Form
{
    private readonly WebView2 view = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
    private readonly LocalServer server;
    private readonly string nativeLog = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PixelBoarder", "Pixel_Boarder_native.log");
    /// <summary>
    /// I/O and access errors are swallowed so logging never interrupts the window; lines written
    /// from server threads through NativeDiagnostic can be lost the same way.
    /// </summary>
    private void LogNative(string message)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(nativeLog)!);
            File.AppendAllText(nativeLog, DateTime.Now.ToString("s") + " " +
                message + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Must run on the UI thread; both callers make sure of this. The nativeFullscreen flag makes
    /// repeated requests for the current mode do nothing.
    /// </summary>
    private void SetNativeFullscreen(bool enabled)
    {
        LogNative("SetNativeFullscreen requested: " + enabled);
        if (nativeFullscreen == enabled) return;
        if (enabled)
        {
            savedBorder = FormBorderStyle;
            savedWindowState = WindowState;
            // The window is first set to Normal so the saved Bounds are the normal-window
            // rectangle, not the maximized one.
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            savedBounds = Bounds;
            nativeFullscreen = true;
            LogNative("Switching native window to fullscreen");
            // The border is removed before maximizing, so the maximized window is frameless.
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
        }
        else
        {
            nativeFullscreen = false;
            LogNative("Restoring native windowed mode");
            // Returning to Normal first lets the saved Bounds apply to the restored window; the
            // earlier state, such as Maximized, is then put back on top of them.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = savedBorder;
            Bounds = savedBounds;
            WindowState = savedWindowState;
        }
    }
    private bool nativeFullscreen;
    private FormBorderStyle savedBorder;
    private FormWindowState savedWindowState;
    private Rectangle savedBounds;
    private void HandleWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        LogNative("Web message source: " + e.Source);
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) ||
            !Uri.TryCreate(server.Url, UriKind.Absolute, out var expected) ||
            source.Scheme != expected.Scheme || source.Host != expected.Host ||
            source.Port != expected.Port)
        {
            LogNative("Rejected WebView2 origin: " + e.Source);
            return;
        }
        try
        {
            LogNative("WebView2 message: " + e.WebMessageAsJson);
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            // Expects an object such as {"pixelBoarderNative":"fullscreen","enabled":true}. A
            // non-string kind makes GetString throw InvalidOperationException, which is caught,
            // and a non-boolean enabled is ignored.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("pixelBoarderNative", out var kindElement))
            {
                var kind = kindElement.GetString();
                if (kind == "fullscreen" &&
                    document.RootElement.TryGetProperty("enabled", out var enabled) &&
                    enabled.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    SetNativeFullscreen(enabled.GetBoolean());
                else if (kind == "quit")
                {
                    LogNative("Quit from WebView2 message");
                    Close();
                }
            }
        }
        catch (JsonException) { }
        catch (InvalidOperationException) { }
    }

    public PixelBoarderWindow(string root, string convertedContent)
    {
        Text = "Pixel Boarder PC v1.0";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new Size(1280, 720); MinimumSize = new Size(800, 480);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.Black;
        Controls.Add(view);
        // The listener starts here, before WebView2 exists, so its Url is known when navigation
        // begins in Shown.
        server = new LocalServer(root, convertedContent);
        LogNative("Host constructed, server=" + server.Url);
        server.NativeDiagnostic = line => LogNative("HTTP: " + line);
        // Invoked on a server thread-pool thread. BeginInvoke queues the work on the UI thread
        // without waiting, so the HTTP 204 goes out at once. The InvalidOperationException catch
        // covers the handle being destroyed between the check and the call.
        server.NativeCommand = (action, enabled) =>
        {
            LogNative("HTTP native command received: " + action + " enabled=" + enabled);
            if (IsDisposed || !IsHandleCreated) { LogNative("Native command skipped: no form handle"); return; }
            try
            {
                BeginInvoke(new Action(() =>
                {
                    // The form can close before the queued delegate runs, hence the second
                    // disposal check.
                    if (IsDisposed) return;
                    if (action == "fullscreen" && enabled.HasValue)
                        SetNativeFullscreen(enabled.Value);
                    else if (action == "quit")
                    {
                        LogNative("Quit from HTTP command");
                        Close();
                    }
                }));
            }
            catch (InvalidOperationException) { }
        };
        // Initialization waits for Shown so the form handle exists. Any failure is shown in a
        // message box and the form is closed.
        Shown += async (_, _) =>
        {
            try
            {
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixelBoarder", "WebView2");
                Directory.CreateDirectory(profile);
                var options = new CoreWebView2EnvironmentOptions(
                    additionalBrowserArguments: "--autoplay-policy=no-user-gesture-required");
                var environment = await CoreWebView2Environment.CreateAsync(browserExecutableFolder: null, userDataFolder: profile, options: options);
                LogNative("WebView2 autoplay policy requested: no-user-gesture-required");
                // The form may be closed while either await is pending, so each await is followed
                // by a disposal check.
                if (IsDisposed) return;
                await view.EnsureCoreWebView2Async(environment);
                if (IsDisposed) return;
                view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                view.CoreWebView2.Settings.IsStatusBarEnabled = false;
                view.CoreWebView2.Settings.IsWebMessageEnabled = true;
                view.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                view.CoreWebView2.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(server.Url, StringComparison.Ordinal)) e.Cancel = true; };
                view.CoreWebView2.WebMessageReceived += HandleWebMessage;
                LogNative("WebView2 initialized. Starting game: " + server.Url);
                view.Source = new Uri(server.Url + "Menu_PC.html");
                view.Focus();
            }
            catch (Exception failure) { MessageBox.Show(this, failure.Message, "WebView2", MessageBoxButtons.OK, MessageBoxIcon.Error); Close(); }
        };
        // Disposing the server stops the listener, which ends its accept loop.
        FormClosed += (_, _) => server.Dispose();
    }
}

internal sealed class LocalServer : IDisposable
{
    private readonly HttpListener listener = new();
    /// <summary>
    /// Keys are zip entry names with '/' separators, looked up without regard to case, so
    /// "menu_pc.html" finds "Menu_PC.html".
    /// </summary>
    private readonly Dictionary<string, byte[]> files = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource cts = new();
    private readonly string content;
    public string Url { get; }
    public Action<string, bool?>? NativeCommand { get; set; }
    public Action<string>? NativeDiagnostic { get; set; }
    public LocalServer(string root, string convertedContent)
    {
        // The trailing separator keeps the StartsWith check in Reply from matching a sibling
        // folder such as "...ContentX".
        content = Path.GetFullPath(convertedContent) + Path.DirectorySeparatorChar;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PixelBoarder.WebCore") ??
            throw new FileNotFoundException("Code HTML intégré introuvable.");
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        foreach (var entry in archive.Entries)
            if (!entry.FullName.EndsWith('/'))
            {
                using var input = entry.Open();
                using var output = new MemoryStream();
                input.CopyTo(output); files[entry.FullName] = output.ToArray();
            }
        // Both pages must be in the embedded zip, or construction fails before the port is opened.
        if (!files.ContainsKey("Menu_PC.html") || !files.ContainsKey("Props_3D_V153.html"))
            throw new InvalidDataException("Les pages du jeu manquent dans l'EXE.");
        // Fixed loopback port; if it is already taken, Start throws and the exception reaches the
        // launch message box in Main.
        Url = "http://127.0.0.1:43185/"; listener.Prefixes.Add(Url); listener.Start();
        _ = Task.Run(RunAsync);
    }
    private async Task RunAsync()
    {
        // Stopping or closing the listener makes GetContextAsync throw, which ends the loop. Each
        // request gets its own task so a slow file copy does not hold up accepting.
        while (listener.IsListening && !cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try {
                ctx = await listener.GetContextAsync();
            }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            _ = Task.Run(() => Reply(ctx));
        }
    }
    /// <summary>
    /// Every path ends in the finally Close, which sends the response. Errors become 500, unless
    /// output has already begun and setting the status throws.
    /// </summary>
    private void Reply(HttpListenerContext ctx)
    {
        try
        {
            var request = ctx.Request;
            if (request.Url?.AbsolutePath == "/__native__/fullscreen" ||
                request.Url?.AbsolutePath == "/__native__/quit")
            {
                NativeDiagnostic?.Invoke("Request " + request.HttpMethod + " " + request.RawUrl +
                    " Origin=" + request.Headers["Origin"]);
                if (request.HttpMethod != "POST" ||
                    request.Headers["X-Pixel-Boarder-Action"] != "1" ||
                    request.Headers["Origin"] is string origin &&
                    !string.Equals(origin.TrimEnd('/') + '/', Url, StringComparison.OrdinalIgnoreCase))
                {
                    NativeDiagnostic?.Invoke("Rejected with 403");
                    ctx.Response.StatusCode = 403;
                    return;
                }
                string action = request.Url!.AbsolutePath.EndsWith("/quit",
                    StringComparison.Ordinal) ? "quit" : "fullscreen";
                // Only enabled=1 turns fullscreen on; a missing value or any other value means
                // false, and quit carries null.
                bool? enabled = action == "fullscreen"
                    ? request.QueryString["enabled"] == "1" : null;
                NativeCommand?.Invoke(action, enabled);
                ctx.Response.StatusCode = 204;
                return;
            }
            if (request.HttpMethod is not ("GET" or "HEAD")) { ctx.Response.StatusCode = 405; return; }
            // For example, "/Content/a%20b.png" becomes "Content/a b.png"; an empty path falls
            // back to the menu page.
            string requested = Uri.UnescapeDataString(request.Url?.AbsolutePath.TrimStart('/') ?? "");
            requested = requested.Replace('\\', '/');
            if (requested.Length == 0) requested = "Menu_PC.html";
            if (requested.StartsWith("Content/", StringComparison.OrdinalIgnoreCase))
            {
                // requested[8..] drops the 8-character "Content/" prefix. GetFullPath collapses
                // ".." segments, so a path that leaves the content folder fails the StartsWith
                // check and gets a 404.
                string path = Path.GetFullPath(Path.Combine(content,
                    RuntimeContent.Map(requested[8..]).Replace('/', Path.DirectorySeparatorChar)));
                if (!path.StartsWith(content, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                { NativeDiagnostic?.Invoke("404 Content: " + requested); ctx.Response.StatusCode = 404; return; }
                ctx.Response.ContentType = Mime(path);
                using var input = File.OpenRead(path);
                // The length is set before the body; for HEAD only headers are sent.
                ctx.Response.ContentLength64 = input.Length;
                if (request.HttpMethod == "GET") input.CopyTo(ctx.Response.OutputStream);
                return;
            }
            // Embedded pages are served with no-cache, while Content/ files get no Cache-Control
            // header.
            if (!files.TryGetValue(requested, out var bytes)) { ctx.Response.StatusCode = 404; return; }
            ctx.Response.ContentType = Mime(requested);
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.Headers["Cache-Control"] = "no-cache";
            if (request.HttpMethod == "GET") ctx.Response.OutputStream.Write(bytes);
        }
        catch { try { ctx.Response.StatusCode = 500; } catch { } }
        finally { try { ctx.Response.Close(); } catch { } }
    }
    /// <summary>
    /// Matched on the lowercased extension; unknown types fall back to application/octet-stream.
    /// </summary>
    private static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8", ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8",
        ".json" => "application/json", ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".ogg" => "audio/ogg",
        ".wav" => "audio/wav", ".mp3" => "audio/mpeg", ".webp" => "image/webp", _ => "application/octet-stream"
    };
    /// <summary>
    /// Cancelling first makes the accept loop exit once GetContextAsync fails after Stop; requests
    /// already handed to Reply may still finish.
    /// </summary>
    public void Dispose() { cts.Cancel(); try { listener.Stop(); listener.Close(); } catch { } cts.Dispose(); }
}
