namespace Poe2PriceHelperKR.Matcher;

/// <summary>
/// One reward row read off the screen and matched to a Korean item name.
/// A class, not a record, so rows key a dictionary by reference.
/// </summary>
public class RecognizedItemRow
{
    public string ItemNameKo { get; set; } = string.Empty;
    public string NinjaKey { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;
    public int Count { get; set; } = 1;
    public int? Level { get; set; }
    public double Confidence { get; set; }

    /// <summary>
    /// Bounding box of the row in physical screen pixels.
    /// </summary>
    public int ScreenX { get; set; }
    public int ScreenY { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
}
