// Stand-in for the Microsoft.Web.WebView2 Core types that src/Program.cs calls, compiled where the
// build does not run on Windows: the WebView2 runtime is a browser that does not exist there. It
// renders no HTML and runs no script; see WebView2.cs for what the control shows instead.
namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) =>
        AdditionalBrowserArguments = additionalBrowserArguments;

    public string? AdditionalBrowserArguments { get; set; }
}

public sealed class CoreWebView2Environment
{
    private CoreWebView2Environment() { }

    public static string GetAvailableBrowserVersionString() => "0.0 (stand-in, no browser)";

    public static Task<CoreWebView2Environment> CreateAsync(
        string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null) =>
        Task.FromResult(new CoreWebView2Environment());
}

public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
}

public sealed class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; } = "";
    public string WebMessageAsJson { get; } = "null";
}

public sealed class CoreWebView2
{
    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;

    // Never raised: the stand-in opens no window and runs no script.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived { add { } remove { } }

    /// <summary>Raises NavigationStarting and tells whether no handler cancelled it.</summary>
    internal bool StartNavigation(string uri)
    {
        var args = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, args);
        return !args.Cancel;
    }
}
