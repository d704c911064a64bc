/*
 * Wraps a control in a clipping grid that lets the user drag it left. On release it either snaps
 * back or slides fully out and calls a delete callback. The grid's pointer handlers share closure
 * state. Press records the start point and the ancestor scroll viewers. Move decides between a
 * scroll and a horizontal swipe and tracks recent positions. Release or capture loss then chooses
 * between forwarding a tap, snapping back and deleting, based on velocity or distance. While a
 * swipe is in progress, vertical scrolling in ancestor scroll viewers is off and the grid holds
 * pointer capture. A separate helper attaches pointer handlers that only read the current point.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.GestureRecognizers;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.VisualTree;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

public static class GestureDebugger
{
    public static void Attach(Control control, string name)
    {
        // Press is observed on the tunnel route, so it is seen before child controls handle it.
        // Move, release and capture loss are observed while bubbling.
        control.AddHandler(Control.PointerPressedEvent, (s, e) => {
            e.GetCurrentPoint(control);
        }, RoutingStrategies.Tunnel);

        control.AddHandler(Control.PointerMovedEvent, (s, e) => {
            e.GetCurrentPoint(control);
        }, RoutingStrategies.Bubble);

        control.AddHandler(Control.PointerReleasedEvent, (s, e) => {
            e.GetCurrentPoint(control);
        }, RoutingStrategies.Bubble);

        control.AddHandler(Control.PointerCaptureLostEvent, (s, e) => {
        }, RoutingStrategies.Bubble);
    }
}
public static class SwipeToDelete
{
    public static Control Wrap(Control content, Action onDelete)
    {
        var contentTranslate = new TranslateTransform();
        // The content's own RenderTransform is replaced by this translation, which carries the
        // swipe offset.
        content.RenderTransform = contentTranslate;

        var transitions = new Transitions
        {
            // Spring-like ease-out for the "snap to closed" animation
            new DoubleTransition
            {
                Property = TranslateTransform.XProperty,
                Duration = TimeSpan.FromMilliseconds(220),
                Easing = new Avalonia.Animation.Easings.CubicEaseOut()
            }
        };
        // The transitions are kept in a variable so they can be removed while dragging and
        // restored for the snap animations.
        contentTranslate.Transitions = transitions;

        // Clipping hides the content as it slides out, and the transparent background keeps the
        // uncovered area hit-testable.
        var root = new Grid { ClipToBounds = true, Background = Brushes.Transparent };
        root.Children.Add(content);

        SwipeState state = SwipeState.None;
        bool isSwiping = false;
        Point startPoint = new Point();
        long pressedAtMs = 0;
        var parentScrollViewers = new List<ScrollViewer>();

        Visual? pressOrigin = null;
        bool suppressTapForwarding = false;

        var velocityTracker = new List<(Point Position, long Timestamp)>();
        var stopwatch = Stopwatch.StartNew();

        // Handled on the tunnel route, so the press is recorded even when a child button handles
        // it.
        root.AddHandler(Control.PointerPressedEvent, (sender, e) =>
        {
            // Right-button presses leave all gesture state unchanged.
            if (e.GetCurrentPoint(sender as Visual).Properties.IsRightButtonPressed)
                return;

            startPoint = e.GetPosition(root);
            pressedAtMs = stopwatch.ElapsedMilliseconds;
            velocityTracker.Clear();

            // Collects every ScrollViewer from the sender up through the visual tree, so vertical
            // scrolling can be turned off in all of them once a swipe starts.
            parentScrollViewers.Clear();
            Visual? v = sender as Visual;
            while (v != null)
            {
                if (v is ScrollViewer sv) parentScrollViewers.Add(sv);
                v = v.GetVisualParent();
            }

            state = SwipeState.Dragging;
            isSwiping = false;

            // Record what element the press started on so we can decide
            // whether a button/textbox inside should still respond to the
            // click when the gesture turns out to be a vertical scroll.
            pressOrigin = e.Source as Visual;
            var hostButton = FindHostButton(root);
            var sourceButton = pressOrigin?.FindAncestorOfType<Button>();
            // Taps are not forwarded when the press began inside a TextBox or on a button other
            // than the one hosting the wrapper.
            suppressTapForwarding =
                pressOrigin?.FindAncestorOfType<TextBox>() != null ||
                (sourceButton != null && sourceButton != hostButton);

        }, RoutingStrategies.Tunnel);

        root.AddHandler(Control.PointerMovedEvent, (sender, e) =>
        {
            if (state != SwipeState.Dragging) return;
            // Movement in the first 80 ms after the press is ignored.
            if (stopwatch.ElapsedMilliseconds - pressedAtMs < 80)
                return;

            var current = e.GetPosition(root);
            var delta = current - startPoint;

            if (!isSwiping)
            {
                // Before a swipe is recognized, the gesture is cancelled until the next press if
                // vertical movement exceeds 10 or horizontal movement is smaller than vertical. A
                // delta of (5, 6) cancels, (8, 3) keeps waiting, and (12, 4) starts a swipe.
                if (Math.Abs(delta.Y) > 10 || Math.Abs(delta.X) < Math.Abs(delta.Y) * 1.0)
                {
                    // Threshold crossed — this is a scroll, not a swipe
                    CancelAndReset(e.Pointer, isCancel: true);
                    return;
                }

                if (Math.Abs(delta.X) > 10)
                {
                    // Once swiping starts, ancestor vertical scrolling is disabled and the root
                    // captures the pointer, so moves and the release keep arriving even outside
                    // it.
                    isSwiping = true;
                    SetScrollState(false);
                    e.Pointer.Capture(root);
                }
                else
                {
                    return;
                }
            }

            // Only leftward offsets are kept, so a drag to the right holds the content at 0.
            double newX = Math.Min(0, delta.X);

            // Keeps the last five positions with timestamps for the velocity computed on release.
            velocityTracker.Add((current, stopwatch.ElapsedMilliseconds));
            if (velocityTracker.Count > 5)
                velocityTracker.RemoveAt(0);

            // With transitions removed, the offset follows the pointer without animation lag.
            contentTranslate.Transitions = null;
            contentTranslate.X = ClampOffset(newX);

            // Marking the move as handled keeps it from bubbling further while swiping.
            e.Handled = true;
        }, RoutingStrategies.Bubble);


        // Snap animation helper so onDelete fires AFTER the slide completes.
        void AnimateTo(double x)
        {
            contentTranslate.Transitions = transitions;
            contentTranslate.X = x;
        }

        // Slides the content left by its full width. onDelete is called once the 220 ms slide has
        // had time to finish. Nothing here moves the content back afterwards.
        async void AnimateOpenAndDelete()
        {
            double w = Math.Max(0, root.Bounds.Width);
            AnimateTo(-w);
            await System.Threading.Tasks.Task.Delay(220); // matches snap-closed duration
            onDelete();
        }

        double ClampOffset(double x)
        {
            // Offsets are limited to the range from minus the width to 0. Before layout, when the
            // width is 0, only the upper bound applies. For width 300, an offset of -450 becomes
            // -300.
            double maxLeft = Math.Max(0, root.Bounds.Width);
            if (maxLeft <= 0) return Math.Min(0, x);
            return Math.Clamp(x, -maxLeft, 0);
        }

        void SetScrollState(bool enabled)
        {
            foreach (var sv in parentScrollViewers)
            {
                // The scroll gesture recognizer is looked up on the ScrollViewer first and then on
                // its presenter. Viewers with neither are left alone.
                var libraryRec = sv.GestureRecognizers.OfType<ScrollGestureRecognizer>().FirstOrDefault();
                if (libraryRec == null && sv.Presenter != null)
                {
                    libraryRec = sv.Presenter.GestureRecognizers.OfType<ScrollGestureRecognizer>().FirstOrDefault();
                }

                if (libraryRec != null)
                {
                    libraryRec!.CanVerticallyScroll = enabled;
                }
            }
        }

        // Release passes its event args so that a tap can be forwarded, while capture loss counts
        // as a cancel.
        root.AddHandler(Control.PointerReleasedEvent, (s, e) => CancelAndReset(e.Pointer, false, e), RoutingStrategies.Bubble);
        root.AddHandler(Control.PointerCaptureLostEvent, (s, e) => CancelAndReset(e.Pointer, isCancel: true), RoutingStrategies.Bubble);

        Button? FindHostButton(Control c)
        {
            return c.FindAncestorOfType<Button>();
        }

        void CancelAndReset(IPointer pointer, bool isCancel, PointerReleasedEventArgs? releaseArgs = null)
        {
            // State is reset before capture is released. If the release raises capture loss, the
            // re-entry sees isSwiping already false and takes the non-swipe path without
            // forwarding.
            var wasSwiping = isSwiping;
            state = SwipeState.None;
            isSwiping = false;

            SetScrollState(true);
            parentScrollViewers.Clear();
            pointer.Capture(null);

            // A gesture that never became a swipe is treated as a possible tap. The host button
            // gets a Click only on a real release within 400 ms of the press that ends inside the
            // button's bounds. Released over the button at 250 ms, the click is raised and the
            // release is marked handled. At 500 ms, nothing happens.
            if (!wasSwiping)
            {
                var hostButton = FindHostButton(root);
                if (!suppressTapForwarding && hostButton is not null && releaseArgs is not null)
                {
                    var releasePos = releaseArgs.GetPosition(hostButton);
                    var hostRect = new Rect(hostButton.Bounds.Size);
                    var wasOverHost = hostRect.Contains(releasePos);
                    var elapsed = stopwatch.ElapsedMilliseconds - pressedAtMs;
                    if (wasOverHost && elapsed <= 400)
                    {
                        hostButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                        releaseArgs.Handled = true;
                    }
                }
                // Only a real release clears the suppress flag. A cancel leaves it as set by the
                // press.
                if (!isCancel)
                    suppressTapForwarding = false;
                pressOrigin = null;
                return;
            }

            // A cancelled swipe always springs back without deleting.
            if (isCancel)
            {
                AnimateTo(0);
                return;
            }

            if (releaseArgs is not null)
                velocityTracker.Add((releaseArgs.GetPosition(root), stopwatch.ElapsedMilliseconds));
            // The release position is appended to the samples before the velocity is measured.
            double velocity = CalculateVelocity(velocityTracker);

            double absX = Math.Abs(contentTranslate.X);
            double width = root.Bounds.Width;
            // Deletes when the leftward speed exceeds 700 units per second or the content has
            // moved past half the width. On a 300-wide row, an offset of -160 deletes even when
            // released slowly.
            if (velocity > 700 || (width > 0 && absX > width * 0.5))
            {
                AnimateOpenAndDelete();
            }
            else
            {
                AnimateTo(0);
            }
        }

        return root;
    }

    private static double CalculateVelocity(List<(Point, long)> history)
    {
        // Velocity is the horizontal distance between the oldest and newest samples divided by
        // their time span, negated so that leftward motion is positive. X going from 200 to 120
        // over 100 ms gives 800. Fewer than two samples, or no elapsed time, gives 0.
        if (history.Count < 2) return 0;
        var first = history.First();
        var last = history.Last();

        double pointsMoved = last.Item1.X - first.Item1.X;
        double timeElapsedSec = (last.Item2 - first.Item2) / 1000.0;

        if (timeElapsedSec <= 0) return 0;
        return -pointsMoved / timeElapsedSec;
    }

    /// <summary>
    /// Dragging means a press is active and moves are examined. In None, moves are ignored.
    /// </summary>
    private enum SwipeState
    {
        None,
        Dragging
    }
}
