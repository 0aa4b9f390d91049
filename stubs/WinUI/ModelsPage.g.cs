// Stands in for the code the WinUI XAML compiler generates from src/Views/ModelsPage.xaml
// (ModelsPage.g.cs and ModelsPage.g.i.cs).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// gives the x:Name fields their types and wires the handlers the XAML names, so the code-behind
// is checked against the real WinUI types. Keep it in step with src/Views/ModelsPage.xaml.

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Whisperpad.App.Views;

public sealed partial class ModelsPage
{
    internal TextBlock FolderText;
    internal ListView List;
    internal TextBlock DetailName;
    internal TextBlock DetailSummary;
    internal TextBlock DetailLanguages;
    internal TextBlock DetailStatus;
    internal ProgressBar Progress;
    internal Button DownloadButton;
    internal Button UseButton;
    internal Button CancelButton;
    internal Button DeleteButton;

    private bool _contentLoaded;

    /// <summary>Loads the XAML into this page, finds the named elements and wires their handlers.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/Views/ModelsPage.xaml"));

        FolderText = (TextBlock)FindName("FolderText");
        List = (ListView)FindName("List");
        DetailName = (TextBlock)FindName("DetailName");
        DetailSummary = (TextBlock)FindName("DetailSummary");
        DetailLanguages = (TextBlock)FindName("DetailLanguages");
        DetailStatus = (TextBlock)FindName("DetailStatus");
        Progress = (ProgressBar)FindName("Progress");
        DownloadButton = (Button)FindName("DownloadButton");
        UseButton = (Button)FindName("UseButton");
        CancelButton = (Button)FindName("CancelButton");
        DeleteButton = (Button)FindName("DeleteButton");

        List.SelectionChanged += List_SelectionChanged;
        DownloadButton.Click += Download_Click;
        UseButton.Click += Use_Click;
        CancelButton.Click += Cancel_Click;
        DeleteButton.Click += Delete_Click;

        // Handlers on elements without a name: the real compiler wires them by position in the
        // tree; here they are only converted to the event's delegate type, which checks them.
        _ = new RoutedEventHandler(OpenFolder_Click); // HyperlinkButton "Open folder", Click
    }

    /// <summary>Never called: checks the x:Bind paths of the list's DataTemplate (ModelItem).</summary>
    private static void CheckBindings(ModelItem item)
    {
        _ = item.Title;
        _ = item.StatusText;
    }
}
