/*
 * Draws a CircularLoader straight onto the Android canvas as a progress ring, with a pause or
 * resume icon at its centre. OnDraw builds the paints and geometry lazily and caches them in
 * fields. OnElementPropertyChanged invalidates the view and either sets _sizeChanged or clears
 * _paint, so the next draw rebuilds whatever has gone stale. Nothing is drawn while the loader's
 * IconState is not loader-acceptable.
 */
using System;
using Android.Content;
using Android.Graphics;
using AlvoVex.Controls;
using AlvoVex.Droid.Renderers;
using AlvoVex.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Xamarin.Forms.Color;
using ProgressBar = Xamarin.Forms.ProgressBar;

[assembly: ExportRenderer(typeof(CircularLoader), typeof(CircularLoaderRenderer))]

namespace AlvoVex.Droid.Renderers
{
    public class CircularLoaderRenderer : ViewRenderer
    {
        private Paint _paint;
        private RectF _ringDrawArea;
        private Paint _squarePaint;
        private RectF _pauseLeftRect;
        private RectF _pauseRightRect;
        private Path _resumePath;
        private bool _sizeChanged;

        public CircularLoaderRenderer(Context context) : base(context)
        {
            // Android skips OnDraw on a ViewGroup by default; clearing the will-not-draw flag
            // makes it call OnDraw.
            SetWillNotDraw(false);
        }

        protected override void OnDraw(Canvas canvas)
        {
            var loader = (CircularLoader)Element;
            // Returning early leaves the canvas empty for any icon state the loader does not
            // accept.
            if (!loader.IconState.IsLoaderAcceptable())
            {
                return;
            }
            
            // Stroke width is read from RingThickness and cached until RingThickness changes.
            if (_paint == null)
            {
                var density = Context.Resources.DisplayMetrics.Density;
                // RingThickness is in device-independent units; for example, 3 at density 2.625
                // gives 7.875, which rounds up to 8 px.
                var strokeWidth = (float)Math.Ceiling(loader.RingThickness * density);
                _paint = new Paint();
                _paint.StrokeWidth = strokeWidth;
                _paint.SetStyle(Android.Graphics.Paint.Style.Stroke);
                _paint.Flags = PaintFlags.AntiAlias;
            }

            if (_squarePaint == null)
            {
                _squarePaint = new Paint();
                _squarePaint.SetStyle(Paint.Style.Fill);
                _squarePaint.Flags = PaintFlags.AntiAlias;
            }

            // The geometry is also built on the first draw, while any cached rect is still null.
            if (_ringDrawArea == null || _pauseLeftRect == null || _pauseRightRect == null || _sizeChanged)
            {
                _sizeChanged = false;
                var minSize = Math.Min(canvas.ClipBounds.Width(), canvas.ClipBounds.Height());
                // A stroke is centred on its path, so insetting by one full stroke width keeps the
                // ring inside the shorter side. For example, 100×80 bounds with an 8 px stroke
                // give a 72 px square, and the stroke's outer edge reaches exactly 40 px from the
                // centre.
                var size = minSize - _paint.StrokeWidth;
                var centerX = canvas.ClipBounds.CenterX();
                var centerY = canvas.ClipBounds.CenterY();
                var left = centerX - size / 2;
                var top = centerY - size / 2;
                _ringDrawArea = new RectF(left, top, left + size, top + size);

                // The pause glyph is a square a quarter of the ring's diameter (72 → 18 px), cut
                // into three 6 px columns: the outer two are the bars and the middle one is the
                // gap.
                var pauseSize = size / 2 * .5f;
                var pausePointX = centerX - pauseSize / 2;
                var pausePointY = centerY - pauseSize / 2;
                var barWidth = pauseSize / 3;

                _pauseLeftRect = new RectF(pausePointX, pausePointY, pausePointX + barWidth, pausePointY + pauseSize);
                _pauseRightRect = new RectF(pausePointX + barWidth * 2, pausePointY, pausePointX + pauseSize, pausePointY + pauseSize);
                _resumePath = CreateResumePath(centerX, centerY, size / 2);
            }

            var baseColor = loader.CircularBaseColor;
            var progressColor = loader.CircularProgressColor;
            var cirlceProgress = (float)loader.Progress;
            DrawProgressRing(canvas, cirlceProgress, baseColor, progressColor);
            if (loader.IconState.IsPaused())
            {
                DrawResumeIcon(canvas, progressColor);
                // The content description records which of the two icons is currently drawn.
                ViewGroup.ContentDescription = "LoadingBarWithResumeIcon";
            }
            else
            {
                DrawPauseIcon(canvas, progressColor);
                ViewGroup.ContentDescription = "LoadingBarWithPauseIcon";
            }
        }

        private Path CreateResumePath(float x0, float y0, float radius)
        {
            var scale = 0.35f;
            var degrees = 60.0;
            // The triangle's corners lie on a circle of radius × 0.35 around the centre, which
            // makes an equilateral triangle pointing right. With radius 36, A and B sit at x0 −
            // 6.3 and y0 ∓ 10.9, and C sits at x0 + 12.6.
            var a = radius * (float)Math.Cos(degrees * Math.PI / 180.0) * scale;
            var d = radius * (float)Math.Sin(degrees * Math.PI / 180.0) * scale;

            var pointA = new PointF(x0 - a,
                                    y0 - d);

            var pointB = new PointF(x0 - a,
                                    y0 + d);

            var pointC = new PointF(x0 + (radius * scale),
                                    y0);

            var resumePath = new Path();
            resumePath.SetFillType(Path.FillType.EvenOdd);
            resumePath.MoveTo(pointA.X, pointA.Y); // go to start of line vs drawing/connect from end of last line
            resumePath.LineTo(pointB.X, pointB.Y);
            resumePath.LineTo(pointC.X, pointC.Y);
            resumePath.Close();
            
            return resumePath;
        }

        private void DrawProgressRing(Canvas canvas, float progress, Color ringBaseColor, Color ringProgressColor)
        {
            _paint.Color = ringBaseColor.ToAndroid();
            // Both arcs start at 270°, the top of the ring. The full base circle is drawn first so
            // that the progress arc paints over it.
            canvas.DrawArc(_ringDrawArea, 270, 360, false, _paint);

            _paint.Color = ringProgressColor.ToAndroid();
            // For example, a progress of 0.25 sweeps 90° clockwise from the top.
            var sweepAngle = 360 * progress; // progress goes from 0 to 1
            canvas.DrawArc(_ringDrawArea, 270, sweepAngle, false, _paint);
        }

        private void DrawPauseIcon(Canvas canvas, Color color)
        {
            _squarePaint.Color = color.ToAndroid();
            canvas.DrawRect(_pauseLeftRect, _squarePaint);
            canvas.DrawRect(_pauseRightRect, _squarePaint);
        }

        private void DrawResumeIcon(Canvas canvas, Color color)
        {
            _squarePaint.Color = color.ToAndroid();
            canvas.DrawPath(_resumePath, _squarePaint);
        }
        
        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) 
        {
            base.OnElementPropertyChanged(sender, e);
            // These changes only request a redraw; the cached geometry is reused.
            if (e.PropertyName == ProgressBar.ProgressProperty.PropertyName
                || e.PropertyName == CircularLoader.RingThicknessProperty.PropertyName
                || e.PropertyName == CircularLoader.CircularBaseColorProperty.PropertyName
                || e.PropertyName == CircularLoader.CircularProgressColorProperty.PropertyName
                || e.PropertyName == CircularLoader.IconStateProperty.PropertyName)
            {
                Invalidate();
            }

            // A size change makes the next draw recompute the ring and icon geometry from the new
            // clip bounds.
            if (e.PropertyName == Xamarin.Forms.View.WidthProperty.PropertyName
                || e.PropertyName == Xamarin.Forms.View.HeightProperty.PropertyName)
            {
                _sizeChanged = true;
                Invalidate();
            }

            // A new thickness drops the cached paint and the ring geometry it sized.
            if (e.PropertyName == CircularLoader.RingThicknessProperty.PropertyName)
            {
                // The Invalidate above only queues a redraw, so the paint is already cleared when
                // OnDraw runs. The geometry needs rebuilding as well, because the ring's inset
                // depends on the stroke width.
                _paint = null;
                _sizeChanged = true;
            }
        }
    }
}
