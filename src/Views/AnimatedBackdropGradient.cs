/*
 * Draws a faint, slowly drifting diagonal gradient over the whole control. While the control is
 * attached to the visual tree, a DispatcherTimer invalidates the visual about every 16 ms. Each
 * Render reads the stopwatch and feeds its elapsed seconds through three sine waves with different
 * speeds and phases. These waves move the gradient's endpoints and blend its colors. Detaching
 * stops and drops the timer, and reattaching restarts the clock, so the motion begins again from t
 * = 0.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Diagnostics;

namespace eldaTor.Views
{
    public class AnimatedBackdropGradient : Control
    {
        private readonly Stopwatch _clock = new();
        private DispatcherTimer? _timer;

        /// <summary>
        /// Alpha for the two end stops is 34 of 255, about 13% opacity; the middle stop uses 40.
        /// </summary>
        private const byte OverlayAlpha = 34;
        private const double PositionSpeed = 0.42;
        private const double ColorSpeed = 0.30;

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            _clock.Restart();
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(16)
            };
            _timer.Tick += (_, _) => InvalidateVisual();
            _timer.Start();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            _timer?.Stop();
            _timer = null;
            base.OnDetachedFromVisualTree(e);
        }

        public override void Render(DrawingContext context)
        {
            base.Render(context);

            Rect bounds = new(Bounds.Size);
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;

            // At t = 0 the waves give x = 0.5, y ≈ 0.996 and colorMix ≈ 0.86. The two position
            // waves repeat about every 15 s and 17.8 s, and the color wave about every 21 s.
            double t = _clock.Elapsed.TotalSeconds;
            double x = Wave(t, PositionSpeed, 0);
            double y = Wave(t, PositionSpeed * 0.84, 1.7);
            double colorMix = Wave(t, ColorSpeed, 0.8);

            // Endpoints can fall outside the 0..1 relative range; start x spans -0.18 to 0.18, for
            // example, so the gradient can begin beyond the left edge.
            RelativePoint start = RP(Lerp(-0.18, 0.18, x), Lerp(-0.10, 0.22, y));
            RelativePoint end = RP(Lerp(0.82, 1.18, y), Lerp(0.78, 1.12, x));

            Color greenA = Color.Parse("#99C36C");
            Color greenB = Color.Parse("#A8D681");
            Color yellowA = Color.Parse("#DDE86C");
            Color yellowB = Color.Parse("#E4EA6A");

            Color front = Mix(greenA, greenB, colorMix);
            // The back color blends with 1 - colorMix, so it shifts in the opposite direction to
            // the front color.
            Color back = Mix(yellowA, yellowB, 1 - colorMix);
            Color middle = Mix(front, back, 0.48);

            var brush = new LinearGradientBrush
            {
                StartPoint = start,
                EndPoint = end,
                GradientStops =
                {
                    new GradientStop(WithAlpha(front, OverlayAlpha), 0.00),
                    new GradientStop(WithAlpha(middle, 40), 0.50),
                    new GradientStop(WithAlpha(back, OverlayAlpha), 1.00)
                }
            };

            context.DrawRectangle(brush, null, bounds);
        }

        private static RelativePoint RP(double x, double y) => new(x, y, RelativeUnit.Relative);

        private static double Wave(double t, double speed, double phase)
            => (Math.Sin(t * speed + phase) + 1) / 2;

        private static double Lerp(double a, double b, double amount)
            => a + (b - a) * amount;

        /// <summary>
        /// Clamping the amount to 0..1 keeps each rounded channel between the two input bytes, so
        /// the byte cast cannot wrap. Alpha is set to 255 here and is later replaced by WithAlpha.
        /// </summary>
        private static Color Mix(Color a, Color b, double amount)
        {
            amount = Math.Clamp(amount, 0, 1);
            return Color.FromArgb(
                255,
                (byte)Math.Round(Lerp(a.R, b.R, amount)),
                (byte)Math.Round(Lerp(a.G, b.G, amount)),
                (byte)Math.Round(Lerp(a.B, b.B, amount))
            );
        }

        private static Color WithAlpha(Color color, byte alpha)
            => Color.FromArgb(alpha, color.R, color.G, color.B);
    }
}
