namespace RaftNavigator.Desktop;

public static class VitalColors
{
    static readonly Color Low = Color.FromArgb(255, 97, 97);

    public static Color Normal(string label) => label switch
    {
        "HP" => Color.FromArgb(134, 226, 150),
        "Food" => Color.FromArgb(242, 193, 111),
        _ => Color.FromArgb(108, 187, 255),
    };

    /// <summary>
    /// Unknown values (negative or not finite) are muted; a quarter or less warns.
    /// </summary>
    public static Color For(double value, Color normal, Color muted) =>
        value < 0 || !double.IsFinite(value) ? muted : value <= .25 ? Low : normal;
}
