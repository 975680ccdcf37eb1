namespace ThunderScreen.App.ViewModels;

/// <summary>
/// One entry of a picker: the value the view model acts on and the text the list shows. A class,
/// because the panel tests selections for null; Value itself may be null ("none", "system default").
/// </summary>
public sealed record Option<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
