/*
 * Hosts a WebView2 page served from a local folder under a virtual HTTPS host and bridges it to a
 * server delegate supplied by the caller. Initialize sets up the browser after the window loads,
 * pins navigation to a single page and routes web messages to Message. Message parses a JSON
 * command (server call, clipboard, export, file picking or an external link), carries it out and
 * answers through Reply with the page's requestId. The flags closed, ready and revoked decide
 * whether messages are handled and replies posted. Closing the window cancels the lifetime token
 * that running server calls and file reads receive.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using RaltaRel.Launcher.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Window = System.Windows.Window;

namespace RaltaRel.Launcher;

public sealed class AiStudioWindow : Window
{
    /// <summary>
    /// Virtual host mapped to the frontend folder; OpenExternal refuses links to it, so local pages
    /// never open in the system browser.
    /// </summary>
    const string Host = "ai.raltarel.local";
    const string Origin = "https://ai.raltarel.local/";
    /// <summary>
    /// The only URL allowed to load, and the only message source Message accepts.
    /// </summary>
    const string Page = Origin + "ai-studio/index.html";
    /// <summary>
    /// Cap on concurrent server calls: inFlight rises before the await and falls in a finally, so a
    /// fifth overlapping request gets a "busy" reply.
    /// </summary>
    const int MaxInFlight = 4;
    /// <summary>
    /// Caller-supplied handler that receives a clone of the page's body and returns the JSON sent
    /// back as result.
    /// </summary>
    readonly Func<JsonElement, CancellationToken, Task<JsonElement>> server;
    readonly WebView2 web = new();
    readonly CancellationTokenSource lifetime = new();
    readonly string frontend;
    int inFlight;
    /// <summary>
    /// ready becomes true after a successful navigation and gates Reply; closed is set by the
    /// Closed handler; revoked makes Message ignore every later message.
    /// </summary>
    bool ready, closed, revoked;

    public AiStudioWindow(Func<JsonElement, CancellationToken, Task<JsonElement>> server, string? frontendDirectory = null)
    {
        this.server = server;
        frontend = frontendDirectory ?? Path.Combine(AppContext.BaseDirectory, "LauncherFrontend");
        Title = "AI Studio Pro";
        Width = 1280; Height = 840; MinWidth = 760; MinHeight = 560;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        Background = System.Windows.Media.Brushes.Black;
        Content = web;
        Loaded += Initialize;
        // Cancelling lifetime aborts any awaited server call or file read; their handlers then
        // find closed set, so Reply posts nothing.
        Closed += (_, _) => { closed = true; lifetime.Cancel(); web.Dispose(); };
    }

    /// <summary>
    /// Message calls this when the server reports a session failure, so no further messages are
    /// handled.
    /// </summary>
    public void Revoke()
    {
        revoked = true;
        Close();
    }

    /// <summary>
    /// Runs on Loaded as async void, so failures are caught here; if the window is still open, a
    /// failure shows a message and closes it.
    /// </summary>
    async void Initialize(object? sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RaltaRel", "AiStudio", "WebView");
            // A separate user-data folder keeps this browser profile apart from the checkout
            // window's.
            var env = await CoreWebView2Environment.CreateAsync(null, folder);
            await web.EnsureCoreWebView2Async(env);
            // The window may have closed during the awaits, and Closed has then disposed the
            // control, so setup stops here.
            if (closed) return;
            var c = web.CoreWebView2;
            c.Settings.AreDevToolsEnabled = false;
            c.Settings.AreDefaultContextMenusEnabled = true;
            c.Settings.AreBrowserAcceleratorKeysEnabled = false;
            c.Settings.IsStatusBarEnabled = false;
            c.Settings.IsPasswordAutosaveEnabled = false;
            c.Settings.IsGeneralAutofillEnabled = false;
            c.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            // Pop-ups never open inside the app; their target goes through OpenExternal's checks
            // instead.
            c.NewWindowRequested += (_, args) => { args.Handled = true; OpenExternal(args.Uri); };
            c.DownloadStarting += (_, args) => args.Cancel = true;
            c.NavigationStarting += (_, args) =>
            {
                // Only an exact string match with Page loads, so the same page with a query or
                // fragment is also cancelled and handed to OpenExternal.
                if (args.Uri != Page) { args.Cancel = true; OpenExternal(args.Uri); }
            };
            c.SetVirtualHostNameToFolderMapping(Host, frontend, CoreWebView2HostResourceAccessKind.DenyCors);
            c.WebMessageReceived += Message;
            // Until a navigation succeeds, ready stays false and Reply sends nothing.
            c.NavigationCompleted += (_, args) => { if (args.IsSuccess && !closed) ready = true; };
            c.Navigate(Page);
        }
        catch (Exception)
        {
            if (!closed)
            {
                System.Windows.MessageBox.Show(this, "AI Studio Pro n’a pas pu démarrer. Vérifiez WebView2.",
                    "AI Studio Pro");
                revoked = true;
                Close();
            }
        }
    }

    static void OpenExternal(string? uri)
    {
        if (Uri.TryCreate(uri, UriKind.Absolute, out var value) && value.Scheme == Uri.UriSchemeHttps
            && value.UserInfo == "" && value.Host != Host)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(value.AbsoluteUri)
            {
                UseShellExecute = true
            });
        }
    }

    async void Message(object? sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        // Drops messages after close or revoke, from any source other than Page, or longer than
        // the request limit plus 4 KB of envelope.
        if (closed || revoked || args.Source != Page || args.WebMessageAsJson.Length > LauncherClient.AiStudioRequestMax + 4 * 1024) return;
        // Stays 0 when the id is missing or not a number, and Reply never posts for ids of 0 or
        // less, so such requests get no answer.
        var requestId = 0;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            var command = root.GetProperty("command").GetString();
            if (root.TryGetProperty("requestId", out var id) && id.ValueKind == JsonValueKind.Number)
                requestId = id.GetInt32();
            switch (command)
            {
                case "server":
                    if (inFlight >= MaxInFlight)
                    {
                        Reply(requestId, null, "Trop de demandes en cours. Patientez un instant.", "busy"); return;
                    }
                    // Clone detaches the body from document, which is disposed when Message ends.
                    var body = root.GetProperty("body").Clone();
                    inFlight++;
                    try
                    {
                        Reply(requestId, await server(body, lifetime.Token), null, null);
                    }
                    catch (AiStudioFailure exception)
                    {
                        Reply(requestId, null, exception.Message, exception.Kind, exception.Status);
                        // The reply is posted first; BeginInvoke queues the revoke instead of
                        // closing the window inside this handler.
                        if (exception.Kind == "session")
                            Dispatcher.BeginInvoke(Revoke);
                    }
                    catch (OperationCanceledException)
                    {
                        // Also reached when closing cancels lifetime, in which case Reply posts
                        // nothing because closed is set.
                        Reply(requestId, null, "Demande annulée.", "offline");
                    }
                    catch (Exception exception) when (exception is HttpRequestException or InvalidDataException)
                    {
                        Reply(requestId, null, PublicFailure.Describe(exception, "ai-studio"), "server");
                    }
                    finally { inFlight--; }
                    return;
                case "clipboard":
                    var text = root.GetProperty("text").GetString() ?? "";
                    // Text over two million characters is not copied and gets no reply.
                    if (text.Length <= 2_000_000)
                    {
                        System.Windows.Clipboard.SetText(text);
                        Reply(requestId, JsonSerializer.SerializeToElement(new { copied = true }), null, null);
                    }
                    break;
                case "export":
                    // GetFileName strips any directory part the page sends, so "../a/b.json" only
                    // suggests "b.json" as the dialog's default name.
                    var fileName = Path.GetFileName(root.GetProperty("fileName").GetString() ?? "conversation.md");
                    var content = root.GetProperty("content").GetString() ?? "";
                    // The filter follows the suggested name: a ".json" name offers JSON, any other
                    // name Markdown.
                    var save = new Microsoft.Win32.SaveFileDialog { FileName = fileName,
                        Filter = fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                            ? "JSON|*.json" : "Markdown|*.md", AddExtension = true };
                    if (save.ShowDialog(this) == true)
                    {
                        File.WriteAllText(save.FileName, content);
                        Reply(requestId, JsonSerializer.SerializeToElement(new { saved = true }), null, null);
                    }
                    else Reply(requestId, JsonSerializer.SerializeToElement(new { saved = false }), null, null);
                    return;
                case "files.pick":
                    var pick = new Microsoft.Win32.OpenFileDialog { Multiselect = true, CheckFileExists = true,
                        Title = "Importer des fichiers dans AI Studio Pro" };
                    var picked = new List<object>();
                    if (pick.ShowDialog(this) == true)
                        foreach (var path in pick.FileNames.Take(8))
                        {
                            var info = new FileInfo(path);
                            // Files over 5 MiB (5,242,880 bytes) are listed with name and size but
                            // null content; smaller ones are sent whole as Base64.
                            picked.Add(info.Length > 5 * 1024 * 1024
                                ? new { name = info.Name, size = info.Length, content = (string?)null }
                                : new { name = info.Name, size = info.Length,
                                    content = (string?)Convert.ToBase64String(await File.ReadAllBytesAsync(path, lifetime.Token)) });
                        }
                    Reply(requestId, JsonSerializer.SerializeToElement(new { files = picked }), null, null);
                    return;
                case "external":
                    // No reply is sent for this command.
                    OpenExternal(root.GetProperty("url").GetString());
                    return;
            }
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException
            or InvalidOperationException or IOException or UnauthorizedAccessException or COMException)
        {
            Reply(requestId, null, "L’opération n’a pas abouti.", "refused");
        }
    }

    /// <summary>
    /// Posts one object with requestId, result, error, kind and status; success fills result,
    /// failures fill error and kind.
    /// </summary>
    void Reply(int requestId, JsonElement? result, string? error, string? kind, int status = 0)
    {
        if (!closed && ready && requestId > 0)
            web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new
            {
                requestId,
                result,
                error,
                kind,
                status
            }));
    }
}
