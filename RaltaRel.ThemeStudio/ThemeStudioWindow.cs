/*
 * Hosts a WebView2 page served from a local folder under a virtual host and acts as its bridge.
 * The page posts JSON commands; Message parses them, tracks the current workspace and whether it
 * is unsaved, runs local project operations through Call or forwards server requests to the
 * injected delegate, and answers through Reply by requestId. Access is time-limited: the timer and
 * each incoming message compare the clock with validUntil, and Revoke saves a recovery copy of
 * unsaved work before closing. Verify mode uses QA fixture folders, disables server calls and file
 * dialogs, and runs a scripted check that writes its results and closes the window.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using RaltaRel.Launcher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace RaltaRel.ThemeStudio;

public sealed class ThemeStudioWindow : Window
{
    /// <summary>
    /// Navigation and messages are accepted only from exactly Origin + "index.html"; its host is
    /// the first folder mapping set up in Initialize.
    /// </summary>
    private const string Origin = "https://studio.raltarel.local/";
    private readonly bool verify;
    private readonly string? applicationDirectory;
    private readonly Microsoft.Web.WebView2.Wpf.WebView2 web = new();
    /// <summary>
    /// Polls the expiry every three seconds, so the window closes within about that long after
    /// validUntil passes, even if the page sends nothing.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Completed by the Closed handler; RunContinuationsAsynchronously keeps awaiters of Finished
    /// from running inline inside that handler.
    /// </summary>
    private readonly TaskCompletionSource finished =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelled on close, which aborts any server call still waiting on its token.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Last workspace known to the host; Revoke writes this one to the recovery folder.
    /// </summary>
    private StudioWorkspace? project;
    private readonly Func<JsonElement, CancellationToken, Task<JsonElement>>? server;
    private readonly StudioProjects projects;
    /// <summary>
    /// True while a server request is in flight; Message rejects a second one instead of queueing
    /// it.
    /// </summary>
    private bool working;
    /// <summary>
    /// Unix seconds; access ends once the current time reaches this value, and Renew can move it.
    /// </summary>
    private long validUntil;
    /// <summary>
    /// Set after the first successful navigation; State posts nothing before then.
    /// </summary>
    private bool ready;
    /// <summary>
    /// Set by the Closed handler; async continuations check it so they stop once the window has
    /// closed.
    /// </summary>
    private bool closed;
    /// <summary>
    /// True from a project.change until the next save, open, create or import; it drives the close
    /// prompt and the recovery snapshot.
    /// </summary>
    private bool dirty;
    /// <summary>
    /// Set when access ends or startup fails, so ConfirmClose closes without asking and Message
    /// ignores further input.
    /// </summary>
    private bool revoked;
    private bool fullscreen;
    private WindowState previousState;
    private WindowStyle previousStyle;

    public ThemeStudioWindow(
        long validUntil,
        bool verify = false,
        string? applicationDirectory = null,
        Func<JsonElement, CancellationToken, Task<JsonElement>>? server = null)
    {
        this.validUntil = validUntil;
        this.verify = verify;
        this.applicationDirectory = applicationDirectory;
        this.server = server;
        // In verify mode projects live in a fixture folder under the QA output directory, or the
        // temp folder when that variable is unset, so checks never touch the real project store.
        projects = new StudioProjects(verify
            ? Path.Combine(
                Environment.GetEnvironmentVariable("RALTAREL_LAUNCHER_QA_OUTPUT")
                ?? Path.GetTempPath(),
                "studio-projects-fixture")
            : StudioProjects.DefaultRoot);
        Title = "DAVE Theme Studio";
        Width = 1440; Height = 900; MinWidth = 1024; MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = System.Windows.Media.Brushes.Black;
        Content = web;
        Loaded += Initialize;
        Closing += ConfirmClose;
        // closed is set first so pending async work sees it, then the timer and pending server
        // calls stop before the WebView is disposed and Finished completes.
        Closed += (_, _) => {
            closed = true; timer.Stop(); lifetime.Cancel(); web.Dispose();
            finished.TrySetResult();
        };
        timer.Tick += (_, _) => {
            // QA mode uses a disconnected local fixture and must
            // not inherit the real launcher entitlement expiry.
            if (!verify
                && DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    >= this.validUntil)
            {
                Revoke();
            }
        };
        timer.Start();
    }

    public Task Finished => finished.Task;
    public void Renew(long until) => validUntil = until;
    /// <summary>
    /// Marks the window revoked, writes unsaved work to a uniquely named JSON file in the recovery
    /// folder, then closes without the unsaved-changes prompt; write failures are swallowed so the
    /// window closes regardless.
    /// </summary>
    public void Revoke()
    {
        revoked = true;
        if (dirty && project is not null)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RaltaRel", "ThemeStudio", "Recovery");
            try
            {
                Directory.CreateDirectory(folder);
                // The name joins a UTC timestamp to the second with a 32-hex-digit GUID, so two
                // snapshots in the same second get different names.
                File.WriteAllText(
                    Path.Combine(
                        folder,
                        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-"
                        + Guid.NewGuid().ToString("N") + ".json"),
                    project.Serialize());
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (InvalidDataException) { }
        }
        Close();
    }

    /// <summary>
    /// Runs on Loaded: creates the WebView2 environment, locks down the browser, maps the frontend
    /// folders, wires events and navigates to the entry page; any failure shows a message and
    /// closes the window.
    /// </summary>
    private async void Initialize(object sender, RoutedEventArgs e)
    {
        try
        {
            var data = verify
                ? Path.Combine(
                    Environment.GetEnvironmentVariable("RALTAREL_LAUNCHER_QA_OUTPUT")
                    ?? Path.GetTempPath(),
                    "studio-webview-fixture")
                : Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RaltaRel", "ThemeStudio", "WebView");
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: data);
            await web.EnsureCoreWebView2Async(environment);
            // The window may have closed during the two awaits, and the Closed handler has then
            // already disposed the control.
            if (closed) return;
            var c = web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = false;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            // Permission requests, popups and downloads are all refused, and navigation is allowed
            // only to the entry page's exact URI, so the page stays on the local frontend.
            c.PermissionRequested += (_, args) =>
                args.State = CoreWebView2PermissionState.Deny;
            c.NewWindowRequested += (_, args) => args.Handled = true;
            c.DownloadStarting += (_, args) => args.Cancel = true;
            c.NavigationStarting += (_, args) =>
            {
                if (args.Uri != Origin + "index.html") args.Cancel = true;
            };
            c.ContainsFullScreenElementChanged += (_, _) =>
                SetFullscreen(c.ContainsFullScreenElement);
            c.SetVirtualHostNameToFolderMapping(
                "studio.raltarel.local",
                Path.Combine(applicationDirectory ?? AppContext.BaseDirectory, "ThemeStudioFrontend"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            // Preview files get their own host name, separate from the studio origin that Message
            // accepts messages from.
            c.SetVirtualHostNameToFolderMapping(
                "studio-preview.raltarel.local",
                Path.Combine(applicationDirectory ?? AppContext.BaseDirectory, "ThemeStudioFrontend", "preview"),
                CoreWebView2HostResourceAccessKind.DenyCors);
            c.WebMessageReceived += Message;
            // Only a successful navigation marks the page ready; in verify mode the scripted check
            // then starts.
            c.NavigationCompleted += async (_, args) =>
            {
                if (!args.IsSuccess || closed) return;
                ready = true;
                State("Votre atelier est prêt.");
                if (verify) await VerifyAsync();
            };
            c.Navigate(Origin + "index.html");
        }
        catch (Exception)
        {
            if (!closed)
            {
                MessageBox.Show(
                    this,
                    "L’atelier n’a pas pu démarrer. Vérifiez WebView2.",
                    "Theme Studio");
                // Marked revoked so ConfirmClose does not ask about unsaved work during this
                // close.
                revoked = true;
                Close();
            }
        }
    }
    /// <summary>
    /// Mirrors the page's fullscreen state onto the window; the equality check keeps a repeated
    /// call from overwriting the saved state with the fullscreen one.
    /// </summary>
    private void SetFullscreen(bool on)
    {
        if (on == fullscreen) return;
        fullscreen = on;
        if (on)
        {
            previousState = WindowState;
            previousStyle = WindowStyle;
            WindowStyle = WindowStyle.None;
            // Passing through Normal before Maximized makes the window maximize again with the
            // borderless style, which also covers a window that was already maximized.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = previousStyle;
            WindowState = previousState;
        }
    }

    /// <summary>
    /// Handles each message posted by the page. Messages from another source, over 24 MiB of JSON
    /// (25,165,824 characters), or arriving after close or revocation are dropped, and an expired
    /// entitlement revokes instead. requestId stays 0 when absent, and Reply posts nothing for 0.
    /// </summary>
    private async void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        if (closed || revoked || args.Source != Origin + "index.html"
            || args.WebMessageAsJson.Length > 24 * 1024 * 1024) return;
        if (!verify)
        {
            var now = DateTimeOffset.UtcNow;
            if (now.ToUnixTimeSeconds() >= validUntil) { Revoke(); return; }
        }
        int requestId = 0;
        try
        {
            using var parsed = JsonDocument.Parse(args.WebMessageAsJson);
            var root = parsed.RootElement;
            var command = root.GetProperty("command").GetString();
            if (root.TryGetProperty("requestId", out var id)) requestId = id.GetInt32();
            // project.change only records the workspace and marks it unsaved; project.saved stores
            // the id and revision the page reports and clears the flag.
            if (command == "project.change")
            {
                project = StudioWorkspace.Parse(root.GetProperty("project"));
                dirty = true;
            }
            else if (command == "project.saved")
            {
                if (project is not null)
                {
                    project.Id = root.GetProperty("id").GetInt32();
                    project.Revision = root.GetProperty("revision").GetString() ?? "";
                }
                dirty = false;
            }
            else if (command == "call")
                Reply(requestId, Call(
                    root.GetProperty("method").GetString() ?? "",
                    root.GetProperty("params")));
            else if (command == "server")
            {
                if (verify)
                {
                    Reply(requestId, null, "Connexion Developer désactivée pendant la vérification.");
                    return;
                }
                // Requests run one at a time; the flag is cleared in finally even when the call
                // fails.
                if (working) { Reply(requestId, null, "Une opération est déjà en cours."); return; }
                working = true;
                try
                {
                    if (server is null)
                        throw new InvalidDataException("Le launcher doit connecter cet atelier au serveur.");
                    // Clone gives the delegate a copy that stays valid after the parsed document
                    // is disposed at the end of this handler.
                    var result = await server(root.GetProperty("body").Clone(), lifetime.Token);
                    Reply(requestId, result);
                }
                catch (Exception exception) when (
                    exception is InvalidDataException or HttpRequestException
                        or OperationCanceledException)
                {
                    // Cancellation, including the one at window close, gets a timeout text; HTTP
                    // failures and exceptions carrying a PublicReference entry go through
                    // PublicFailure.Describe; other InvalidDataException messages are shown as
                    // they are.
                    Reply(requestId, null, exception is OperationCanceledException
                        ? "La demande a expiré. Votre projet local est conservé."
                        : exception is HttpRequestException
                            || exception.Data.Contains("PublicReference")
                            ? PublicFailure.Describe(exception, "theme-studio")
                            : exception.Message);
                }
                finally { working = false; }
            }
        }
        catch (Exception exception) when (
            exception is JsonException or InvalidDataException or IOException
                or UnauthorizedAccessException or KeyNotFoundException
                or InvalidOperationException or FormatException)
        {
            // Only InvalidDataException messages reach the page verbatim; other listed failures
            // get a generic text, sent as a status message when there is no requestId.
            var message = exception is InvalidDataException ? exception.Message
                : "L’opération n’a pas abouti. Votre projet reste ouvert.";
            if (requestId > 0) Reply(requestId, null, message);
            else State(message);
        }
    }

    /// <summary>
    /// Runs one local command and returns an object that Reply serializes. Commands that load or
    /// store a whole workspace also replace project and clear dirty; a cancelled file dialog
    /// returns null, which reaches the page with neither result nor error. Unknown names throw
    /// InvalidDataException, which Message reports.
    /// </summary>
    private object? Call(string method, JsonElement p)
    {
        // Reads a required string parameter; a missing key throws KeyNotFoundException, which
        // Message catches, and a JSON null becomes the empty string.
        string S(string key) => p.GetProperty(key).GetString() ?? "";
        switch (method)
        {
            case "projects.list": return projects.List();
            case "projects.create":
            {
                var (slug, deployment) = projects.Create(S("name"),
                    StudioWorkspace.Parse(p.GetProperty("workspace")));
                // The current project comes from reopening the newly created slug, not from the
                // submitted workspace.
                var (_, deploymentProject) = projects.Open(slug);
                project = deploymentProject;
                dirty = false;
                return new { slug, deploymentName = deployment,
                    project = deploymentProject };
            }
            case "projects.open":
            {
                var slug = S("slug");
                var (deployment, deploymentProject) = projects.Open(slug);
                project = deploymentProject; dirty = false;
                return new { slug, deploymentName = deployment, project = deploymentProject };
            }
            case "projects.save":
            {
                var deploymentProject = StudioWorkspace.Parse(p.GetProperty("workspace"));
                var changed = projects.Save(S("slug"), deploymentProject);
                project = deploymentProject;
                dirty = false;
                return new { ok = true, changed };
            }
            case "projects.rename": projects.Rename(S("slug"), S("name")); return new { ok = true };
            case "projects.duplicate":
            {
                var (slug, deployment) = projects.Duplicate(S("slug"), S("name"));
                return new { slug, deploymentName = deployment };
            }
            case "projects.delete": projects.Delete(S("slug")); return new { ok = true };
            case "versions.list": return projects.Versions(S("slug"));
            case "versions.create":
                // kind defaults to "manual" when the key is absent or null.
                return new { version = projects.CreateVersion(
                    S("slug"), S("label"),
                    p.TryGetProperty("kind", out var kind) ? kind.GetString() ?? "manual" : "manual",
                    StudioWorkspace.Parse(p.GetProperty("workspace"))) };
            case "versions.get":
                return new { version = projects.GetVersion(S("slug"), S("id")) };
            case "projects.import":
            {
                if (verify) throw new InvalidDataException("Import désactivé pendant la vérification.");
                var dialog = new OpenFileDialog
                {
                    Filter = "Projet Theme Studio ou thème (.json, .zip)|*.json;*.zip",
                    CheckFileExists = true
                };
                if (dialog.ShowDialog(this) != true) return null;
                // Unlike projects.create, the imported workspace itself becomes the current
                // project.
                var imported = StudioProjects.ReadImport(dialog.FileName);
                var (slug, deployment) = projects.Create(imported.name, imported.workspace);
                project = imported.workspace;
                dirty = false;
                return new { slug, deploymentName = deployment,
                    project = imported.workspace };
            }
            case "project.export":
            {
                if (verify) throw new InvalidDataException("Export désactivé pendant la vérification.");
                var exportedProject = StudioWorkspace.Parse(p.GetProperty("workspace"));
                var json = p.TryGetProperty("format", out var format) && format.GetString() == "json";
                // Characters other than letters, digits and '-' become '-' and edge dashes are
                // trimmed, e.g. "Mon thème!" gives "Mon-thème"; an empty result falls back to
                // "theme", then ".dave-theme.json" or ".zip" is appended.
                var safe = new string((p.TryGetProperty("name", out var name)
                    ? name.GetString() ?? "theme" : "theme")
                    .Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray()).Trim('-');
                var dialog = new SaveFileDialog
                {
                    Filter = json ? "Projet Theme Studio|*.json"
                        : "Thème installable (.zip)|*.zip|Projet Theme Studio|*.json",
                    FileName = (safe.Length == 0 ? "theme" : safe)
                        + (json ? ".dave-theme.json" : ".zip"),
                    AddExtension = true
                };
                if (dialog.ShowDialog(this) != true) return null;
                StudioProjects.Export(dialog.FileName, exportedProject);
                return new { ok = true };
            }
            case "assets.pick":
            {
                if (verify) throw new InvalidDataException("Sélection désactivée pendant la vérification.");
                var dialog = new OpenFileDialog
                {
                    Filter = "Images et polices|*.png;*.jpg;*.jpeg;*.webp;*.gif;*.avif;*.woff2;*.ico",
                    Multiselect = true, CheckFileExists = true
                };
                if (dialog.ShowDialog(this) != true) return null;
                var assets = new Dictionary<string, string>(StringComparer.Ordinal);
                // At most 40 of the chosen files are read; any file above 1 MiB (1,048,576 bytes)
                // aborts the whole pick.
                foreach (var file in dialog.FileNames.Take(40))
                {
                    var info = new FileInfo(file);
                    if (info.Length > 1024 * 1024) throw new InvalidDataException(info.Name + " dépasse 1 Mo.");
                    var extension = info.Extension.TrimStart('.').ToLowerInvariant();
                    // Stems keep only ASCII lowercase letters and digits, e.g. "Logo Été.PNG"
                    // becomes "assets/logo--t.png" with type image/png; a stem that reduces to
                    // nothing becomes "image".
                    var stem = new string(Path.GetFileNameWithoutExtension(info.Name)
                        .ToLowerInvariant()
                        .Select(c => (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9')
                            ? c : '-').ToArray()).Trim('-');
                    var path = "assets/" + (stem.Length == 0 ? "image" : stem)
                        + "." + extension;
                    var mime = extension switch
                    {
                        "jpg" or "jpeg" => "image/jpeg",
                        "woff2" => "font/woff2",
                        "ico" => "image/x-icon",
                        _ => "image/" + extension
                    };
                    var uri = "data:" + mime + ";base64,"
                        + Convert.ToBase64String(File.ReadAllBytes(file));
                    // Any exception thrown here ends the pick before the entry is stored and goes
                    // back to the page.
                    StudioWorkspace.ValidateAsset(path, uri);
                    // Files that map to the same path overwrite earlier ones, so the last one
                    // wins.
                    assets[path] = uri;
                }
                return new { assets };
            }
            case "window.fullscreen":
            {
                SetFullscreen(!fullscreen);
                return new { fullscreen };
            }
            default: throw new InvalidDataException("Commande inconnue.");
        }
    }
    /// <summary>
    /// Asks only when a project has unsaved changes and the close is neither a revocation nor a
    /// verify run; any answer but Yes cancels the close.
    /// </summary>
    private void ConfirmClose(object? sender, CancelEventArgs e)
    {
        if (revoked || verify || !dirty || project is null) return;
        var answer = MessageBox.Show(
            this,
            "Des modifications ne sont pas enregistrées dans vos projets locaux. "
            + "Fermer quand même ?",
            "Theme Studio",
            MessageBoxButton.YesNo);
        e.Cancel = answer != MessageBoxResult.Yes;
    }
    /// <summary>
    /// Web defaults give camelCase property names in every message posted to the page.
    /// </summary>
    private static readonly JsonSerializerOptions Web =
        new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Posts a status line with the verify flag, only once the page is ready and while the window
    /// is open.
    /// </summary>
    private void State(string status)
    {
        if (ready && !closed)
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(
                new { status, verify }, Web));
    }
    private void Reply(int requestId, object? result, string? error = null)
    {
        if (!closed && requestId > 0)
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { requestId, result, error }, Web));
    }
    /// <summary>
    /// Runs the page's studioVerify function, which must report at least 20 checks, waits 800 ms,
    /// then saves a PNG capture and a JSON summary to the QA output folder. On any failure it
    /// writes the message to a text file and sets exit code 1 for application exit; either way the
    /// window closes.
    /// </summary>
    private async Task VerifyAsync()
    {
        var output = Environment.GetEnvironmentVariable("RALTAREL_LAUNCHER_QA_OUTPUT") ?? Path.GetTempPath();
        try
        {
            var result = await web.CoreWebView2.ExecuteScriptAsync("window.studioVerify()");
            // ExecuteScriptAsync returns the script result as JSON, so a number parses directly;
            // anything else makes GetInt32 throw and counts as a failure.
            using var parsed = JsonDocument.Parse(result);
            var count = parsed.RootElement.GetInt32();
            if (count < 20) throw new InvalidDataException("Studio interface checks incomplete");
            await Task.Delay(800);
            using (var file = File.Create(Path.Combine(output, "theme-studio-preview.png")))
                await web.CoreWebView2.CapturePreviewAsync(
                    CoreWebView2CapturePreviewImageFormat.Png, file);
            File.WriteAllText(Path.Combine(output, "theme-studio-checks.json"),
                JsonSerializer.Serialize(new { checks = count, ok = true, verify }));
        }
        catch (Exception exception)
        {
            File.WriteAllText(Path.Combine(output, "theme-studio-failure.txt"),
                exception.Message);
            Application.Current.Exit += (_, args) => args.ApplicationExitCode = 1;
        }
        finally
        {
            Close();
        }
    }
}
