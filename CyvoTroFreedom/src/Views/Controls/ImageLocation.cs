namespace CyvoTro.Freedom.Views.Controls
{
    /// <summary>
    /// Where an ImageButton puts its picture relative to its text.
    /// </summary>
    public enum ImageLocation
    {
        AboveText,
        LeftOfText,
        RightOfText,
        BelowText
    }
}
