// Stands in for the code the WinUI XAML compiler generates from src/Views/HistoryPage.xaml
// (HistoryPage.g.cs and HistoryPage.g.i.cs).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// gives the x:Name fields their types and wires the handlers the XAML names, so the code-behind
// is checked against the real WinUI types. Keep it in step with src/Views/HistoryPage.xaml.

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Whisperpad.App.Views;

public sealed partial class HistoryPage
{
    internal TextBlock EmptyText;
    internal ListView List;
    internal Button CopyButton;
    internal Button ClearButton;
    internal TextBlock Intro;

    private bool _contentLoaded;

    /// <summary>Loads the XAML into this page, finds the named elements and wires their handlers.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/Views/HistoryPage.xaml"));

        EmptyText = (TextBlock)FindName("EmptyText");
        List = (ListView)FindName("List");
        CopyButton = (Button)FindName("CopyButton");
        ClearButton = (Button)FindName("ClearButton");
        Intro = (TextBlock)FindName("Intro");

        List.DoubleTapped += List_DoubleTapped;
        CopyButton.Click += Copy_Click;
        ClearButton.Click += Clear_Click;
    }

    /// <summary>Never called: checks the x:Bind paths of the list's DataTemplate (HistoryItem).</summary>
    private static void CheckBindings(HistoryItem item)
    {
        _ = item.Entry.Text;
        _ = item.Meta;
    }
}
