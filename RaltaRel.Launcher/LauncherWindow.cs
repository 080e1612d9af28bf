/*
 * Builds the launcher interface in code and drives it through LauncherClient: a sign-in form
 * first, then an account page that ShowAccount rebuilds after each change, plus an optional update
 * strip and an F12 console. Most buttons pass their work to Run, which disables the window, shows
 * failures on the status line and ignores cancellation once the window has closed. Server calls
 * share the lifetime token, which is cancelled on close. Per-machine state (installed TELVINIA,
 * the studio copy, the saved session) sits under the local application data folder, and the device
 * hash identifies this computer in license calls. Device, license and admin lists draw into one
 * results panel through a Show callback that ShowAccount passes down.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using RaltaRel.Launcher.Core;
using RaltaRel.ThemeStudio;
using Telvinia.Core;

namespace RaltaRel.Launcher;

/// <summary>The launcher window: sign-in, the account's applications, updates and the developer console.</summary>
public sealed class LauncherWindow : Window
{
    /// <summary>
    /// When null, the window has no update strip and no periodic checks, and TELVINIA is never
    /// treated as bundled.
    /// </summary>
    readonly ILauncherRuntime? runtime;
    readonly LauncherClient client = new();
    readonly ModuleInstaller installer;
    readonly LocalApplications applications;
    readonly AccountSessionStore sessions;
    /// <summary>
    /// Holds the console password check and its retry delay for the life of the window.
    /// </summary>
    readonly ConsoleAccessGate gate = ConsoleAccessGate.CreateDefault();
    /// <summary>
    /// Cancelled when the window closes, which stops pending server calls and tells Run to ignore
    /// the resulting cancellation.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Lowercase hex SHA-256 (64 characters), stable for one machine and user; it is sent as this
    /// computer's device id and marks "(cet ordinateur)" in device lists.
    /// </summary>
    readonly string device;
    /// <summary>
    /// The machine name is cut to 80 characters; a 100-character name sends only its first 80.
    /// </summary>
    readonly string computer = Environment.MachineName[..Math.Min(80, Environment.MachineName.Length)];
    readonly TextBlock status = new() { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
    readonly ContentControl view = new();
    readonly TextBlock updateStatus = new() { TextWrapping = TextWrapping.Wrap };
    readonly ProgressBar updateProgress = new() { Height = 6, Maximum = 100 };
    readonly Button check = new() { Content = "Rechercher une mise à jour" };
    readonly Button download = new() { Content = "Télécharger" };
    readonly Button restart = new() { Content = "Installer et redémarrer" };
    /// <summary>
    /// True while the console panel replaces the page; it blocks a second F12 from building another
    /// console.
    /// </summary>
    bool consoleOpen;

    public LauncherWindow(bool verifyUi, ILauncherRuntime? runtime = null)
    {
        this.runtime = runtime;
        // Every local file the launcher keeps lives in one RaltaRel folder under the user's local
        // application data.
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaltaRel");
        installer = new ModuleInstaller(Path.Combine(local, "TELVINIA"), new HttpClient(ServerHttp.CreateHandler()));
        applications = new LocalApplications(Path.Combine(local, "Applications"));
        sessions = new AccountSessionStore(Path.Combine(local, "session.json"));
        // The fixed prefix and newline separators go into the hash, so the same machine and user
        // always give the same id.
        device = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "RaltaRel.Launcher.Device\n" + Environment.MachineName + "\n" + Environment.UserDomainName + "\\" + Environment.UserName)));
        Title = "ZenviRix Applications";
        Width = 960; Height = 680; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var page = new DockPanel();
        DockPanel.SetDock(status, Dock.Top);
        page.Children.Add(status);
        // The update strip exists only with a runtime; its buttons forward to the runtime, and
        // restart closes the window only when ScheduleRestart returns true.
        if (runtime is not null)
        {
            var updates = Row(updateStatus, updateProgress, check, download, restart);
            updates.Orientation = Orientation.Vertical;
            DockPanel.SetDock(updates, Dock.Bottom);
            page.Children.Add(updates);
            check.Click += async (_, _) => await runtime.CheckAsync();
            download.Click += async (_, _) => await runtime.DownloadAsync();
            restart.Click += (_, _) => { if (runtime.ScheduleRestart()) Close(); };
            // Changed is forwarded through the dispatcher, so RefreshUpdates touches the controls
            // on the window's thread whichever thread raises it.
            runtime.Changed += () => Dispatcher.BeginInvoke(RefreshUpdates);
            RefreshUpdates();
        }
        page.Children.Add(new ScrollViewer { Content = view, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = page;
        // F12 is ignored in verification mode, so the console can't replace the view during a
        // check.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F12 && !verifyUi) OpenConsole(); };
        // Cancel comes first so in-flight calls stop before the client they use is disposed.
        Closed += async (_, _) =>
        {
            lifetime.Cancel();
            client.Dispose();
            if (runtime is not null) await runtime.DisposeAsync();
        };
        // Verification mode opens the studio window, waits for it to finish and closes the
        // launcher; the early return skips sign-in, session restore and update timers.
        if (verifyUi)
        {
            status.Text = "Vérification de l’interface de DAVE Theme Studio…";
            Loaded += async (_, _) =>
            {
                var studio = new ThemeStudioWindow(0, true, AppContext.BaseDirectory);
                studio.Show();
                await studio.Finished;
                Close();
            };
            return;
        }
        // Updates are checked quietly once on load and then every minute; the timer is stopped
        // when the window closes.
        if (runtime is not null)
        {
            Loaded += async (_, _) => await runtime.CheckQuietlyAsync();
            var quiet = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
            quiet.Tick += async (_, _) => await runtime.CheckQuietlyAsync();
            quiet.Start();
            Closed += (_, _) => quiet.Stop();
        }
        ShowSignIn();
        // The sign-in form is shown first, so a failed restore leaves the user on the form with
        // the error in the status line.
        if (sessions.Load() is { } saved)
            Run("login", async () =>
            {
                // A restored session goes straight to the account page.
                try { ShowAccount(await client.RestoreAsync(saved, lifetime.Token)); }
                catch (Exception exception) when (exception is InvalidDataException or HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
                {
                    // Only an unreadable session or a 401/403 reply deletes the saved session;
                    // rethrowing lets Run show the error. Other failures, such as network errors,
                    // keep the file for the next start.
                    sessions.Clear();
                    throw;
                }
            });
    }

    /// <summary>
    /// Every FrameworkElement child gets its margin replaced by the row's fixed spacing, so margins
    /// set before the call are lost.
    /// </summary>
    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 4, 12, 4) };
        foreach (var child in children)
        {
            if (child is FrameworkElement element) element.Margin = new Thickness(0, 0, 8, 4);
            row.Children.Add(child);
        }
        return row;
    }

    static Button Action(string text, Action click)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Turns Unix seconds into local time in the current culture's short date and time format.
    /// </summary>
    static string Time(long seconds) => DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime().ToString("g");

    /// <summary>
    /// Shell execution hands the URL to the system's default handler instead of starting it as a
    /// program.
    /// </summary>
    static void Browse(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Disabling the whole window blocks a second click while work runs. Cancellation is swallowed
    /// only when the window is closing; any other exception, including a cancellation from
    /// elsewhere, becomes a message from PublicFailure labelled with action. The window is always
    /// re-enabled.
    /// </summary>
    async void Run(string action, Func<Task> work)
    {
        IsEnabled = false;
        try { await work(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { status.Text = PublicFailure.Describe(exception, action); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Called only when a runtime exists, hence the null-forgiving access; it mirrors the runtime's
    /// update state onto the text, the progress bar and which buttons are enabled.
    /// </summary>
    void RefreshUpdates()
    {
        var state = runtime!.Updates;
        // Bytes are shown in mebibytes with one decimal: 5242880 received of 10485760 gives " 5.0
        // / 10.0 Mo" (the decimal separator follows the current culture).
        updateStatus.Text = state.Status + (state.AvailableVersion is { } version ? " Version " + version + "." : "")
            + (state.Transfer is { } t ? $" {t.Received / 1048576.0:F1} / {t.Total / 1048576.0:F1} Mo" : "");
        updateProgress.Value = state.Progress;
        check.IsEnabled = state.CanCheck;
        download.IsEnabled = state.CanDownload;
        restart.IsEnabled = state.CanRestart;
    }

    /// <summary>
    /// Builds a fresh form each time, so the MFA state below starts over on every sign-in or
    /// sign-out.
    /// </summary>
    void ShowSignIn()
    {
        var email = new TextBox { Width = 280 };
        var password = new PasswordBox { Width = 280 };
        var code = new TextBox { Width = 120 };
        var mfa = Row(new Label { Content = "Code de connexion" }, code);
        mfa.Visibility = Visibility.Collapsed;
        // Set by the first sign-in reply when a code is needed; its presence switches the next
        // click from password sign-in to code sign-in.
        string? challenge = null;
        var form = new StackPanel();
        form.Children.Add(Row(new Label { Content = "E-mail", Width = 120 }, email));
        form.Children.Add(Row(new Label { Content = "Mot de passe", Width = 120 }, password));
        form.Children.Add(mfa);
        form.Children.Add(Row(
            Action("Se connecter", () => Run("login", async () =>
            {
                // The first click sends email and password; once a challenge is stored, the same
                // button sends the challenge with the typed code instead.
                var result = challenge is null
                    ? await client.SignInPasswordAsync(email.Text.Trim(), password.Password, lifetime.Token)
                    : await client.SignInMfaAsync(challenge, code.Text.Trim(), lifetime.Token);
                if (result.MfaRequired)
                {
                    challenge = result.Challenge;
                    mfa.Visibility = Visibility.Visible;
                    status.Text = "Saisissez le code de votre application d’authentification.";
                    return;
                }
                // After a successful sign-in, the account is fetched with a heartbeat, and only
                // then is the session saved for restore at the next start.
                ShowAccount(await client.HeartbeatAsync(lifetime.Token));
                await Remember();
            })),
            Action("Se connecter avec le navigateur", () => Run("login", async () =>
            {
                // Browser sign-in opens each URI the client provides and shows its progress text
                // on the status line.
                ShowAccount(await client.SignInAsync(uri => Browse(uri.AbsoluteUri), text => status.Text = text, lifetime.Token));
                await Remember();
            }))));
        view.Content = form;
        status.Text = "Connectez-vous à votre compte ZenviRix.";
    }

    /// <summary>
    /// Saves whatever RememberAsync returns to session.json; LauncherWindow's constructor reads it
    /// back through sessions.Load.
    /// </summary>
    async Task Remember() => sessions.Save(await client.RememberAsync(lifetime.Token));

    /// <summary>
    /// The saved session is cleared before the server call, so even if SignOutAsync fails nothing
    /// is restored next time; the form is shown only after a successful sign-out.
    /// </summary>
    void SignOut() => Run("logout", async () =>
    {
        sessions.Clear();
        await client.SignOutAsync(lifetime.Token);
        ShowSignIn();
    });

    /// <summary>
    /// Reloads the account from the server and rebuilds the whole page from it.
    /// </summary>
    async Task Refresh() => ShowAccount(await client.HeartbeatAsync(lifetime.Token));

    /// <summary>
    /// Rebuilds the account page from scratch; null collections on the account are treated as
    /// empty.
    /// </summary>
    void ShowAccount(LauncherAccount account)
    {
        var list = new StackPanel();
        var results = new StackPanel();
        // Replaces the results panel below the greeting with a bold heading and the given rows;
        // detail and admin views all draw here.
        void Show(string heading, IEnumerable<UIElement> rows)
        {
            results.Children.Clear();
            results.Children.Add(new TextBlock { Text = heading, FontWeight = FontWeights.Bold, Margin = new Thickness(12, 8, 12, 4) });
            foreach (var row in rows) results.Children.Add(row);
        }
        list.Children.Add(Row(new Label { Content = "Bonjour " + account.DisplayName }, Action("Se déconnecter", SignOut)));
        list.Children.Add(results);
        if (account.UpdateRequired)
            list.Children.Add(Row(new Label { Content = "Une nouvelle version du launcher est requise : " + account.LatestVersion + "." }));
        // Applications are matched by id: "telvinia" adds the install and launch row,
        // "theme-studio" adds the studio row.
        if (account.Applications.Contains("telvinia")) list.Children.Add(Telvinia(account));
        if (account.Applications.Contains("theme-studio"))
            list.Children.Add(Row(new Label { Content = "DAVE Theme Studio" }, Action("Ouvrir", () => Run("theme-studio", OpenStudio)),
                applications.StudioVersion is null ? new Label() : Action("Supprimer", () => Run("theme-studio", async () =>
                {
                    applications.UninstallStudio();
                    await Refresh();
                }))));
        if (account.AiStudio)
            list.Children.Add(Row(new Label { Content = "AI Studio Pro" }, Action("Ouvrir", () => new AiStudioWindow(client.AiStudioAsync).Show())));
        // A catalog offer is listed only when the account has no license with the same application
        // id.
        foreach (var offer in account.ApplicationCatalog ?? [])
            if (!(account.ApplicationLicenses ?? []).Any(l => l.ApplicationId == offer.ApplicationId))
                list.Children.Add(Row(new Label { Content = offer.Name + " · " + offer.Description },
                    Action("Obtenir la licence gratuite", () => Run("applications", () => AcquireAsync(offer.ApplicationId)))));
        // Status text maps "active" and "expired"; any other status is shown as revoked.
        if (account.LicensingAvailable)
            foreach (var license in account.ApplicationLicenses ?? [])
                list.Children.Add(Row(new Label { Content = $"{license.Name} · licence {(license.Status == "active" ? "active" : license.Status == "expired" ? "expirée" : "révoquée")} · {license.DeviceCount}/{license.DeviceLimit} ordinateurs" },
                    Action("Détails", () => Run("applications", () => LicenseDetailsAsync(license.ApplicationId, Show))),
                    Action("Activer cet ordinateur", () => Run("applications", async () =>
                    {
                        // Activation registers this computer's hash and name, and the refresh then
                        // shows the new device count.
                        await client.ActivateApplicationAsync(license.ApplicationId, device, computer, lifetime.Token);
                        await Refresh();
                        status.Text = "Cet ordinateur est activé pour " + license.Name + ".";
                    })),
                    Action("Vérifier", () => Run("applications", async () => status.Text = license.Name + " : cet ordinateur est validé jusqu’à "
                        + Time((await client.VerifyApplicationAsync(license.ApplicationId, device, lifetime.Token)).ValidUntil) + "."))));
        // An owned module opens the URL the store returns for this device; an unowned one opens
        // checkout.
        foreach (var module in account.Modules ?? [])
        {
            var row = new List<UIElement> { new Label { Content = module.Name + " · " + module.SiteName }, module.Owned
                ? Action("Ouvrir", () => Run("modules", async () => Browse((await client.OpenStoreAsync(module, device, lifetime.Token)).Url)))
                : Action("Acheter · " + module.PriceLabel, () => Run("checkout", () => CheckoutAsync(module))) };
            // Device management and key checks are added only for owned modules, and only while
            // licensing is available.
            if (module.Owned && account.LicensingAvailable)
            {
                var key = new TextBox { Width = 260, ToolTip = "Clé de licence" };
                row.Add(Action("Ordinateurs", () => Run("modules", () => DevicesAsync(module, Show))));
                row.Add(key);
                row.Add(Action("Vérifier une licence", () => Run("modules", async () =>
                {
                    // The trimmed key is checked for this device, and the returned license's
                    // counts and expiry are shown.
                    var lease = (await client.VerifyStoreAsync(module, device, key.Text.Trim(), lifetime.Token)).License;
                    status.Text = $"Licence de {module.Name} vérifiée : {lease.DeviceCount}/{lease.DeviceLimit} ordinateurs, valable jusqu’à {Time(lease.ValidUntil)}.";
                })));
            }
            list.Children.Add(Row(row.ToArray()));
        }
        foreach (var site in account.Sites ?? [])
            list.Children.Add(Row(new Label { Content = site.Name + " · " + site.Domain }, Action("Ouvrir le site", () => Browse(site.OpenUrl)),
                site.CanEdit ? Action("Modifier", () => Browse(site.EditUrl)) : new Label()));
        foreach (var theme in account.EditableThemes ?? [])
            list.Children.Add(Row(new Label { Content = theme.Name + " · " + theme.SiteName }, Action("Modifier le thème", () => Browse(theme.EditUrl))));
        // ROOT runs with owner access when the account has root access or is the owner.
        if (account.CanAdminister)
            list.Children.Add(Row(new Label { Content = "Administration" },
                Action("Licences", () => Run("admin", () => AdminLicensesAsync(Show))),
                Action("Comptes", () => Run("admin", () => AdminUsersAsync(client.AdminUsersAsync(lifetime.Token), Show))),
                Action("ROOT", () => ShowRoot(account.RootAccess || account.IsOwner, Show))));
        view.Content = list;
        status.Text = "Connecté.";
    }

    /// <summary>
    /// Builds the TELVINIA row: install or update, open, and remove, depending on whether the
    /// module is bundled with the runtime or installed locally.
    /// </summary>
    StackPanel Telvinia(LauncherAccount account)
    {
        var row = Row(new Label { Content = "TELVINIA" });
        var bundled = runtime?.HasBundledModule == true;
        // A bundled module takes its version from the runtime; otherwise a removal mark hides any
        // local install, so the installer's version is read only when nothing was removed.
        var installed = bundled ? runtime!.ModuleVersion : applications.TelviniaRemoved ? null : installer.InstalledVersion;
        // The install or update button appears whenever the local version differs from the
        // release's version, including when nothing is installed.
        if (!bundled && account.LauncherRelease.Version != installed)
            row.Children.Add(Action(installed is null ? "Installer " + account.LauncherRelease.Version : "Mettre à jour vers " + account.LauncherRelease.Version,
                () => Run("telvinia", async () =>
                {
                    // Progress is marshalled to the UI thread; Max(1, Total) avoids dividing by
                    // zero, so 3 of 12 bytes shows 25 % and a zero total shows Received × 100.
                    await installer.InstallAsync(account.LauncherRelease, p => Dispatcher.BeginInvoke(() =>
                        status.Text = $"Téléchargement de TELVINIA : {p.Received * 100 / Math.Max(1, p.Total)} %"), lifetime.Token, client.DownloadTelviniaPackageAsync);
                    applications.ClearTelviniaRemoved();
                    // The row is rebuilt from the same account object, without a server refresh,
                    // so the new installed version is read again.
                    ShowAccount(account);
                    status.Text = "TELVINIA " + installer.InstalledVersion + " est installé.";
                })));
        // With nothing installed, there is nothing to open or remove.
        if (installed is null) return row;
        row.Children.Add(Action("Ouvrir", () => Run("telvinia", async () =>
        {
            // When the runtime reports access refused, its status text is shown and nothing is
            // launched.
            if (runtime is { Updates: { AccessAllowed: false } refused })
            {
                status.Text = refused.Status;
                return;
            }
            // A fresh token for the installed version is passed as the single argument
            // "raltarel-telvinia:" plus the token; the executable comes from the runtime bundle if
            // there is one, otherwise from the installer's folder for that version.
            var token = await client.AuthorizeTelviniaAsync(installed, lifetime.Token);
            Process.Start(new ProcessStartInfo(runtime?.ModuleExecutable ?? installer.Executable(installed), "raltarel-telvinia:" + token) { UseShellExecute = false });
        })));
        // Only a local install can be removed; the removal mark makes the row treat TELVINIA as
        // absent even if the installer still reports a version.
        if (!bundled)
            row.Children.Add(Action("Supprimer", () => Run("telvinia", async () =>
            {
                installer.Uninstall();
                applications.MarkTelviniaRemoved();
                await Refresh();
            })));
        return row;
    }

    /// <summary>
    /// Authorization comes first, so a refused account never triggers the local install.
    /// </summary>
    async Task OpenStudio()
    {
        var access = await client.AuthorizeStudioAsync(lifetime.Token);
        // The studio copy is keyed to the studio assembly's three-part version (for example
        // 2.4.1), so a launcher with a newer studio reinstalls it.
        var version = typeof(ThemeStudioWindow).Assembly.GetName().Version!.ToString(3);
        if (applications.StudioVersion != version)
            await applications.InstallStudioAsync(AppContext.BaseDirectory, version, lifetime.Token);
        var studio = new ThemeStudioWindow(access.ValidUntil, false, applications.StudioDirectory, client.StudioAsync);
        // Access is renewed every 30 seconds while the studio is open.
        var renewal = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        renewal.Tick += async (_, _) =>
        {
            // Any renewal failure stops the timer and revokes the studio's access; there is no
            // retry.
            try { studio.Renew((await client.AuthorizeStudioAsync(lifetime.Token)).ValidUntil); }
            catch (Exception) { renewal.Stop(); studio.Revoke(); }
        };
        // Stopping on close keeps the timer from renewing for a studio that no longer exists.
        studio.Closed += (_, _) => renewal.Stop();
        renewal.Start();
        studio.Show();
    }

    /// <summary>
    /// Shows a modal billing form prefilled from the quote. On confirmation it acquires the free
    /// license, activates this computer and refreshes the page.
    /// </summary>
    async Task AcquireAsync(string application)
    {
        var quote = await client.QuoteApplicationAsync(application, lifetime.Token);
        // Fields and labels pair by index: first and last name come from the quote, address,
        // postal code and city start empty, and the country starts as "FR".
        var fields = new[] { quote.FirstName, quote.LastName, "", "", "", "FR" }.Select(text => new TextBox { Text = text, Width = 260 }).ToArray();
        var labels = new[] { "Prénom", "Nom", "Adresse", "Code postal", "Ville", "Pays (code)" };
        var terms = new CheckBox { Content = "J’accepte les CGV et les CGU" };
        var form = new StackPanel();
        form.Children.Add(new TextBlock { Text = quote.Name + " · gratuit · " + quote.DeviceLimit + " ordinateurs · " + quote.AccountName + " (" + quote.Email + ")", Margin = new Thickness(12) });
        for (var i = 0; i < fields.Length; i++) form.Children.Add(Row(new Label { Content = labels[i], Width = 120 }, fields[i]));
        form.Children.Add(Row(terms));
        var dialog = new Window { Title = "Licence gratuite · " + quote.Name, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, Content = form };
        // Setting DialogResult closes the modal dialog and makes ShowDialog return that value.
        form.Children.Add(Row(Action("Confirmer", () => dialog.DialogResult = true), Action("Annuler", () => dialog.DialogResult = false)));
        // Cancelling or closing the dialog any other way leaves without any server call.
        if (dialog.ShowDialog() != true) return;
        var billing = new BillingDetails(fields[0].Text.Trim(), fields[1].Text.Trim(), fields[2].Text.Trim(), fields[3].Text.Trim(), fields[4].Text.Trim(), fields[5].Text.Trim());
        // The terms checkbox is sent as a plain boolean; an unticked box is sent as false.
        await client.AcquireApplicationAsync(application, billing, terms.IsChecked == true, lifetime.Token);
        await client.ActivateApplicationAsync(application, device, computer, lifetime.Token);
        await Refresh();
        status.Text = "Licence obtenue et cet ordinateur activé.";
    }

    /// <summary>
    /// Shows the license key, read-only, above one row per activated device.
    /// </summary>
    async Task LicenseDetailsAsync(string application, Action<string, IEnumerable<UIElement>> show)
    {
        var details = await client.ApplicationLicenseAsync(application, lifetime.Token);
        show($"{details.License.Name} · {details.Devices.Length}/{details.License.DeviceLimit} ordinateurs", details.Devices.Select(d =>
            Computer(d.Name, d.DeviceId, d.ActivatedAt, d.LastSeen, "applications", async () =>
            {
                // Removing a device deactivates it and then reloads the details into the same
                // results panel.
                await client.DeactivateApplicationAsync(application, d.DeviceId, lifetime.Token);
                await LicenseDetailsAsync(application, show);
            }))
            .Prepend(Row(new Label { Content = "Clé de licence" }, new TextBox { Text = details.LicenseKey, IsReadOnly = true, Width = 520 })));
    }

    async Task DevicesAsync(StoreModule module, Action<string, IEnumerable<UIElement>> show)
    {
        var devices = await client.DevicesAsync(module, lifetime.Token);
        // Device rows show only the first 12 characters of the id, so each id needs at least 12
        // characters.
        show($"{module.Name} · {devices.Length}/{module.DeviceLimit} ordinateurs", devices.Select(d =>
            Computer("Ordinateur " + d.DeviceId[..12], d.DeviceId, d.ActivatedAt, d.LastSeen, "modules", async () =>
            {
                await client.DeactivateAsync(module, d.DeviceId, lifetime.Token);
                await DevicesAsync(module, show);
            })));
    }

    /// <summary>
    /// A device row gets "(cet ordinateur)" when its id equals this machine's hash; Retirer runs
    /// remove under the given action label.
    /// </summary>
    StackPanel Computer(string name, string deviceId, long activatedAt, long lastSeen, string action, Func<Task> remove) => Row(
        new Label { Content = name + (deviceId == device ? " (cet ordinateur)" : "") + " · activé le " + Time(activatedAt) + " · vu le " + Time(lastSeen) },
        Action("Retirer", () => Run(action, remove)));

    /// <summary>
    /// With no ids it lists the registry; Retirer sends a license and device id to the same request
    /// and redraws the panel from the list that comes back.
    /// </summary>
    async Task AdminLicensesAsync(Action<string, IEnumerable<UIElement>> show, string? licenseId = null, string? deviceId = null)
    {
        var licenses = await client.AdminLicensesAsync(lifetime.Token, licenseId, deviceId);
        // Rows are flattened license by license: a header with the module, the short license id
        // and its device count, followed by that license's devices.
        show(licenses.Length + " licence(s) au registre", licenses.SelectMany(license => license.Devices.Select(d => Row(
                new Label { Content = "Ordinateur " + d.DeviceId[..12] + " · vu le " + Time(d.LastSeen) },
                Action("Retirer", () => Run("admin", () => AdminLicensesAsync(show, license.LicenseId, d.DeviceId)))))
            .Prepend(Row(new Label { Content = $"{license.ModuleId} · licence {license.LicenseId[..12]} · {license.Devices.Length}/{license.DeviceLimit} ordinateurs"
                + (license.RevokedAt is null ? "" : " · révoquée") }))));
    }

    /// <summary>
    /// Takes a pending request, so the same code draws the first list and the reply to each save.
    /// </summary>
    async Task AdminUsersAsync(Task<JsonElement> request, Action<string, IEnumerable<UIElement>> show)
    {
        // Expects a "users" array whose items each have an int64 "id"; a missing property throws,
        // and Run reports it.
        var users = (await request).GetProperty("users").EnumerateArray().ToArray();
        show(users.Length + " compte(s)", users.Select(user =>
        {
            var id = user.GetProperty("id").GetInt64();
            var application = new ComboBox { ItemsSource = new[] { "telvinia", "theme-studio" }, SelectedIndex = 0, Width = 120 };
            var seats = new TextBox { Width = 40, Text = "1" };
            var simultaneous = new TextBox { Width = 40 };
            // The optional "seats" array becomes one suffix per application, with its seat count
            // and its simultaneous limit.
            var seen = user.TryGetProperty("seats", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().Select(s => $" · {s.GetProperty("applicationId")} : {s.GetProperty("seats")} licence(s), {s.GetProperty("simultaneous")} simultané(s)")
                : [];
            // Falls back to "Compte" plus the id when there is no email. On save, an unparsable
            // seat count becomes 0 and an empty or unparsable simultaneous value becomes null:
            // seats "3" with simultaneous "" sends 3 and null.
            return Row(new Label { Content = (user.TryGetProperty("email", out var email) ? email.ToString() : "Compte " + id) + string.Concat(seen) },
                application, new Label { Content = "Licences" }, seats, new Label { Content = "Simultanés" }, simultaneous,
                Action("Enregistrer", () => Run("admin", () => AdminUsersAsync(client.AdminUsersAsync(lifetime.Token, id, (string)application.SelectedItem,
                    int.TryParse(seats.Text, out var count) ? count : 0, int.TryParse(simultaneous.Text, out var together) ? together : null), show))));
        }));
    }

    /// <summary>
    /// Each button parses the payload box as JSON and sends it with one of four action names; the
    /// reply is shown as raw text.
    /// </summary>
    void ShowRoot(bool ownerAccess, Action<string, IEnumerable<UIElement>> show)
    {
        var payload = new TextBox { Text = "{}", Width = 560, Height = 120, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        var reply = new TextBox { IsReadOnly = true, Width = 560, TextWrapping = TextWrapping.Wrap };
        UIElement Send(string text, string action) => Action(text, () => Run("root", async () =>
        {
            // Invalid JSON throws here, before any request, and Run shows it; the document stays
            // alive until the reply has been read.
            using var data = JsonDocument.Parse(payload.Text);
            reply.Text = (await client.RootAsync(action, data.RootElement, lifetime.Token, ownerAccess)).ToString();
        }));
        show("ROOT", [Row(new Label { Content = "Charge JSON" }, payload),
            Row(Send("État", "status"), Send("Approuver", "approve"), Send("Restaurer", "restore"), Send("Remplacer", "replace")), Row(reply)]);
    }

    /// <summary>
    /// The payment window is modal; confirmation is asked only after it closes, and the page
    /// refreshes only when payment is confirmed.
    /// </summary>
    async Task CheckoutAsync(StoreModule module)
    {
        new CheckoutWindow(await client.CheckoutAsync(module, lifetime.Token)) { Owner = this }.ShowDialog();
        if (await client.ConfirmCheckoutAsync(module, lifetime.Token)) await Refresh();
        else status.Text = "Le paiement n’a pas encore été confirmé.";
    }

    /// <summary>
    /// Replaces the account view with a console in three stages: the console password, then command
    /// input, and for login.root a developer password.
    /// </summary>
    void OpenConsole()
    {
        // Only one console can be open at a time.
        if (consoleOpen) return;
        var password = new PasswordBox { Width = 240 };
        var output = new TextBox { IsReadOnly = true, Height = 240, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var input = new TextBox { Width = 400, Visibility = Visibility.Collapsed };
        var root = new PasswordBox { Width = 240, Visibility = Visibility.Collapsed };
        var panel = new StackPanel();
        panel.Children.Add(Row(new Label { Content = "Console développeur" }, password, root, input));
        panel.Children.Add(output);
        // Kept so Fermer la console can put back exactly the view that was replaced.
        var previous = view.Content;
        view.Content = panel;
        consoleOpen = true;
        void Say(string text) => output.AppendText(text + Environment.NewLine);
        Say("Saisissez le mot de passe de la console.");
        password.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // The gate checks the password against the current UTC time; the box is cleared after
            // every attempt, accepted or not.
            var result = gate.Verify(password.Password, DateTimeOffset.UtcNow);
            password.Clear();
            if (!result.Accepted)
            {
                // A positive retry delay means attempts are being throttled; otherwise the
                // password was simply wrong.
                Say(result.RetryAfterSeconds > 0 ? $"Trop d’essais. Réessayez dans {result.RetryAfterSeconds} s." : "Mot de passe refusé.");
                return;
            }
            password.Visibility = Visibility.Collapsed;
            input.Visibility = Visibility.Visible;
            Say("Console ouverte. Tapez help.");
        };
        // The developer password is copied and cleared before the asynchronous sign-in, which
        // replaces the console with the developer account on success.
        root.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            var secret = root.Password;
            root.Clear();
            root.Visibility = Visibility.Collapsed;
            input.Visibility = Visibility.Visible;
            Run("developer", async () => { consoleOpen = false; ShowAccount(await client.SignInDeveloperAsync(secret, lifetime.Token)); });
        };
        input.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            var line = input.Text;
            input.Clear();
            Say("> " + line);
            // Each command that swaps the view for another page resets consoleOpen first, so F12
            // works again afterwards.
            switch (DeveloperConsole.Parse(line))
            {
                case LocalConsoleCommand.Help:
                    Say("help · login.skip · login.root · login.reset · clear · updates.check");
                    break;
                // Shows the account page for an empty local account, without any server call.
                case LocalConsoleCommand.SkipLogin:
                    consoleOpen = false;
                    ShowAccount(new LauncherAccount("mode développeur (sans compte)", [], null!));
                    break;
                case LocalConsoleCommand.RootLogin:
                    input.Visibility = Visibility.Collapsed;
                    root.Visibility = Visibility.Visible;
                    Say("Saisissez le mot de passe développeur.");
                    break;
                // Returns to the sign-in form through SignOut, which also deletes the saved
                // session.
                case LocalConsoleCommand.RestoreLogin:
                    consoleOpen = false;
                    SignOut();
                    break;
                case LocalConsoleCommand.Clear:
                    output.Clear();
                    break;
                // Update checks need a runtime; without one the console only says so.
                case LocalConsoleCommand.CheckUpdates:
                    if (runtime is null) Say("Ce launcher ne gère pas de mises à jour.");
                    else Run("updates", runtime.CheckAsync);
                    break;
                default:
                    Say("Commande inconnue. Tapez help.");
                    break;
            }
        };
        // Closing puts the earlier view back without rebuilding it.
        panel.Children.Add(Row(Action("Fermer la console", () => { consoleOpen = false; view.Content = previous; })));
    }
}
