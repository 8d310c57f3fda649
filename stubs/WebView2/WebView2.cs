// Stand-in for the Microsoft.Web.WebView2 WinForms control, compiled where the build does not run
// on Windows. It renders no HTML: setting Source fetches the address with HttpClient and shows the
// address, the HTTP status and the page's title, so a look at the window tells whether the local
// server answered.
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly Label page = new() { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter };
    private Uri? source;

    public WebView2() => Controls.Add(page);

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2();
        return Task.CompletedTask;
    }

    public Uri? Source
    {
        get => source;
        set
        {
            source = value;
            if (value is not null && CoreWebView2?.StartNavigation(value.ToString()) != false) _ = ShowAsync(value);
        }
    }

    private async Task ShowAsync(Uri address)
    {
        string text;
        try
        {
            using var client = new HttpClient();
            using var response = await client.GetAsync(address);
            var html = await response.Content.ReadAsStringAsync();
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value;
            text = $"{address}\nHTTP {(int)response.StatusCode} {response.ReasonPhrase}\n{title}";
        }
        catch (HttpRequestException failure)
        {
            text = $"{address}\n{failure.Message}";
        }
        if (!IsDisposed) page.Text = text;
    }
}
