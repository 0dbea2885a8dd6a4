/*
 * Encodes a 400×300 white PNG and passes it to PictureService.ResizeAndAnnotate for each EXIF
 * rotation. It then decodes the returned JPEG to check its size and where the black caption band
 * sits.
 */
using System.IO;
using CyvoTro.Freedom.Services.Implementation;
using SkiaSharp;
using Xunit;

namespace Freedom.Tests.Services
{
    /// <summary>
    /// Photos are turned by their EXIF rotation, scaled to fit and captioned before they are kept.
    /// </summary>
    public class PictureServiceTests
    {
        /// <summary>
        /// At 0 and 180 the image stays landscape, so 400×300 fitted to 100 gives 100×75. At 90 and
        /// 270 the sides swap to 300×400, which gives 75×100.
        /// </summary>
        [Theory]
        [InlineData(0, 100, 75)]
        [InlineData(90, 75, 100)]
        [InlineData(180, 100, 75)]
        [InlineData(270, 75, 100)]
        public void ResizeAndAnnotate_TurnsScalesAndCaptionsTheJpeg(int rotation, int width, int height)
        {
            using var source = new SKBitmap(400, 300);
            source.Erase(SKColors.White);
            var png = new MemoryStream(SKImage.FromBitmap(source).Encode(SKEncodedImageFormat.Png, 100).ToArray());

            var jpeg = new PictureService(null).ResizeAndAnnotate(png, "A-1", maxSize: 100, quality: 90, textSize: 10, rotation: rotation);

            using var result = SKBitmap.Decode(jpeg);
            Assert.Equal((width, height), (result.Width, result.Height));
            // The wide thresholds, below 64 and above 192, allow for JPEG artifacts. A pixel near
            // the top-right corner must fall in the caption band, and one near the bottom center
            // must stay white.
            Assert.True(result.GetPixel(width - 2, 1).Red < 64, "caption band is black");
            Assert.True(result.GetPixel(width / 2, height - 2).Red > 192, "the photo below stays white");
        }
    }
}
