using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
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
    readonly ILauncherRuntime? runtime;
    readonly LauncherClient client = new();
    readonly ModuleInstaller installer;
    readonly LocalApplications applications;
    readonly ConsoleAccessGate gate = ConsoleAccessGate.CreateDefault();
    readonly CancellationTokenSource lifetime = new();
    readonly string device;
    readonly TextBlock status = new() { Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap };
    readonly ContentControl view = new();
    readonly TextBlock updateStatus = new() { TextWrapping = TextWrapping.Wrap };
    readonly ProgressBar updateProgress = new() { Height = 6, Maximum = 100 };
    readonly Button check = new() { Content = "Rechercher une mise à jour" };
    readonly Button download = new() { Content = "Télécharger" };
    readonly Button restart = new() { Content = "Installer et redémarrer" };
    bool consoleOpen;

    public LauncherWindow(bool verifyUi, ILauncherRuntime? runtime = null)
    {
        this.runtime = runtime;
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaltaRel");
        installer = new ModuleInstaller(Path.Combine(local, "TELVINIA"), new HttpClient(ServerHttp.CreateHandler()));
        applications = new LocalApplications(Path.Combine(local, "Applications"));
        device = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "RaltaRel.Launcher.Device\n" + Environment.MachineName + "\n" + Environment.UserDomainName + "\\" + Environment.UserName)));
        Title = "ZenviRix Applications";
        Width = 960; Height = 680; MinWidth = 640; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var page = new DockPanel();
        DockPanel.SetDock(status, Dock.Top);
        page.Children.Add(status);
        if (runtime is not null)
        {
            var updates = Row(updateStatus, updateProgress, check, download, restart);
            updates.Orientation = Orientation.Vertical;
            DockPanel.SetDock(updates, Dock.Bottom);
            page.Children.Add(updates);
            check.Click += async (_, _) => await runtime.CheckAsync();
            download.Click += async (_, _) => await runtime.DownloadAsync();
            restart.Click += (_, _) => { if (runtime.ScheduleRestart()) Close(); };
            runtime.Changed += () => Dispatcher.BeginInvoke(RefreshUpdates);
            RefreshUpdates();
        }
        page.Children.Add(new ScrollViewer { Content = view, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = page;
        PreviewKeyDown += (_, e) => { if (e.Key == Key.F12 && !verifyUi) OpenConsole(); };
        Closed += async (_, _) =>
        {
            lifetime.Cancel();
            client.Dispose();
            if (runtime is not null) await runtime.DisposeAsync();
        };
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
        if (runtime is not null) Loaded += async (_, _) => await runtime.CheckQuietlyAsync();
        ShowSignIn();
    }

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

    static void Browse(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    async void Run(string action, Func<Task> work)
    {
        IsEnabled = false;
        try { await work(); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception exception) { status.Text = PublicFailure.Describe(exception, action); }
        finally { IsEnabled = true; }
    }

    void RefreshUpdates()
    {
        var state = runtime!.Updates;
        updateStatus.Text = state.Status + (state.AvailableVersion is { } version ? " Version " + version + "." : "")
            + (state.Transfer is { } t ? $" {t.Received / 1048576.0:F1} / {t.Total / 1048576.0:F1} Mo" : "");
        updateProgress.Value = state.Progress;
        check.IsEnabled = state.CanCheck;
        download.IsEnabled = state.CanDownload;
        restart.IsEnabled = state.CanRestart;
    }

    void ShowSignIn()
    {
        var email = new TextBox { Width = 280 };
        var password = new PasswordBox { Width = 280 };
        var code = new TextBox { Width = 120 };
        var mfa = Row(new Label { Content = "Code de connexion" }, code);
        mfa.Visibility = Visibility.Collapsed;
        string? challenge = null;
        var form = new StackPanel();
        form.Children.Add(Row(new Label { Content = "E-mail", Width = 120 }, email));
        form.Children.Add(Row(new Label { Content = "Mot de passe", Width = 120 }, password));
        form.Children.Add(mfa);
        form.Children.Add(Row(
            Action("Se connecter", () => Run("login", async () =>
            {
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
                ShowAccount(await client.HeartbeatAsync(lifetime.Token));
            })),
            Action("Se connecter avec le navigateur", () => Run("login", async () => ShowAccount(
                await client.SignInAsync(uri => Browse(uri.AbsoluteUri), text => status.Text = text, lifetime.Token))))));
        view.Content = form;
        status.Text = "Connectez-vous à votre compte ZenviRix.";
    }

    void SignOut() => Run("logout", async () =>
    {
        await client.SignOutAsync(lifetime.Token);
        ShowSignIn();
    });

    async Task Refresh() => ShowAccount(await client.HeartbeatAsync(lifetime.Token));

    void ShowAccount(LauncherAccount account)
    {
        var list = new StackPanel();
        list.Children.Add(Row(new Label { Content = "Bonjour " + account.DisplayName }, Action("Se déconnecter", SignOut)));
        if (account.UpdateRequired)
            list.Children.Add(Row(new Label { Content = "Une nouvelle version du launcher est requise : " + account.LatestVersion + "." }));
        if (account.Applications.Contains("telvinia")) list.Children.Add(Telvinia(account));
        if (account.Applications.Contains("theme-studio"))
            list.Children.Add(Row(new Label { Content = "DAVE Theme Studio" }, Action("Ouvrir", () => Run("theme-studio", OpenStudio))));
        if (account.AiStudio)
            list.Children.Add(Row(new Label { Content = "AI Studio Pro" }, Action("Ouvrir", () => new AiStudioWindow(client.AiStudioAsync).Show())));
        foreach (var offer in account.ApplicationCatalog ?? [])
            if (!(account.ApplicationLicenses ?? []).Any(l => l.ApplicationId == offer.ApplicationId))
                list.Children.Add(Row(new Label { Content = offer.Name + " · " + offer.Description },
                    Action("Obtenir la licence gratuite", () => Run("applications", () => AcquireAsync(offer.ApplicationId)))));
        foreach (var module in account.Modules ?? [])
            list.Children.Add(Row(new Label { Content = module.Name + " · " + module.SiteName }, module.Owned
                ? Action("Ouvrir", () => Run("modules", async () => Browse((await client.OpenStoreAsync(module, device, lifetime.Token)).Url)))
                : Action("Acheter · " + module.PriceLabel, () => Run("checkout", () => CheckoutAsync(module)))));
        foreach (var site in account.Sites ?? [])
            list.Children.Add(Row(new Label { Content = site.Name + " · " + site.Domain }, Action("Ouvrir le site", () => Browse(site.OpenUrl)),
                site.CanEdit ? Action("Modifier", () => Browse(site.EditUrl)) : new Label()));
        foreach (var theme in account.EditableThemes ?? [])
            list.Children.Add(Row(new Label { Content = theme.Name + " · " + theme.SiteName }, Action("Modifier le thème", () => Browse(theme.EditUrl))));
        view.Content = list;
        status.Text = "Connecté.";
    }

    StackPanel Telvinia(LauncherAccount account)
    {
        var row = Row(new Label { Content = "TELVINIA" });
        var bundled = runtime?.HasBundledModule == true;
        var installed = bundled ? runtime!.ModuleVersion : installer.InstalledVersion;
        if (!bundled && account.LauncherRelease.Version != installed)
            row.Children.Add(Action(installed is null ? "Installer " + account.LauncherRelease.Version : "Mettre à jour vers " + account.LauncherRelease.Version,
                () => Run("telvinia", async () =>
                {
                    await installer.InstallAsync(account.LauncherRelease, p => Dispatcher.BeginInvoke(() =>
                        status.Text = $"Téléchargement de TELVINIA : {p.Received * 100 / Math.Max(1, p.Total)} %"), lifetime.Token, client.DownloadTelviniaPackageAsync);
                    ShowAccount(account);
                    status.Text = "TELVINIA " + installer.InstalledVersion + " est installé.";
                })));
        if (installed is null) return row;
        row.Children.Add(Action("Ouvrir", () => Run("telvinia", async () =>
        {
            var token = await client.AuthorizeTelviniaAsync(installed, lifetime.Token);
            Process.Start(new ProcessStartInfo(runtime?.ModuleExecutable ?? installer.Executable(installed), "raltarel-telvinia:" + token) { UseShellExecute = false });
        })));
        if (!bundled)
            row.Children.Add(Action("Supprimer", () => Run("telvinia", async () =>
            {
                installer.Uninstall();
                applications.MarkTelviniaRemoved();
                await Refresh();
            })));
        return row;
    }

    async Task OpenStudio()
    {
        var access = await client.AuthorizeStudioAsync(lifetime.Token);
        var version = typeof(ThemeStudioWindow).Assembly.GetName().Version!.ToString(3);
        if (applications.StudioVersion != version)
            await applications.InstallStudioAsync(AppContext.BaseDirectory, version, lifetime.Token);
        var studio = new ThemeStudioWindow(access.ValidUntil, false, applications.StudioDirectory, client.StudioAsync);
        var renewal = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        renewal.Tick += async (_, _) =>
        {
            try { studio.Renew((await client.AuthorizeStudioAsync(lifetime.Token)).ValidUntil); }
            catch (Exception) { renewal.Stop(); studio.Revoke(); }
        };
        studio.Closed += (_, _) => renewal.Stop();
        renewal.Start();
        studio.Show();
    }

    async Task AcquireAsync(string application)
    {
        var quote = await client.QuoteApplicationAsync(application, lifetime.Token);
        var fields = new[] { quote.FirstName, quote.LastName, "", "", "", "FR" }.Select(text => new TextBox { Text = text, Width = 260 }).ToArray();
        var labels = new[] { "Prénom", "Nom", "Adresse", "Code postal", "Ville", "Pays (code)" };
        var terms = new CheckBox { Content = "J’accepte les CGV et les CGU" };
        var form = new StackPanel();
        form.Children.Add(new TextBlock { Text = quote.Name + " · gratuit · " + quote.DeviceLimit + " ordinateurs · " + quote.AccountName + " (" + quote.Email + ")", Margin = new Thickness(12) });
        for (var i = 0; i < fields.Length; i++) form.Children.Add(Row(new Label { Content = labels[i], Width = 120 }, fields[i]));
        form.Children.Add(Row(terms));
        var dialog = new Window { Title = "Licence gratuite · " + quote.Name, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, Content = form };
        form.Children.Add(Row(Action("Confirmer", () => dialog.DialogResult = true), Action("Annuler", () => dialog.DialogResult = false)));
        if (dialog.ShowDialog() != true) return;
        var billing = new BillingDetails(fields[0].Text.Trim(), fields[1].Text.Trim(), fields[2].Text.Trim(), fields[3].Text.Trim(), fields[4].Text.Trim(), fields[5].Text.Trim());
        await client.AcquireApplicationAsync(application, billing, terms.IsChecked == true, lifetime.Token);
        var name = Environment.MachineName;
        await client.ActivateApplicationAsync(application, device, name[..Math.Min(80, name.Length)], lifetime.Token);
        await Refresh();
        status.Text = "Licence obtenue et cet ordinateur activé.";
    }

    async Task CheckoutAsync(StoreModule module)
    {
        new CheckoutWindow(await client.CheckoutAsync(module, lifetime.Token)) { Owner = this }.ShowDialog();
        if (await client.ConfirmCheckoutAsync(module, lifetime.Token)) await Refresh();
        else status.Text = "Le paiement n’a pas encore été confirmé.";
    }

    void OpenConsole()
    {
        if (consoleOpen) return;
        var password = new PasswordBox { Width = 240 };
        var output = new TextBox { IsReadOnly = true, Height = 240, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var input = new TextBox { Width = 400, Visibility = Visibility.Collapsed };
        var root = new PasswordBox { Width = 240, Visibility = Visibility.Collapsed };
        var panel = new StackPanel();
        panel.Children.Add(Row(new Label { Content = "Console développeur" }, password, root, input));
        panel.Children.Add(output);
        var previous = view.Content;
        view.Content = panel;
        consoleOpen = true;
        void Say(string text) => output.AppendText(text + Environment.NewLine);
        Say("Saisissez le mot de passe de la console.");
        password.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            var result = gate.Verify(password.Password, DateTimeOffset.UtcNow);
            password.Clear();
            if (!result.Accepted)
            {
                Say(result.RetryAfterSeconds > 0 ? $"Trop d’essais. Réessayez dans {result.RetryAfterSeconds} s." : "Mot de passe refusé.");
                return;
            }
            password.Visibility = Visibility.Collapsed;
            input.Visibility = Visibility.Visible;
            Say("Console ouverte. Tapez help.");
        };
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
            switch (DeveloperConsole.Parse(line))
            {
                case LocalConsoleCommand.Help:
                    Say("help · login.skip · login.root · login.reset · clear · updates.check");
                    break;
                case LocalConsoleCommand.SkipLogin:
                    consoleOpen = false;
                    ShowAccount(new LauncherAccount("mode développeur (sans compte)", [], null!));
                    break;
                case LocalConsoleCommand.RootLogin:
                    input.Visibility = Visibility.Collapsed;
                    root.Visibility = Visibility.Visible;
                    Say("Saisissez le mot de passe développeur.");
                    break;
                case LocalConsoleCommand.RestoreLogin:
                    consoleOpen = false;
                    SignOut();
                    break;
                case LocalConsoleCommand.Clear:
                    output.Clear();
                    break;
                case LocalConsoleCommand.CheckUpdates:
                    if (runtime is null) Say("Ce launcher ne gère pas de mises à jour.");
                    else Run("updates", runtime.CheckAsync);
                    break;
                default:
                    Say("Commande inconnue. Tapez help.");
                    break;
            }
        };
        panel.Children.Add(Row(Action("Fermer la console", () => { consoleOpen = false; view.Content = previous; })));
    }
}
