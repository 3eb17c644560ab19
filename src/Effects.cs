/*
 * Gives WinUI elements short motion effects: press-scale feedback, fades that can collapse the
 * element, a slide-in, a scale pulse, a gradient shimmer and timed color changes. Most effects
 * animate the element's composition Visual from ElementCompositionPreview. The shimmer uses a XAML
 * Storyboard, and the color change uses a DispatcherQueue timer. Press feedback keeps its state in
 * a PressScaleState object that the element's pointer handlers reference. The fades share a
 * per-element generation counter, so a newer fade cancels a pending collapse.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI;

namespace RenteZo;

/// <summary>Small motion helpers for the interface.</summary>
public static class Effects
{
    // Shared ease-out curve, so all motion feels alike.
    private static CompositionEasingFunction EaseOut(Compositor c)
        => c.CreateCubicBezierEasingFunction(new(0.16f, 1f), new(0.3f, 1f));

    /// <summary>
    /// pressed is the scale held while the pointer is down; at 0.92 a 100-pixel-wide element
    /// shrinks to 92 pixels around its center.
    /// </summary>
    public static void AttachPressScale(FrameworkElement el, float pressed = 0.92f)
    {
        var state = new PressScaleState
        {
            el = el,
            pressed = pressed,
            visual = ElementCompositionPreview.GetElementVisual(el)
        };
        // Keeps the scale center in the middle after layout resizes the element.
        state.el.SizeChanged += state.OnSizeChanged;

        // quick to compress, springy release
        state.el.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(state.OnPointerPressed), true);
        // Passing true for handledEventsToo makes the effect run even when the control itself
        // marks pointer events handled.
        state.el.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(state.OnPointerReleased), true);
        // Leaving the element or losing capture also releases, so an interrupted or dragged-off
        // press does not stay shrunk.
        state.el.AddHandler(UIElement.PointerExitedEvent, new PointerEventHandler(state.OnPointerExited), true);
        state.el.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(state.OnPointerCaptureLost), true);
    }

    // Generation counter per element: a fade-out only collapses the element if no
    // newer fade has started on it since.
    private static readonly ConditionalWeakTable<UIElement, FadeGen> FadeGens = new();
    /// <summary>
    /// A reference type, so the Completed lambda in FadeOutCollapse sees later increments made by
    /// other calls.
    /// </summary>
    private sealed class FadeGen { public int Generation; }

    /// <summary>
    /// Only the final keyframe is given, so the fade starts from the visual's current opacity;
    /// Visibility and hit-testing are left alone.
    /// </summary>
    public static void FadeTo(UIElement el, float to, int ms = 150)
    {
        var v = ElementCompositionPreview.GetElementVisual(el);
        var c = v.Compositor;
        var a = c.CreateScalarKeyFrameAnimation();
        a.InsertKeyFrame(1, to, EaseOut(c));
        a.Duration = TimeSpan.FromMilliseconds(ms);
        v.StartAnimation("Opacity", a);
    }

    public static void FadeInShow(UIElement el, int ms = 150)
    {
        // Incrementing the generation invalidates any collapse still waiting from an earlier
        // FadeOutCollapse.
        FadeGens.GetValue(el, _ => new FadeGen()).Generation++;
        // Opacity is zeroed before the element becomes visible, so it cannot flash at full opacity
        // for a frame.
        ElementCompositionPreview.GetElementVisual(el).Opacity = 0;
        el.Visibility = Visibility.Visible;
        el.IsHitTestVisible = true;
        FadeTo(el, 1, ms);
    }

    // Once the fade has finished, and only if no newer fade started meanwhile, the element
    // is collapsed and its visual's opacity reset to 1 so the next show starts clean.
    public static void FadeOutCollapse(UIElement el, int ms = 130)
    {
        var gen = FadeGens.GetValue(el, _ => new FadeGen());
        // The token identifies this fade; if a FadeInShow raises the generation from 3 to 4
        // meanwhile, the Completed check sees 3 ≠ 4 and leaves the element shown.
        int token = ++gen.Generation;
        var v = ElementCompositionPreview.GetElementVisual(el);
        // Close the click window for the whole fade NOW, not in the Completed handler:
        // FadeInShow can land mid-fade (reopen) and set IsHitTestVisible = true, which the
        // late Collapse would then slam back to false on a visible, opaque overlay.
        el.IsHitTestVisible = false;
        var c = v.Compositor;
        // The scoped batch reports Completed for the opacity animation started before End is
        // called.
        var batch = c.CreateScopedBatch(CompositionBatchTypes.Animation);
        var a = c.CreateScalarKeyFrameAnimation();
        // No easing function is given, so this fade is linear.
        a.InsertKeyFrame(1, 0);
        a.Duration = TimeSpan.FromMilliseconds(ms);
        v.StartAnimation("Opacity", a);
        batch.Completed += (_, _) => { if (token == gen.Generation) { el.Visibility = Visibility.Collapsed; v.Opacity = 1; } };
        batch.End();
    }

    public static void SlideFadeIn(UIElement el, float fromY = 18, int ms = 240)
    {
        // Translation must be enabled on the element before the "Translation" property can be
        // animated.
        ElementCompositionPreview.SetIsTranslationEnabled(el, true);
        var v = ElementCompositionPreview.GetElementVisual(el);
        var c = v.Compositor;
        var t = c.CreateVector3KeyFrameAnimation();
        // Both animations have explicit start keyframes, so every call restarts from 18 pixels
        // below and fully transparent.
        t.InsertKeyFrame(0, new(0, fromY, 0));
        t.InsertKeyFrame(1, Vector3.Zero, EaseOut(c));
        t.Duration = TimeSpan.FromMilliseconds(ms);
        v.StartAnimation("Translation", t);
        var o = c.CreateScalarKeyFrameAnimation();
        o.InsertKeyFrame(0, 0);
        o.InsertKeyFrame(1, 1, EaseOut(c));
        o.Duration = TimeSpan.FromMilliseconds(ms);
        v.StartAnimation("Opacity", o);
    }

    // Scale pulse centered on self.
    public static void Pulse(FrameworkElement el, float peak = 1.3f, int ms = 320)
    {
        var v = ElementCompositionPreview.GetElementVisual(el);
        // The center is computed from the current size only, so an element that has not been laid
        // out scales around its top-left corner.
        v.CenterPoint = new((float)el.ActualWidth / 2, (float)el.ActualHeight / 2, 0);
        var c = v.Compositor;
        var a = c.CreateVector3KeyFrameAnimation();
        a.InsertKeyFrame(0, Vector3.One);
        // The peak falls halfway through; with the defaults the scale reaches 1.3 at 160 ms.
        a.InsertKeyFrame(0.5f, new(peak, peak, 1));
        a.InsertKeyFrame(1, Vector3.One, EaseOut(c));
        a.Duration = TimeSpan.FromMilliseconds(ms);
        v.StartAnimation("Scale", a);
    }

    // Sweeps every gradient stop's offset two units forward, forever; the stops start
    // half a unit apart from -1, so the band travels across the brush.
    public static Storyboard StartShimmer(LinearGradientBrush brush)
    {
        // The storyboard repeats until the caller stops the returned instance.
        var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
        double from = -1;
        foreach (var stop in brush.GradientStops)
        {
            // Offsets are animated on the UI thread, which needs EnableDependentAnimation; with
            // three stops the sweeps run -1→1, -0.5→1.5 and 0→2.
            var da = new DoubleAnimation { From = from, To = from + 2, Duration = new(TimeSpan.FromMilliseconds(1200)), EnableDependentAnimation = true };
            Storyboard.SetTarget(da, stop);
            Storyboard.SetTargetProperty(da, nameof(GradientStop.Offset));
            sb.Children.Add(da);
            from += .5;
        }
        sb.Begin();
        return sb;
    }

    /// <summary>DispatcherQueueTimer color lerp — brush colors are not animated through
    /// Composition here.</summary>
    public static void AnimateColors(IReadOnlyList<(Color from, Color to, Action<Color> apply)> items, int ms = 220)
    {
        var dq = DispatcherQueue.GetForCurrentThread();
        // With no dispatcher queue on this thread, the final colors are applied at once; an empty
        // list returns without applying anything.
        if (dq == null || items.Count == 0)
        {
            foreach (var (_, to, apply) in items) apply(to);
            return;
        }
        long start = Environment.TickCount64;
        var t = dq.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(16);
        t.IsRepeating = true;
        t.Tick += (s, _) =>
        {
            // k is elapsed time as a fraction of ms, capped at 1, and e is a quadratic ease-out;
            // with ms = 220, at 110 ms k = 0.5 and e = 0.75.
            double k = Math.Min(1, (Environment.TickCount64 - start) / (double)ms);
            double e = 1 - Math.Pow(1 - k, 2);
            foreach (var (from, to, apply) in items)
                apply(LerpColor(from, to, e));
            // The last tick has k = 1, so e = 1 and every item receives exactly its target color
            // before the timer stops.
            if (k >= 1) ((DispatcherQueueTimer)s).Stop();
        };
        t.Start();
    }

    /// <summary>
    /// Each channel is truncated to a byte; a channel going from 0 to 255 at k = 0.75 gives 191.25,
    /// which becomes 191.
    /// </summary>
    private static Color LerpColor(Color a, Color b, double k) => Color.FromArgb(
        (byte)(a.A + (b.A - a.A) * k),
        (byte)(a.R + (b.R - a.R) * k),
        (byte)(a.G + (b.G - a.G) * k),
        (byte)(a.B + (b.B - a.B) * k));

    private sealed class PressScaleState
    {
        public Visual visual;
        public FrameworkElement el;
        public float pressed;

        internal void UpdateCenterPoint() => visual.CenterPoint = new(
            (float)el.ActualWidth / 2, (float)el.ActualHeight / 2, 0);

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateCenterPoint();

        internal void PlayPressAnimation()
        {
            UpdateCenterPoint();
            var c = visual.Compositor;
            var a = c.CreateVector3KeyFrameAnimation();
            a.InsertKeyFrame(1, new(pressed, pressed, 1),
                c.CreateCubicBezierEasingFunction(new(0.2f, 0.8f), new(0.4f, 1f)));
            // Compression takes 90 ms, much quicker than the spring release.
            a.Duration = TimeSpan.FromMilliseconds(90);
            visual.StartAnimation("Scale", a);
        }

        internal void PlayReleaseAnimation()
        {
            // A damping ratio below 1 lets the spring overshoot 1 slightly before it settles,
            // which gives the release its bounce.
            var spring = visual.Compositor.CreateSpringVector3Animation();
            spring.FinalValue = Vector3.One;
            spring.DampingRatio = 0.55f;
            spring.Period = TimeSpan.FromMilliseconds(45);
            visual.StartAnimation("Scale", spring);
        }

        internal void OnPointerPressed(object sender, PointerRoutedEventArgs e) => PlayPressAnimation();

        internal void OnPointerReleased(object sender, PointerRoutedEventArgs e) => PlayReleaseAnimation();

        internal void OnPointerExited(object sender, PointerRoutedEventArgs e) => PlayReleaseAnimation();

        internal void OnPointerCaptureLost(object sender, PointerRoutedEventArgs e) => PlayReleaseAnimation();
    }
}
