/*
 * Reads the EXIF orientation tag from an image file and maps it to ExifOrientation, returning null
 * when the tag is missing or not numeric, is outside 1–8, or the file cannot be read.
 */
using Android.Media;
using Xamarin.Forms;
using CyvoTro.Freedom.Services.Interfaces;
using Cyvotro.Common.DI;

namespace Freedom.Droid.Services
{
    [Singleton]
    public class AndroidExifService : IExifService
    {
        public ExifOrientation? GetOrientation(string path)
        {
            try
            {
                var exif = new ExifInterface(path);
                int i;
                if (int.TryParse(exif.GetAttribute(ExifInterface.TagOrientation), out i))
                {
                    // EXIF defines orientation only for values 1 through 8, so any other number is
                    // reported as unknown rather than cast to an undefined enum value.
                    return i >= 1 && i <= 8 ? (ExifOrientation?)i : null;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }
    }
}
