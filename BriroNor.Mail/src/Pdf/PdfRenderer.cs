using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace BriroNor.Mail.Pdf;

// Renders HTML to PDF through a real web browser (Microsoft Edge or Chrome): the browser lays the page out and
// prints it. A browser that cannot be found is reported plainly.
//
// A PdfRenderer keeps one browser process with N tabs (targets), so a burst of completions pays one browser
// start-up instead of N. On every tab scripts are disabled and every request is intercepted: the page itself is
// answered from memory, pictures get a blank placeholder and anything else is answered "blocked by client".
// Remote http/https content is the single exception, and only when the caller asks for it.
public sealed class PdfRenderer : IAsyncDisposable
{
    // The origin under which pages are served; the page request is answered from memory.
    const string PageOrigin = "https://print.brironor.invalid/";
    const double MarginInches = 0.4;

    // Blocked pictures are answered with a transparent 1x1 GIF.
    const string BlankGif = "R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7";

    readonly Process _browser;
    readonly string _profileDir;
    readonly DevToolsConnection _cdp;
    readonly Channel<Tab> _idle = Channel.CreateUnbounded<Tab>();
    readonly Dictionary<string, Tab> _bySession = new();   // sessionId -> tab, for routing Fetch/Page events
    readonly IDisposable? _job;
    int _pageCounter;

    public int Tabs { get; }

    PdfRenderer(Process browser, string profileDir, DevToolsConnection cdp, IDisposable? job, int tabs)
    {
        _browser = browser;
        _profileDir = profileDir;
        _cdp = cdp;
        _job = job;
        Tabs = tabs;
        _cdp.OnEvent = OnEvent;
    }

    // Microsoft Edge, then Google Chrome. The default install locations are checked first, then the App Paths
    // registry entries.
    public static string? FindBrowser()
    {
        var programFiles = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        }.Where(r => !string.IsNullOrEmpty(r)).Distinct();

        var relative = new[]
        {
            @"Microsoft\Edge\Application\msedge.exe",
            @"Google\Chrome\Application\chrome.exe"
        };

        // Edge is preferred. Every root is searched for msedge.exe before any root is searched for
        // chrome.exe.
        foreach (var rel in relative)
            foreach (var root in programFiles)
            {
                var candidate = Path.Combine(root, rel);
                if (File.Exists(candidate)) return candidate;
            }

        if (OperatingSystem.IsWindows())
        {
            foreach (var exe in new[] { "msedge.exe", "chrome.exe" })
                foreach (var key in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
                {
                    using var sub = key.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                    // App Paths values may be quoted, so the quotes are stripped both for the
                    // existence check and for the returned path.
                    if (sub?.GetValue(null) is string registered && File.Exists(registered.Trim('"'))) return registered.Trim('"');
                }
        }

        return null;
    }

    public static async Task<PdfRenderer> StartAsync(int tabs = 4, string? browserPath = null, CancellationToken ct = default)
    {
        browserPath ??= FindBrowser() ?? throw new DevToolsException(
            "Microsoft Edge was not found. It is needed to create the PDF files; install it from microsoft.com/edge.", connectionLost: false);
        // Between 1 and 16 tabs. A value of 0 or less still opens one tab.
        tabs = Math.Clamp(tabs, 1, 16);

        // A throwaway profile: reliable remote debugging, and nothing of the user's own browsing state is touched.
        var profileDir = Path.Combine(Path.GetTempPath(), "BriroNorPdf-" + Guid.NewGuid().ToString("N")[..12]);
        Directory.CreateDirectory(profileDir);

        var psi = new ProcessStartInfo(browserPath) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[]
        {
            "--headless=new",
            // Port 0: the browser chooses a free one and writes it (with the endpoint) to DevToolsActivePort.
            "--remote-debugging-port=0",
            // Newer Chrome/Edge versions refuse WebSocket debugger connections without it.
            "--remote-allow-origins=*",
            "--user-data-dir=" + profileDir,
            "--no-first-run", "--no-default-browser-check", "--disable-extensions",
            "--disable-sync", "--disable-default-apps", "--disable-background-networking",
            "--disable-component-update", "--disable-client-side-phishing-detection",
            // Keep the odd network call an update check or a built-in page might make to a minimum.
            "--disable-features=Translate,msEdgeShopping,msEdgeCollections,EdgeDiscover,msUndersideButton",
            "--mute-audio", "--hide-scrollbars", "--no-pings",
            "about:blank"
        })
            psi.ArgumentList.Add(arg);

        Process browser;
        try { browser = Process.Start(psi) ?? throw new DevToolsException("Microsoft Edge could not be started.", connectionLost: false); }
        catch (System.ComponentModel.Win32Exception ex) { throw new DevToolsException("Microsoft Edge could not be started: " + ex.Message, false); }

        // The job may be null, in which case the browser is not tied to this process's lifetime.
        // It is then cleaned up only by Stop.
        var job = KillOnExitJob.TryAssign(browser);
        DevToolsConnection? cdp = null;
        try
        {
            var endpoint = await ReadEndpointAsync(profileDir, browser, ct).ConfigureAwait(false);
            cdp = await DevToolsConnection.ConnectAsync(endpoint, ct).ConfigureAwait(false);
            var renderer = new PdfRenderer(browser, profileDir, cdp, job, tabs);
            for (int i = 0; i < tabs; i++) await renderer.OpenTabAsync(ct).ConfigureAwait(false);
            return renderer;
        }
        catch
        {
            if (cdp is not null) await cdp.DisposeAsync().ConfigureAwait(false);
            Stop(browser);
            job?.Dispose();
            DeleteProfile(profileDir);
            throw;
        }
    }

    // DevToolsActivePort file: the first line is the port, the second the endpoint path.
    static async Task<Uri> ReadEndpointAsync(string profileDir, Process browser, CancellationToken ct)
    {
        var file = Path.Combine(profileDir, "DevToolsActivePort");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // A browser that exits early, for example because another instance took over, fails at
            // once rather than after the full 30 s.
            if (browser.HasExited) throw new DevToolsException("Microsoft Edge closed right after starting.", false);

            try
            {
                if (File.Exists(file))
                {
                    var lines = (await File.ReadAllTextAsync(file, ct).ConfigureAwait(false))
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    // Both lines must be present and the port must parse. A file that is only
                    // partly written is read again on the next 50 ms round until the 30 s
                    // deadline.
                    if (lines.Length >= 2 && int.TryParse(lines[0], out var port))
                        return new Uri($"ws://127.0.0.1:{port}{lines[1]}");
                }
            }
            catch (IOException) { /* still being written */ }

            await Task.Delay(50, ct).ConfigureAwait(false);
        }
        throw new DevToolsException("Microsoft Edge did not start in time.", connectionLost: false);
    }

    // Creates a page, takes it over (flattened session), seals it and returns it to the pool.
    async Task OpenTabAsync(CancellationToken ct)
    {
        // New tabs are created on about:blank. Real content only arrives through Page.navigate
        // once interception is on.
        var created = await _cdp.SendAsync("Target.createTarget", new JsonObject { ["url"] = "about:blank" }, null, ct).ConfigureAwait(false);
        var targetId = created["targetId"]!.GetValue<string>();
        var attached = await _cdp.SendAsync("Target.attachToTarget", new JsonObject { ["targetId"] = targetId, ["flatten"] = true }, null, ct).ConfigureAwait(false);

        var tab = new Tab(targetId, attached["sessionId"]!.GetValue<string>());
        // The session is registered before Page.enable and Fetch.enable. Events for this tab,
        // including the first paused request, can then be routed as soon as they start.
        lock (_bySession) _bySession[tab.SessionId] = tab;
        var session = tab.SessionId;

        await _cdp.SendAsync("Page.enable", null, session, ct).ConfigureAwait(false);

        // Scripts are disabled outright.
        await _cdp.SendAsync("Emulation.setScriptExecutionDisabled", new JsonObject { ["value"] = true }, session, ct).ConfigureAwait(false);

        // Every request leaving the page is intercepted; decisions happen in OnEvent.
        await _cdp.SendAsync("Fetch.enable", new JsonObject
        {
            ["patterns"] = new JsonArray(new JsonObject { ["urlPattern"] = "*", ["requestStage"] = "Request" })
        }, session, ct).ConfigureAwait(false);

        // The tab joins the pool only once it is fully sealed. A render can never pick up a tab
        // with scripts or requests still open.
        _idle.Writer.TryWrite(tab);
    }

    // Events of all tabs arrive on the read loop: request decisions and the "the page has loaded" signal.
    void OnEvent(string method, JsonObject p, string? sessionId)
    {
        Tab? tab;
        // Events without a session, or for a session that is not one of the pool's tabs, are
        // ignored.
        lock (_bySession) _bySession.TryGetValue(sessionId ?? "", out tab);
        if (tab is null) return;

        switch (method)
        {
            case "Fetch.requestPaused":
            {
                var requestId = p["requestId"]!.GetValue<string>();
                var url = p["request"]?["url"]?.GetValue<string>() ?? "";

                // The page itself.
                if (url == tab.Url && tab.Html is { } html)
                {
                    _cdp.Post("Fetch.fulfillRequest", new JsonObject
                    {
                        ["requestId"] = requestId,
                        ["responseCode"] = 200,
                        ["responseHeaders"] = new JsonArray(
                            new JsonObject { ["name"] = "Content-Type", ["value"] = "text/html; charset=utf-8" },
                            // Belt and braces on top of the disabled scripts: nothing of the kind may load or run.
                            new JsonObject { ["name"] = "Content-Security-Policy", ["value"] = "script-src 'none'; object-src 'none'; frame-src 'none'; form-action 'none'" }),
                        ["body"] = Convert.ToBase64String(html)
                    }, tab.SessionId);
                    return;
                }

                // Remote content: allowed only when loading it was asked for, and then only over http/https.
                if (tab.AllowRemote && (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    && !url.StartsWith(PageOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    _cdp.Post("Fetch.continueRequest", new JsonObject { ["requestId"] = requestId }, tab.SessionId);
                    return;
                }

                // Other pictures are answered with a blank 1x1 GIF, without any network at all.
                if (p["resourceType"]?.GetValue<string>() == "Image")
                {
                    _cdp.Post("Fetch.fulfillRequest", new JsonObject
                    {
                        ["requestId"] = requestId,
                        ["responseCode"] = 200,
                        ["responseHeaders"] = new JsonArray(new JsonObject { ["name"] = "Content-Type", ["value"] = "image/gif" }),
                        ["body"] = BlankGif
                    }, tab.SessionId);
                    return;
                }

                // Whatever is left (stylesheets, fonts, other schemes, remote content when not
                // allowed) must still be answered. Otherwise the paused request would stall the
                // page load.
                _cdp.Post("Fetch.failRequest", new JsonObject { ["requestId"] = requestId, ["errorReason"] = "BlockedByClient" }, tab.SessionId);
                return;
            }

            case "Page.loadEventFired":
                tab.Loaded.TrySetResult();
                break;
        }
    }

    // Renders one page and returns its PDF bytes. A page is rendered alone on its tab (tabs are pooled), so two
    // renders running at the same time - one per worker - each get a tab of their own.
    public async Task<byte[]> RenderAsync(string html, PdfPageOptions? options = null, CancellationToken ct = default)
    {
        options ??= new PdfPageOptions();
        // When all tabs are busy, this waits until one is returned or ct is cancelled.
        var tab = await _idle.Reader.ReadAsync(ct).ConfigureAwait(false);
        try
        {
            return await RenderOnTabAsync(tab, html, options, ct).ConfigureAwait(false);
        }
        finally
        {
            // The page is cleared before the tab goes back to the pool. Any request that straggles
            // in afterwards no longer matches and falls through to the blocking rules.
            tab.Html = null;
            tab.Url = null;
            _idle.Writer.TryWrite(tab);
        }
    }

    async Task<byte[]> RenderOnTabAsync(Tab tab, string html, PdfPageOptions options, CancellationToken ct)
    {
        var session = tab.SessionId;

        // The layout width is set before navigating, so the page lays out at the printed content width.
        double paperW = options.Paper == PaperSize.Letter ? 8.5 : 8.27, paperH = options.Paper == PaperSize.Letter ? 11 : 11.69;
        double contentWidthIn = paperW - 2 * MarginInches;
        // 96 CSS pixels per inch. Letter gives 7.7 * 96 = 739.2, so 739 px. Only the width matters
        // for layout; the height of 1000 is a nominal viewport.
        int layoutPx = (int)Math.Round(contentWidthIn * 96);
        await _cdp.SendAsync("Emulation.setDeviceMetricsOverride", new JsonObject
        {
            ["width"] = layoutPx,
            ["height"] = 1000,
            ["deviceScaleFactor"] = 1,
            ["mobile"] = false
        }, session, ct).ConfigureAwait(false);

        // These four fields are set before Page.navigate. The first Fetch.requestPaused for the
        // page can arrive on the read loop as soon as navigation starts, and OnEvent must already
        // see the new URL, body and remote rule.
        tab.AllowRemote = options.LoadRemoteContent;
        tab.Html = Encoding.UTF8.GetBytes(html);
        // Each render gets a fresh URL. OnEvent serves the body only for an exact match with
        // tab.Url, so a late request for an earlier page on this tab can never receive the new
        // HTML.
        tab.Url = PageOrigin + Interlocked.Increment(ref _pageCounter) + ".html";
        // Loaded is replaced before navigating, so this render's load event is never lost. It also
        // means the completed source of the previous render is never awaited by mistake.
        tab.Loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        var navigated = await _cdp.SendAsync("Page.navigate", new JsonObject { ["url"] = tab.Url }, session, ct).ConfigureAwait(false);
        var errorText = navigated["errorText"]?.GetValue<string>();
        // errorText is set when navigation itself fails. In that case no load event would come, so
        // the render fails straight away instead of waiting out the budget.
        if (!string.IsNullOrEmpty(errorText)) throw new DevToolsException("The page could not be opened: " + errorText, false);

        // The load event is waited for, bounded: longer when remote content may load.
        var loadBudget = TimeSpan.FromSeconds(options.LoadRemoteContent ? 20 : 10);
        // WhenAny does not throw on timeout. If the load event never fires within the budget, the
        // page is still printed as far as it got. Only cancellation is turned into an exception,
        // on the next line.
        await Task.WhenAny(tab.Loaded.Task, Task.Delay(loadBudget, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // A page wider than the content width is scaled down so it still fits across the paper.
        double scale = 1.0;
        var metrics = await _cdp.SendAsync("Page.getLayoutMetrics", null, session, ct).ConfigureAwait(false);
        // cssContentSize is used when present; otherwise contentSize is used. A missing size
        // leaves the scale at 1.
        var size = metrics["cssContentSize"] ?? metrics["contentSize"];
        // A 2 px slack keeps rounding from triggering a shrink. On A4 the layout is (8.27 - 0.8) *
        // 96 = 717.12, so 717 px. A 1434 px wide document prints at scale 0.5. A 3000 px one would
        // need 0.239, but it is held at the 0.3 floor and may still overflow.
        if (size?["width"]?.GetValue<double>() is { } docWidth && docWidth > layoutPx + 2)
            scale = Math.Max(0.3, layoutPx / docWidth);

        var printed = await _cdp.SendAsync("Page.printToPDF", new JsonObject
        {
            ["printBackground"] = true,
            ["paperWidth"] = paperW,
            ["paperHeight"] = paperH,
            ["marginTop"] = MarginInches, ["marginBottom"] = MarginInches,
            ["marginLeft"] = MarginInches, ["marginRight"] = MarginInches,
            ["scale"] = Math.Round(scale, 3),
            // The paper size given here wins over any CSS @page size.
            ["preferCSSPageSize"] = false
        }, session, ct).ConfigureAwait(false);

        // printToPDF returns the document base64-encoded in "data".
        return Convert.FromBase64String(printed["data"]!.GetValue<string>());
    }

    public async ValueTask DisposeAsync()
    {
        // A polite close is tried first, bounded to 3 s, with any failure ignored. The process is
        // then given 5 s to exit before Stop kills the whole tree.
        try { await _cdp.SendAsync("Browser.close", null, null, default).WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
        await _cdp.DisposeAsync().ConfigureAwait(false);

        try { await _browser.WaitForExitAsync(default).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (TimeoutException) { }
        // Stop runs even after a clean exit, because it also disposes the Process object.
        Stop(_browser);
        _job?.Dispose();
        // The profile is deleted last, after the browser is gone and no longer holds its files.
        DeleteProfile(_profileDir);
    }

    static void Stop(Process browser)
    {
        try { if (!browser.HasExited) browser.Kill(entireProcessTree: true); }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        browser.Dispose();
    }

    static void DeleteProfile(string dir)
    {
        // The browser may hold files for a moment after it exits: a few quiet attempts, then leave it behind.
        for (int i = 0; i < 10 && Directory.Exists(dir); i++)
        {
            // The loop runs at most 10 times, about 2 s of waiting in all. A directory that still
            // cannot be deleted is left in the temp folder.
            try { Directory.Delete(dir, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Thread.Sleep(200); }
        }
    }

    sealed class Tab
    {
        public Tab(string targetId, string sessionId)
        {
            TargetId = targetId;
            SessionId = sessionId;
            Loaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string TargetId { get; }
        public string SessionId { get; }
        /// <summary>
        /// These fields are written on the render path and read on the event read loop, hence
        /// volatile.
        /// </summary>
        public volatile string? Url;
        public volatile byte[]? Html;
        public volatile bool AllowRemote;
        public TaskCompletionSource Loaded;
    }
}
