using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Whisperpad.Core.Platform;

namespace Whisperpad.App.Services;

/// <summary>The two ways an announcement can reach a screen reader from inside this app.</summary>
internal static class Announcer
{
    public static void Announce(string message)
    {
        var window = AppHost.Window;
        // A notification event needs a live element in a window that is in front; otherwise it
        // falls through to direct speech.
        if (window is { IsForeground: true, Content: { } content })
        {
            // Uses the existing peer first and creates one only when the element has none yet.
            var peer = FrameworkElementAutomationPeer.FromElement(content)
                       ?? FrameworkElementAutomationPeer.CreatePeerForElement(content);
            // ImportantMostRecent lets a newer status replace a queued older one instead of adding
            // to a backlog.
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent,
                message,
                "Whisperpad.Status");
            return;
        }

        // The window is in the tray, so there is no control to raise an event on.
        ScreenReader.Speak(message);
    }

    /// <summary>
    /// Sets text that a screen reader announces as it changes. A <c>UIA_LiveRegionChangedEventId</c>
    /// event is reliable; a ToolTip in Narrator's virtual window is not.
    /// </summary>
    public static void SetLiveText(this TextBlock block, string text)
    {
        // Setting the same text again would raise the event and repeat the announcement.
        if (block.Text == text)
        {
            return;
        }

        block.Text = text;
        var peer = FrameworkElementAutomationPeer.FromElement(block)
                   ?? FrameworkElementAutomationPeer.CreatePeerForElement(block);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    /// <summary>The native handle of <paramref name="window"/>, as the Win32 layer wants it.</summary>
    public static nint Hwnd(this Window window) => WinRT.Interop.WindowNative.GetWindowHandle(window);
}
