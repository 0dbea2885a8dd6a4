namespace Cyvotro.Common.Devices
{
    /// <summary>
    /// Analyzer models; the short names are the same values as the upper-case ones.
    /// </summary>
    public enum DeviceType
    {
        PHX21 = 0,
        Phx = PHX21,
        PHX42 = 1,
        TVA1000B = 2,
        Tva = TVA1000B,
        TVA2020 = 3,
        Tva2020 = TVA2020,
        Phx42Sim = 4
    }
}
