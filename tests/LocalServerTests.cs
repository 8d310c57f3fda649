/*
 * Starts LocalServer on its fixed loopback port and checks which requests it answers. It also
 * starts a PixelBoarderWindow that loads its menu page through that server and obeys the
 * fullscreen and quit commands posted back to it. Native commands are POSTs under __native__/ that
 * need the action header and, when an Origin is sent, the server's own origin.
 */
using System.Net;
using System.Net.Http;
using Microsoft.Web.WebView2.WinForms;

namespace PixelBoarderStandalone.Tests;

public class LocalServerTests
{
    private const string Url = "http://127.0.0.1:43185/";
    /// <summary>
    /// Each call uses a fresh client that is disposed on return, so the body is buffered first to
    /// stay readable afterwards; the action header is sent unless action is false.
    /// </summary>
    private static async Task<HttpResponseMessage> Send(HttpMethod method, string path, string? origin = null, bool action = true)
    {
        using var client = new HttpClient();
        var request = new HttpRequestMessage(method, Url + path);
        if (action) request.Headers.Add("X-Pixel-Boarder-Action", "1");
        if (origin is not null) request.Headers.Add("Origin", origin);
        var response = await client.SendAsync(request);
        await response.Content.LoadIntoBufferAsync();
        return response;
    }

    private static async Task<HttpStatusCode> Status(HttpMethod method, string path, string? origin = null, bool action = true) =>
        (await Send(method, path, origin, action)).StatusCode;

    private static string Content()
    {
        var folder = Made.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "Content", "Songs"));
        // Twelve bytes, the Content-Length that the HEAD request expects.
        File.WriteAllText(Path.Combine(folder, "Content", "Songs", "Byzanite_Summer_Chip.ogg"), "OggS chanson");
        // Placed one level above Content, so any path that escapes Content would reach it.
        File.WriteAllText(Path.Combine(folder, "secret.txt"), "secret");
        return Path.Combine(folder, "Content");
    }

    [Fact]
    public async Task LocalServerServesEmbeddedPagesAndMappedContent()
    {
        var commands = new List<string>();
        using (new LocalServer(AppContext.BaseDirectory, Content()) { NativeCommand = (a, e) => commands.Add($"{a} {e}") })
        {
            foreach (var page in new[] { "", "Menu_PC.html" })
            {
                var response = await Send(HttpMethod.Get, page);
                Assert.Equal("text/html; charset=utf-8", response.Content.Headers.ContentType!.ToString());
                Assert.Contains("Content/Generated/runtime316.js", await response.Content.ReadAsStringAsync());
            }
            // Songs are reached by a number rather than by name: 2.ogg returns the one song file
            // written.
            Assert.Equal("OggS chanson", await (await Send(HttpMethod.Get, "Content/Songs/2.ogg")).Content.ReadAsStringAsync());
            var head = await Send(HttpMethod.Head, "Content/Songs/2.ogg");
            Assert.Equal((HttpStatusCode.OK, 12L, 0), (head.StatusCode, head.Content.Headers.ContentLength ?? -1, (await head.Content.ReadAsByteArrayAsync()).Length));

            // An encoded ../ must not reach secret.txt outside Content.
            Assert.Equal(HttpStatusCode.NotFound, await Status(HttpMethod.Get, "Content/..%2Fsecret.txt"));
            Assert.Equal(HttpStatusCode.MethodNotAllowed, await Status(HttpMethod.Post, "Menu_PC.html"));
            Assert.Equal(HttpStatusCode.Forbidden, await Status(HttpMethod.Post, "__native__/quit", action: false));
            Assert.Equal(HttpStatusCode.Forbidden, await Status(HttpMethod.Post, "__native__/quit", "http://example.test"));
            // Neither refused request reached NativeCommand.
            Assert.Empty(commands);
            Assert.Equal(HttpStatusCode.NoContent, await Status(HttpMethod.Post, "__native__/fullscreen?enabled=1", "http://127.0.0.1:43185"));
            Assert.Equal(HttpStatusCode.NoContent, await Status(HttpMethod.Post, "__native__/quit"));
        }
        // Checked after the using block: fullscreen passes True, and quit passes a second argument
        // that prints as empty.
        Assert.Equal(["fullscreen True", "quit "], commands);
    }

    [Fact]
    public async Task GameWindowFollowsTheNativeCommandsOfItsServer()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Made.Folder());
        var window = Made.Show(() => new PixelBoarderWindow(AppContext.BaseDirectory, Content()));
        // The WebView2's first child is the label in which it shows the loaded address, the HTTP
        // status and the page title.
        var page = Made.On(window, () => window.Controls.OfType<WebView2>().Single().Controls[0]);
        Made.Until(() => Made.On(window, () => page.Text).Contains("HTTP 200"), 30);
        Assert.Contains(Url + "Menu_PC.html", Made.On(window, () => page.Text));
        var bounds = Made.On(window, () => window.Bounds);

        Assert.Equal(HttpStatusCode.NoContent, await Status(HttpMethod.Post, "__native__/fullscreen?enabled=1"));
        // Without a window manager under Xvfb, Mono reports no maximized state, so only the
        // border is seen to change here.
        Made.Until(() => Made.On(window, () => window.FormBorderStyle == FormBorderStyle.None), 10);
        await Send(HttpMethod.Post, "__native__/fullscreen?enabled=0");
        Made.Until(() => Made.On(window, () => window.FormBorderStyle == FormBorderStyle.Sizable), 10);
        // Leaving fullscreen must restore the exact bounds that the window had before.
        Assert.Equal(bounds, Made.On(window, () => window.Bounds));

        await Send(HttpMethod.Post, "__native__/quit");
        Made.Until(() => window.IsDisposed, 10);
        // Once the window is gone, its server no longer accepts connections.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => Send(HttpMethod.Get, "Menu_PC.html"));
    }
}
