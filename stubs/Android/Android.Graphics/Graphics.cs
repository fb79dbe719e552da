// Stand-in for Android.Graphics (Mono.Android): colours, geometry, paths, paints and a canvas that paints onto a SkiaSharp bitmap.
using System;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public Color(int argb)
        {
            A = (byte)(argb >> 24);
            R = (byte)(argb >> 16);
            G = (byte)(argb >> 8);
            B = (byte)argb;
        }

        public byte A { get; }

        public byte R { get; }

        public byte G { get; }

        public byte B { get; }

        public static Color Transparent => new Color(0);

        public int ToArgb()
        {
            return (A << 24) | (R << 16) | (G << 8) | B;
        }

        public static explicit operator int(Color color)
        {
            return color.ToArgb();
        }

        public override string ToString()
        {
            return $"#{ToArgb():x8}";
        }
    }

    /// <summary>
    /// Immutable here; Android's Rect lets its edges be set after it is made.
    /// </summary>
    public sealed class Rect : Java.Lang.Object
    {
        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }

        public int Width()
        {
            return Right - Left;
        }

        public int Height()
        {
            return Bottom - Top;
        }

        public int CenterX()
        {
            return (Left + Right) >> 1;
        }

        public int CenterY()
        {
            return (Top + Bottom) >> 1;
        }
    }

    public sealed class RectF : Java.Lang.Object
    {
        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; }

        public float Top { get; }

        public float Right { get; }

        public float Bottom { get; }

        internal SKRect ToSkia()
        {
            return new SKRect(Left, Top, Right, Bottom);
        }
    }

    public sealed class PointF : Java.Lang.Object
    {
        public float X;
        public float Y;

        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    [Flags]
    public enum PaintFlags
    {
        AntiAlias = 1,
    }

    public class Paint : Java.Lang.Object
    {
        Style _style = Style.Fill;

        public Color Color { get; set; } = new Color(0, 0, 0, 255);

        public float StrokeWidth { get; set; }

        public PaintFlags Flags { get; set; }

        public void SetStyle(Style style)
        {
            _style = style;
        }

        internal SKPaint ToSkia()
        {
            return new SKPaint
            {
                Color = new SKColor(Color.R, Color.G, Color.B, Color.A),
                StrokeWidth = StrokeWidth,
                IsAntialias = (Flags & PaintFlags.AntiAlias) != 0,
                Style = _style == Style.Stroke ? SKPaintStyle.Stroke : _style == Style.FillAndStroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill,
            };
        }

        public enum Style
        {
            Fill,
            Stroke,
            FillAndStroke,
        }
    }

    public class Path : Java.Lang.Object
    {
        readonly SKPathBuilder _builder = new SKPathBuilder();

        public void SetFillType(FillType fillType)
        {
            _builder.FillType = fillType == FillType.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding;
        }

        public void MoveTo(float x, float y)
        {
            _builder.MoveTo(x, y);
        }

        public void LineTo(float x, float y)
        {
            _builder.LineTo(x, y);
        }

        public void Close()
        {
            _builder.Close();
        }

        internal SKPath ToSkia()
        {
            return _builder.Snapshot();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _builder.Dispose();
            }
            base.Dispose(disposing);
        }

        public enum FillType
        {
            Winding,
            EvenOdd,
        }
    }

    public sealed class Bitmap : Java.Lang.Object
    {
        Bitmap(SKBitmap skia)
        {
            Skia = skia;
        }

        internal SKBitmap Skia { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            // The config argument is ignored: every bitmap is RGBA 8888, premultiplied, in Skia.
            return new Bitmap(new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Skia.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only Argb8888 exists here; Android's Bitmap.Config also has others, such as Rgb565 and
        /// Alpha8.
        /// </summary>
        public sealed class Config
        {
            public static readonly Config Argb8888 = new Config();

            Config()
            {
            }
        }
    }

    /// <summary>
    /// Paints onto a bitmap.
    /// </summary>
    public class Canvas : Java.Lang.Object
    {
        readonly SKCanvas _skia;

        public Canvas(Bitmap bitmap)
        {
            _skia = new SKCanvas(bitmap.Skia);
        }

        /// <summary>
        /// The current clip in the canvas's own coordinates.
        /// </summary>
        public Rect ClipBounds
        {
            get
            {
                // The canvas is only ever translated, so the device clip less the translation is
                // the local one.
                var bounds = _skia.DeviceClipBounds;
                var matrix = _skia.TotalMatrix;
                var dx = (int)Math.Round(matrix.TransX);
                var dy = (int)Math.Round(matrix.TransY);
                return new Rect(bounds.Left - dx, bounds.Top - dy, bounds.Right - dx, bounds.Bottom - dy);
            }
        }

        public int Save()
        {
            return _skia.Save();
        }

        public void Restore()
        {
            _skia.Restore();
        }

        public void Translate(float dx, float dy)
        {
            _skia.Translate(dx, dy);
        }

        public bool ClipRect(float left, float top, float right, float bottom)
        {
            _skia.ClipRect(new SKRect(left, top, right, bottom));
            return !_skia.LocalClipBounds.IsEmpty;
        }

        public void DrawArc(RectF oval, float startAngle, float sweepAngle, bool useCenter, Paint paint)
        {
            using (var skPaint = paint.ToSkia())
            {
                _skia.DrawArc(oval.ToSkia(), startAngle, sweepAngle, useCenter, skPaint);
            }
        }

        public void DrawRect(RectF rect, Paint paint)
        {
            using (var skPaint = paint.ToSkia())
            {
                _skia.DrawRect(rect.ToSkia(), skPaint);
            }
        }

        public void DrawPath(Path path, Paint paint)
        {
            using (var skPaint = paint.ToSkia())
            using (var skPath = path.ToSkia())
            {
                _skia.DrawPath(skPath, skPaint);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _skia.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
