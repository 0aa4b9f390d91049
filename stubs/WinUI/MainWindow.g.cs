// Stands in for the code the WinUI XAML compiler generates from src/MainWindow.xaml
// (MainWindow.g.cs and MainWindow.g.i.cs).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// gives the x:Name fields their types and wires the handlers the XAML names, so the code-behind
// is checked against the real WinUI types. Keep it in step with src/MainWindow.xaml.

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Whisperpad.App;

public sealed partial class MainWindow
{
    internal NavigationView Nav;
    internal Frame ContentFrame;
    internal TextBlock StatusText;

    private bool _contentLoaded;

    /// <summary>Loads the XAML into this window, finds the named elements and wires their handlers.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/MainWindow.xaml"));

        // A Window is not a FrameworkElement, so names are looked up from its content.
        var root = (FrameworkElement)Content;
        Nav = (NavigationView)root.FindName("Nav");
        ContentFrame = (Frame)root.FindName("ContentFrame");
        StatusText = (TextBlock)root.FindName("StatusText");

        Nav.SelectionChanged += Nav_SelectionChanged;
    }
}
