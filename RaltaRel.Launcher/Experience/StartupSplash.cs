/*
 * Shows a small borderless black splash and reports whether it ran its full 1.2 seconds or was
 * closed first. The done completion source decides the result: the Closed handler and
 * ShowSequenceAsync both try to set it, and whichever succeeds first wins.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RaltaRel.Launcher.Experience;

/// <summary>A short borderless window with the product's name, shown before the launcher.</summary>
public sealed class StartupSplash : Window
{
    /// <summary>
    /// Continuations run asynchronously, so a result set inside the Closed handler does not resume
    /// the awaiting caller inside that handler.
    /// </summary>
    readonly TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public StartupSplash()
    {
        Title = "ZenviRix";
        Width = 420; Height = 220;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.Black;
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "ZenviRix", FontSize = 40, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "Applications · démarrage…", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center });
        Content = panel;
        // Escape closes the window early, which through Closed sets the result to false.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Closed += (_, _) => done.TrySetResult(false);
    }

    /// <summary>True when the splash ran through, false when the user closed it first.</summary>
    public async Task<bool> ShowSequenceAsync()
    {
        Show();
        await Task.WhenAny(Task.Delay(1200), done.Task);
        // If Closed has already set false, TrySetResult(true) fails and the window is not closed
        // again. Otherwise Close raises Closed, and its TrySetResult(false) then does nothing.
        if (!done.TrySetResult(true)) return false;
        Close();
        return true;
    }
}
