// Stands in for Xamarin.Essentials' MediaPicker (the camera): a photo is the next picture file in a folder the host sets, else a blank placeholder PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;

namespace Xamarin.Essentials
{
    public static class MediaPicker
    {
        private static readonly HashSet<string> _taken = new HashSet<string>();

        /// <summary>The folder whose pictures the camera "takes", in name order, each once.</summary>
        public static string PictureFolder { get; set; }

        public static Task<FileResult> CapturePhotoAsync()
        {
            lock (_taken)
            {
                var next = PictureFolder != null && Directory.Exists(PictureFolder)
                    ? Directory.GetFiles(PictureFolder).OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault(f => !_taken.Contains(f))
                    : null;
                if (next != null)
                {
                    _taken.Add(next);
                    return Task.FromResult(new FileResult(next));
                }
            }

            return Task.FromResult(new FileResult(WritePlaceholder()));
        }

        private static string WritePlaceholder()
        {
            var path = Path.Combine(Path.GetTempPath(), $"freedom-photo-{Guid.NewGuid():N}.png");
            using (var bitmap = new SKBitmap(640, 480))
            {
                bitmap.Erase(SKColors.White);
                using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                using (var file = File.Create(path))
                {
                    data.SaveTo(file);
                }
            }

            return path;
        }
    }
}
