namespace Whisperpad.App.Views;

/// <summary>Id/label pair for a combo box.</summary>
public sealed record Choice(string Id, string Label)
{
    /// <summary>
    /// The combo box shows the label rather than the record's default text.
    /// </summary>
    public override string ToString() => Label;
}
