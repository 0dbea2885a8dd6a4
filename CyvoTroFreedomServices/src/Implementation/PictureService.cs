/*
 * Captures a photo with the device camera and turns it into JPEG bytes. TakePicture reads the EXIF
 * orientation through IExifService, maps it to a rotation of 0, 90, 180 or 270 degrees and hands
 * the photo stream to ResizeAndAnnotate on the thread pool. ResizeAndAnnotate turns the bitmap
 * upright, shrinks it so its longer side is at most maxSize, optionally draws a caption bar across
 * the top and encodes the result as JPEG at the given quality.
 */
using CyvoTro.Freedom.Services.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Essentials;
using Cyvotro.Common.DI;

namespace CyvoTro.Freedom.Services.Implementation
{

    [Singleton]
    public class PictureService : IPictureService
    {
        private readonly IExifService _exifService;

        public PictureService(IExifService exifService)
        {
            _exifService = exifService;
        }
        
        public async Task<byte[]?> TakePicture(string textOverlay = null, int maxSize = 1000, int quality = 20, int textSize = 48)
        {
            // A null photo means no picture was captured, and the method returns null before any
            // stream is opened.
            var photo = await MediaPicker.CapturePhotoAsync();
            if (photo == null) { return null; }

            Stream fileStream = null;
            try
            {
                var readStream = await photo.OpenReadAsync();
                fileStream = readStream;

                var orientation = _exifService.GetOrientation(photo.FullPath);

                // Mirrored orientations get the same rotation as their unmirrored pair, with no
                // flip applied; an orientation outside the listed values throws, while a missing
                // one leaves the image unrotated.
                int rotation = 0;
                if (orientation.HasValue)
                {
                    switch (orientation.Value)
                    {
                        case ExifOrientation.ZeroDegrees:
                            //no rotation
                            break;
                        case ExifOrientation.ZeroDegreesMirrored:
                            //no rotation
                            break;
                        case ExifOrientation.OneEightyDegrees:
                        case ExifOrientation.OneEightyDegreesMirrored:
                            rotation = 180;
                            break;
                        case ExifOrientation.NinetyDegrees:
                        case ExifOrientation.NinetyDegreesMirrored:
                            rotation = 90;
                            break;
                        case ExifOrientation.TwoSeventyDegrees:
                        case ExifOrientation.TwoSeventyDegreesMirrored:
                            rotation = 270;
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // Decoding and scaling are CPU work, so they run off the calling thread; the
                // finally below disposes the stream whether or not this succeeds.
                return await Task.Run(() => ResizeAndAnnotate(fileStream, textOverlay, maxSize, quality, textSize, rotation));
            }
            finally
            {
                fileStream?.Dispose();
            }
        }

        /// <summary>
        /// Disposes fileStream when done, so the caller cannot reuse it. A maxSize of 0 or less
        /// disables scaling; rotation must be 0, 90, 180 or 270 for the translate below to keep the
        /// image on the canvas.
        /// </summary>
        public byte[] ResizeAndAnnotate(Stream fileStream,
            string textOverlay = null,
            int maxSize = 1000,
            int quality = 20,
            int textSize = 48,
            int rotation = 0)
        {
            SKBitmap inputBitmap = null;
            SKBitmap outputBitmap = null;
            SKPaint textpaint = null;
            SKPaint rectPaint = null;
            SKCanvas cv = null;
            SKData imageData = null;
            try
            {
                inputBitmap = SKBitmap.Decode(fileStream);

                if (rotation != 0)
                {
                    // Width and height swap for 90 and 270 degrees. The translate moves the
                    // rotated image back onto the canvas for each angle.
                    bool swap = rotation == 90 || rotation == 270;
                    var newBmp = swap
                        ? new SKBitmap(inputBitmap.Height, inputBitmap.Width)
                        : new SKBitmap(inputBitmap.Width, inputBitmap.Height);
                    using (var canvas = new SKCanvas(newBmp))
                    {
                        // Example: a 4000x3000 photo with rotation 90 gets a 3000x4000 canvas
                        // translated by (3000, 0), so turning clockwise about the origin lands the
                        // image inside it; 180 translates by the full width and height, 270 by (0,
                        // height).
                        canvas.Translate(rotation == 270 ? 0 : newBmp.Width, rotation == 90 ? 0 : newBmp.Height);
                        canvas.RotateDegrees(rotation);
                        canvas.DrawBitmap(inputBitmap, 0, 0);
                        inputBitmap.Dispose();
                        inputBitmap = newBmp;
                    }
                }

                int width = inputBitmap.Width;
                int height = inputBitmap.Height;

                if (maxSize > 0)
                {
                    if (inputBitmap.Width > maxSize || inputBitmap.Height > maxSize)
                    {
                        // The longer side sets the scale, keeping the aspect ratio; e.g. 3000x4000
                        // with maxSize 1000 gives scale 0.25 and 750x1000. Casting to int drops
                        // fractions.
                        if (inputBitmap.Width >= inputBitmap.Height)
                        {
                            double scale = ((double)maxSize / inputBitmap.Width);
                            width = (int)(scale * inputBitmap.Width);
                            height = (int)(scale * inputBitmap.Height);
                        }
                        else
                        {
                            double scale = ((double)maxSize / inputBitmap.Height);
                            width = (int)(scale * inputBitmap.Width);
                            height = (int)(scale * inputBitmap.Height);
                        }
                    }
                }

                // When no scaling is needed, the input bitmap itself becomes the output, so the
                // caption is drawn onto it directly.
                if (width == inputBitmap.Width && height == inputBitmap.Height)
                {
                    outputBitmap = inputBitmap;
                }
                else
                {
                    //create a scaled image
                    outputBitmap = new SKBitmap(width, height);
                    inputBitmap.ScalePixels(outputBitmap, SKFilterQuality.High);
                }

                if (!string.IsNullOrWhiteSpace(textOverlay))
                {
                    //add overlay
                    textpaint = new SKPaint { TextSize = textSize, Color = SKColors.White };
                    rectPaint = new SKPaint { Color = SKColors.Black };

                    var text = textOverlay;
                    SKRect textRec;
                    textRec = new SKRect();
                    textpaint.MeasureText(text, ref textRec);
                    // Shrinks the font one point at a time until the text plus a 4-pixel margin
                    // fits the image width, stopping at size 0 if it never fits.
                    while (textRec.Width + 4 > outputBitmap.Width && textpaint.TextSize > 0)
                    {
                        textpaint.TextSize--;
                        textpaint.MeasureText(text, ref textRec);
                    }
                    cv = new SKCanvas(outputBitmap);
                    // The black bar spans the full width and is 4 pixels taller than the text;
                    // drawing at -Top + 2 puts the top of the glyphs 2 pixels below the bar's top
                    // edge, 4 pixels in from the left.
                    cv.DrawRect(0, 0, outputBitmap.Width, textRec.Height + 4, rectPaint);
                    cv.DrawText(text, 4, -textRec.Top + 2, textpaint);
                    cv.Flush();
                }

                // just to make sure the image is JPEG
                imageData = SKImage.FromBitmap(outputBitmap).Encode(SKEncodedImageFormat.Jpeg, quality);
                // Quality goes to Skia's JPEG encoder on its 0 to 100 scale, so the default of 20
                // gives small output; the bytes are copied out before imageData is disposed in the
                // finally.
                return imageData.ToArray();
            }
            finally
            {
                imageData?.Dispose();
                cv?.Dispose();
                rectPaint?.Dispose();
                textpaint?.Dispose();
                outputBitmap?.Dispose();
                inputBitmap?.Dispose();

                fileStream?.Dispose();
            }
        }

    }
}
