/*
 * Shows a checkout URL in an embedded WebView2 window, with a button above it that opens the same
 * URL in the system browser. After loading, the browser gets its own profile folder, and web
 * messages, dev tools, permissions, downloads and pop-ups are turned off. Each navigation is
 * filtered: non-HTTPS, non-443 or user-info URLs are blocked, the merchant's own host closes the
 * window, and only Stripe hosts may load.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using WpfButton = System.Windows.Controls.Button;
using WpfDock = System.Windows.Controls.Dock;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfMessageBox = System.Windows.MessageBox;
using WpfThickness = System.Windows.Thickness;
using WpfWindow = System.Windows.Window;

namespace RaltaRel.Launcher;

internal sealed class CheckoutWindow : WpfWindow
{
    readonly Uri checkout;
    readonly WebView2 browser = new();
    bool closed;

    public CheckoutWindow(Uri checkout)
    {
        this.checkout = checkout;
        Title = "Paiement sécurisé · ZenviRix";
        Width = 1050;
        Height = 820;
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
        var panel = new WpfDockPanel();
        var open = new WpfButton { Content = "Continuer ce paiement dans mon navigateur", Padding = new WpfThickness(12) };
        open.Click += (_, _) => Process.Start(new ProcessStartInfo(checkout.AbsoluteUri) { UseShellExecute = true });
        WpfDockPanel.SetDock(open, WpfDock.Top);
        panel.Children.Add(open);
        panel.Children.Add(browser);
        Content = panel;
        Closed += (_, _) => { closed = true; browser.Dispose(); };
        Loaded += Initialize;
    }

    async void Initialize(object? sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RaltaRel", "Payments", "WebView");
            var env = await CoreWebView2Environment.CreateAsync(null, folder);
            await browser.EnsureCoreWebView2Async(env);
            // Setup stops if the window closed while the browser was starting, since Closed has
            // already disposed the control.
            if (closed) return;
            var c = browser.CoreWebView2;
            c.Settings.IsWebMessageEnabled = false;
            c.Settings.AreDevToolsEnabled = false;
            c.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
            c.DownloadStarting += (_, args) => args.Cancel = true;
            c.NavigationStarting += (_, args) =>
            {
                if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var value) || value.Scheme != "https"
                    || value.Port != 443 || value.UserInfo.Length != 0)
                {
                    args.Cancel = true; return;
                }
                // A navigation to this host closes the window instead of loading.
                if (value.Host == "zenvirix.com") { args.Cancel = true; Close(); return; }
                // Allowed hosts are stripe.com, checkout.stripe.com or any subdomain of
                // stripe.com; "notstripe.com" fails because the suffix check includes the leading
                // dot.
                if (value.Host is not ("checkout.stripe.com" or "stripe.com") && !value.Host.EndsWith(".stripe.com", StringComparison.Ordinal))
                {
                    args.Cancel = true;
                    WpfMessageBox.Show(this, "Ce moyen de paiement nécessite votre navigateur. Utilisez le bouton en haut de la fenêtre.", "Paiement");
                }
            };
            // Pop-ups are swallowed without opening anywhere.
            c.NewWindowRequested += (_, args) => args.Handled = true;
            c.Navigate(checkout.AbsoluteUri);
        }
        catch (Exception)
        {
            // A failure only shows a message; the browser button above stays usable.
            if (!closed) WpfMessageBox.Show(this, "Le paiement intégré est indisponible. Vous pouvez continuer dans votre navigateur.", "Paiement");
        }
    }
}
