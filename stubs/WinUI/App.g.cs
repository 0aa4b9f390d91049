// Stands in for the code the WinUI XAML compiler generates from src/App.xaml
// (App.g.cs and App.g.i.cs, with its Program.Main).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// loads the application's XAML and gives the app the entry point the compiler would. Keep it in
// step with src/App.xaml.

using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace Whisperpad.App;

public partial class App
{
    private bool _contentLoaded;

    /// <summary>Loads App.xaml, which brings in the WinUI control styles.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/App.xaml"));
    }
}

/// <summary>The entry point, as the XAML compiler writes it for a WinUI app.</summary>
public static class Program
{
    [DllImport("Microsoft.ui.xaml.dll")]
    private static extern void XamlCheckProcessRequirements();

    [STAThread]
    private static void Main(string[] args)
    {
        XamlCheckProcessRequirements();
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            // Lets awaits in the app come back to the UI thread.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
