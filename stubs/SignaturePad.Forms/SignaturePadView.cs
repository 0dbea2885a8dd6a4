// Stands in for SignaturePad.Forms' SignaturePadView: keeps the strokes drawn on it and renders them to an image with SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// A pad on which strokes are drawn. A host draws with <see cref="AddStroke"/> and wipes with
    /// <see cref="Clear"/>; the pad raises <see cref="StrokeCompleted"/> and <see cref="Cleared"/>
    /// as a finger would.
    /// </summary>
    public class SignaturePadView : View
    {
        public static readonly BindableProperty StrokeColorProperty =
            BindableProperty.Create(nameof(StrokeColor), typeof(Color), typeof(SignaturePadView), Color.Black);

        public static readonly BindableProperty StrokeWidthProperty =
            BindableProperty.Create(nameof(StrokeWidth), typeof(float), typeof(SignaturePadView), 2f);

        public static readonly BindableProperty CaptionTextProperty =
            BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView));

        private readonly List<Point[]> _strokes = new List<Point[]>();

        public Color StrokeColor
        {
            get { return (Color)GetValue(StrokeColorProperty); }
            set { SetValue(StrokeColorProperty, value); }
        }

        public float StrokeWidth
        {
            get { return (float)GetValue(StrokeWidthProperty); }
            set { SetValue(StrokeWidthProperty, value); }
        }

        /// <summary>The text shown under the signature line.</summary>
        public string CaptionText
        {
            get { return (string)GetValue(CaptionTextProperty); }
            set { SetValue(CaptionTextProperty, value); }
        }

        /// <summary>The strokes drawn so far, each a list of points in the pad's coordinates.</summary>
        public IEnumerable<IEnumerable<Point>> Strokes => _strokes.ToArray();

        /// <summary>True while nothing is drawn.</summary>
        public bool IsBlank => _strokes.Count == 0;

        public event EventHandler StrokeCompleted;

        public event EventHandler Cleared;

        /// <summary>Draws one stroke through the given points, then raises <see cref="StrokeCompleted"/>.</summary>
        public void AddStroke(IEnumerable<Point> points)
        {
            var stroke = points.ToArray();
            if (stroke.Length == 0)
            {
                return;
            }

            _strokes.Add(stroke);
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Wipes the pad, then raises <see cref="Cleared"/>.</summary>
        public void Clear()
        {
            _strokes.Clear();
            Cleared?.Invoke(this, EventArgs.Empty);
        }

        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor)
        {
            return GetImageStreamAsync(format, strokeColor, false, true);
        }

        /// <summary>
        /// The strokes drawn in <paramref name="strokeColor"/> on a transparent background, encoded as
        /// <paramref name="format"/>; null when the pad is blank. Cropped to the strokes when
        /// <paramref name="shouldCrop"/>, else the pad's size. The image is not scaled, so the aspect
        /// ratio is always kept.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, Color strokeColor, bool shouldCrop, bool keepAspectRatio)
        {
            if (IsBlank)
            {
                return Task.FromResult<Stream>(null);
            }

            var points = _strokes.SelectMany(s => s).ToArray();
            var margin = Math.Max(1d, StrokeWidth);
            var left = shouldCrop ? points.Min(p => p.X) - margin : 0d;
            var top = shouldCrop ? points.Min(p => p.Y) - margin : 0d;
            var right = points.Max(p => p.X) + margin;
            var bottom = points.Max(p => p.Y) + margin;
            if (!shouldCrop)
            {
                right = Math.Max(right, Width);
                bottom = Math.Max(bottom, Height);
            }

            var info = new SKImageInfo((int)Math.Ceiling(right - left), (int)Math.Ceiling(bottom - top));
            using (var surface = SKSurface.Create(info))
            using (var paint = new SKPaint
            {
                Color = new SKColor((byte)(strokeColor.R * 255), (byte)(strokeColor.G * 255), (byte)(strokeColor.B * 255), (byte)(strokeColor.A * 255)),
                StrokeWidth = StrokeWidth,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true,
            })
            {
                var canvas = surface.Canvas;
                canvas.Clear(SKColors.Transparent);
                canvas.Translate((float)-left, (float)-top);
                foreach (var stroke in _strokes)
                {
                    using (var path = new SKPath())
                    {
                        path.MoveTo((float)stroke[0].X, (float)stroke[0].Y);
                        foreach (var point in stroke.Skip(1))
                        {
                            path.LineTo((float)point.X, (float)point.Y);
                        }

                        if (stroke.Length == 1)
                        {
                            path.LineTo((float)stroke[0].X, (float)stroke[0].Y);
                        }

                        canvas.DrawPath(path, paint);
                    }
                }

                using (var image = surface.Snapshot())
                using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                {
                    return Task.FromResult<Stream>(new MemoryStream(data.ToArray()));
                }
            }
        }
    }
}
