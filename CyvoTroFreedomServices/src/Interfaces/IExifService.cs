/*
 * Contract reading an image file's orientation, with a nullable result.
 */
namespace CyvoTro.Freedom.Services.Interfaces
{
    public interface IExifService
    {
        ExifOrientation? GetOrientation(string path);
    }
    /// <summary>
    /// Values are the EXIF orientation tag codes 1 to 8, so members are not listed in numeric
    /// order.
    /// </summary>
    public enum ExifOrientation {
        ZeroDegrees = 1,
        ZeroDegreesMirrored = 2,
        OneEightyDegrees = 3,
        OneEightyDegreesMirrored = 4,
        NinetyDegrees = 6,
        NinetyDegreesMirrored = 5,
        TwoSeventyDegrees = 8,
        TwoSeventyDegreesMirrored = 7
    }
}
