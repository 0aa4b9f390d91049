// Stands in for the code the WinUI XAML compiler generates from src/Views/DictatePage.xaml
// (DictatePage.g.cs and DictatePage.g.i.cs).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// gives the x:Name fields their types and wires the handlers the XAML names, so the code-behind
// is checked against the real WinUI types. Keep it in step with src/Views/DictatePage.xaml.

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;

namespace Whisperpad.App.Views;

public sealed partial class DictatePage
{
    internal TextBlock Intro;
    internal InfoBar NoModelBar;
    internal Button OpenModelsButton;
    internal Ellipse StateDot;
    internal TextBlock StateTitle;
    internal TextBlock StateDetail;
    internal ProgressBar LevelMeter;
    internal Button ToggleButton;
    internal FontIcon ToggleIcon;
    internal TextBlock ToggleText;
    internal Button CancelButton;
    internal ComboBox ModelBox;
    internal ComboBox LanguageBox;
    internal TextBlock ModelNote;
    internal TextBox LastText;
    internal Button CopyButton;
    internal Button FileButton;

    private bool _contentLoaded;

    /// <summary>Loads the XAML into this page, finds the named elements and wires their handlers.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/Views/DictatePage.xaml"));

        Intro = (TextBlock)FindName("Intro");
        NoModelBar = (InfoBar)FindName("NoModelBar");
        OpenModelsButton = (Button)FindName("OpenModelsButton");
        StateDot = (Ellipse)FindName("StateDot");
        StateTitle = (TextBlock)FindName("StateTitle");
        StateDetail = (TextBlock)FindName("StateDetail");
        LevelMeter = (ProgressBar)FindName("LevelMeter");
        ToggleButton = (Button)FindName("ToggleButton");
        ToggleIcon = (FontIcon)FindName("ToggleIcon");
        ToggleText = (TextBlock)FindName("ToggleText");
        CancelButton = (Button)FindName("CancelButton");
        ModelBox = (ComboBox)FindName("ModelBox");
        LanguageBox = (ComboBox)FindName("LanguageBox");
        ModelNote = (TextBlock)FindName("ModelNote");
        LastText = (TextBox)FindName("LastText");
        CopyButton = (Button)FindName("CopyButton");
        FileButton = (Button)FindName("FileButton");

        OpenModelsButton.Click += OpenModels_Click;
        ToggleButton.Click += Toggle_Click;
        CancelButton.Click += Cancel_Click;
        ModelBox.SelectionChanged += ModelBox_SelectionChanged;
        LanguageBox.SelectionChanged += LanguageBox_SelectionChanged;
        CopyButton.Click += Copy_Click;
        FileButton.Click += File_Click;
    }
}
