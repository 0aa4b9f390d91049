using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Whisperpad.App.Services;

/// <summary>
/// Page content is not always in the visual tree when its Loaded event fires, so focusing from
/// there silently does nothing — which left Select buttons unable to take focus and every other
/// list unable to receive it. One retry on the next tick is not enough either: focusable rows
/// mount gradually, and WinUI's own restoration lands after.
/// </summary>
internal static class FocusHelper
{
    /// <summary>
    /// Retries every 60 ms for at most 16 ticks, about one second, and stops early once the page
    /// leaves the tree (XamlRoot null).
    /// </summary>
    public static void Claim(Control target, Func<Control?>? resolve = null)
    {
        var timer = target.DispatcherQueue.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(60);
        var ticks = 0;
        DependencyObject? claimed = null;
        timer.Tick += (t, _) =>
        {
            if (++ticks > 16 || target.XamlRoot is null) { t.Stop(); return; }
            var focused = FocusManager.GetFocusedElement(target.XamlRoot) as DependencyObject;
            // Re-resolved on every tick so a container that mounts late can become the goal; a
            // null result falls back to target.
            var goal = resolve?.Invoke() ?? target;
            // Focus already inside the goal is only remembered, not set again, so the timer keeps
            // watching without fighting the user.
            if (focused is not null && IsWithin(focused, goal)) { claimed = focused; return; }
            // Focus was ours and has since moved elsewhere in the content, not to the
            // navigation; someone else put it there, so stop fighting it.
            if (claimed is not null && focused is not null && focused != claimed
                && IsWithin(focused, target.XamlRoot.Content)
                && !IsNavigation(focused))
            {
                t.Stop();
                return;
            }
            goal.Focus(FocusState.Programmatic);
        };
        timer.Start();
    }

    private static bool IsWithin(DependencyObject element, DependencyObject ancestor)
    {
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor)) return true;
        }
        return false;
    }

    private static bool IsNavigation(DependencyObject element)
    {
        for (DependencyObject? current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is NavigationViewItem) return true;
        }
        return false;
    }

    /// <summary>
    /// SelectedIndex -1 falls back to the first row; a row not yet realised falls back to the list
    /// itself.
    /// </summary>
    public static Control SelectedContainer(ListViewBase list) =>
        list.ContainerFromIndex(Math.Max(0, list.SelectedIndex)) as Control ?? list;
}
