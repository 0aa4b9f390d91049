// Stands in for the code the WinUI XAML compiler generates from src/Views/CloudPage.xaml
// (CloudPage.g.cs and CloudPage.g.i.cs).
// That compiler cannot run off Windows, so this is compiled there instead, and only there: it
// gives the x:Name fields their types and wires the handlers the XAML names, so the code-behind
// is checked against the real WinUI types. Keep it in step with src/Views/CloudPage.xaml.

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Whisperpad.App.Views;

public sealed partial class CloudPage
{
    internal ListView List;
    internal TextBlock DetailName;
    internal TextBlock DetailSummary;
    internal HyperlinkButton KeyLink;
    internal TextBlock KeyStatus;
    internal PasswordBox KeyBox;
    internal TextBlock ResultText;
    internal ComboBox ModelBox;
    internal Button UseButton;
    internal Button SaveButton;
    internal Button TestButton;
    internal Button RemoveButton;

    private bool _contentLoaded;

    /// <summary>Loads the XAML into this page, finds the named elements and wires their handlers.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        Application.LoadComponent(this, new Uri("ms-appx:///src/Views/CloudPage.xaml"));

        List = (ListView)FindName("List");
        DetailName = (TextBlock)FindName("DetailName");
        DetailSummary = (TextBlock)FindName("DetailSummary");
        KeyLink = (HyperlinkButton)FindName("KeyLink");
        KeyStatus = (TextBlock)FindName("KeyStatus");
        KeyBox = (PasswordBox)FindName("KeyBox");
        ResultText = (TextBlock)FindName("ResultText");
        ModelBox = (ComboBox)FindName("ModelBox");
        UseButton = (Button)FindName("UseButton");
        SaveButton = (Button)FindName("SaveButton");
        TestButton = (Button)FindName("TestButton");
        RemoveButton = (Button)FindName("RemoveButton");

        List.SelectionChanged += List_SelectionChanged;
        KeyBox.KeyDown += KeyBox_KeyDown;
        ModelBox.SelectionChanged += ModelBox_SelectionChanged;
        ModelBox.TextSubmitted += ModelBox_TextSubmitted;
        UseButton.Click += Use_Click;
        SaveButton.Click += Save_Click;
        TestButton.Click += Test_Click;
        RemoveButton.Click += Remove_Click;
    }
}
