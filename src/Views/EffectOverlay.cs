/*
 * Animates a short burst of emoji glyphs over a Canvas, then clears them. Play looks up an effect,
 * empties the canvas and picks one of four layouts. Each layout adds TextBlocks through MakeGlyph
 * and gives every glyph a composition timeline through AnimateKeyframes. Positions and travel
 * distances are worked out as fractions of the canvas size. The shared static counter lets a
 * delayed cleanup tell whether a newer Play call has replaced its glyphs.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;

namespace RenteZo.Views;

/// <summary>
/// Plays a brief glyph-particle animation over a Canvas host using composition
/// Visual animations. Coordinates are scaled to the host size.
/// </summary>
public static class EffectOverlay
{
   /// <summary>
   /// Mode picks the layout in Play's switch, Glyphs are used in turn by particle index, and Ms
   /// sets how long Play waits before clearing the canvas.
   /// </summary>
   private sealed record FxDef(string Mode, string[] Glyphs, int Ms);

   private static readonly Dictionary<string, FxDef> Defs = new()
   {
      ["confetti"]  = new("burst", ["🎊", "🎉", "✨", "💫"], 2600),
      ["fire"]      = new("rise", ["🔥", "🔥", "✨"], 2600),
      ["hearts"]    = new("rise", ["❤️", "💜", "💖", "💘"], 2600),
      ["fireworks"] = new("multiburst", ["✨", "🎆", "⭐", "💥"], 3400),
      ["snow"]      = new("fall", ["❄️", "❄️", "✨", "❅"], 3200),
      ["balloons"]  = new("rise-slow", ["🎈", "🎈", "🎈", "🎁"], 3400),
      ["money"]     = new("fall", ["💸", "💰", "🪙", "💵"], 3000),
   };

   /// <summary>
   /// Raised by every Play call that gets past the size check, so only the most recent call's
   /// cleanup clears the canvas.
   /// </summary>
   private static int _generation;

   public static void Play(Canvas host, string effect)
   {
      // An unknown effect name falls back to the confetti definition instead of throwing.
      var def = Defs.GetValueOrDefault(effect) ?? Defs["confetti"];
      var w = host.ActualWidth;
      var h = host.ActualHeight;
      if (w < 40 || h < 40) return; // no size (panel hidden) — skip
      // Removes any glyphs still showing from an earlier effect, so only one effect is on screen
      // at a time.
      host.Children.Clear();
      var gen = ++_generation;

      switch (def.Mode)
      {
         case "rise":
         case "rise-slow": PlayRise(host, def, def.Mode == "rise-slow", w, h); break;
         case "fall": PlayFall(host, def, w, h); break;
         case "multiburst": PlayMultiBurst(host, def, w, h); break;
         default: PlayBurst(host, def, w, h); break;
      }

      // For example, confetti waits 2600 + 600 = 3200 ms. If Play ran again in that time, the
      // counter no longer equals gen and the newer glyphs stay.
      host.DispatcherQueue.TryEnqueue(async () =>
      {
         await Task.Delay(def.Ms + 600);
         if (_generation == gen) host.Children.Clear();
      });
   }

   private static void PlayRise(Canvas host, FxDef def, bool slow, double w, double h)
   {
      var n = slow ? 14 : 30;
      for (var i = 0; i < n; i++)
      {
         // For example, i = 3 gives (21 % 22) = 21, so the glyph is 37 in fast mode or 51 in slow
         // mode.
         var size = (slow ? 30 : 16) + (i * 7) % 22;
         var el = MakeGlyph(host, def.Glyphs[i % def.Glyphs.Length], size);
         // The percentage (i*37+5) % 96 runs from 0 to 95. For example, i = 1 gives 42, so the
         // glyph sits at 42% of the width.
         Canvas.SetLeft(el, w * ((i * 37 + 5) % 96) / 100.0);
         // Starts just below the bottom edge. The end offset of 1.12 × (h+60) carries it past the
         // top.
         Canvas.SetTop(el, h + 20);
         // The offset steps from -2 to 2 times the step size at the midpoint. The end keyframe
         // swings back by -0.7 of it, so the glyph sways.
         var dx = ((i % 5) - 2) * (slow ? 22 : 34);
         var dur = ((slow ? 2.6 : 1.8) + (i % 5) * 0.25) * 1000;
         var delay = (i % 12) * (slow ? 0.19 : 0.11) * 1000;
         var rise = (float)(h + 60);
         AnimateKeyframes(el, delay, dur,
            mid: new Vector3(dx, -rise * 0.52f, 0),
            end: new Vector3(-dx * 0.7f, -rise * 1.12f, 0),
            scaleFrom: 0.4f, scaleMid: 1.12f, scaleEnd: 0.85f);
      }
   }

   private static void PlayFall(Canvas host, FxDef def, double w, double h)
   {
      for (var i = 0; i < 34; i++)
      {
         var size = 14 + (i * 5) % 20;
         var el = MakeGlyph(host, def.Glyphs[i % def.Glyphs.Length], size);
         Canvas.SetLeft(el, w * ((i * 29 + 3) % 97) / 100.0);
         // Starts above the top edge and falls 1.12 × (h+60), which carries it past the bottom.
         Canvas.SetTop(el, -40);
         var dx = ((i % 5) - 2) * 30;
         var dur = (2.2 + (i % 6) * 0.3) * 1000;
         var delay = (i % 14) * 0.13 * 1000;
         var fall = (float)(h + 60);
         AnimateKeyframes(el, delay, dur,
            mid: new Vector3(dx, fall * 0.55f, 0),
            end: new Vector3(-dx * 0.6f, fall * 1.12f, 0),
            scaleFrom: 1, scaleMid: 1, scaleEnd: 1);
      }
   }

   private static void PlayBurst(Canvas host, FxDef def, double w, double h)
   {
      for (var i = 0; i < 36; i++)
      {
         var size = 18 + (i * 5) % 18;
         var el = MakeGlyph(host, def.Glyphs[i % def.Glyphs.Length], size);
         // Starting x is grouped between 42% and 58% of the width.
         Canvas.SetLeft(el, w * (42 + (i % 9) * 2) / 100.0);
         Canvas.SetTop(el, h * 0.42);
         var ang = i / 36.0 * Math.PI * 2;
         var dist = 40 + (i % 5) * 18;
         var dx = (float)(Math.Cos(ang) * dist * w / 100.0);
         // The added constants push particles downward. For example, i = 0 gives an angle of 0 and
         // a dist of 40, so dx is 40% of w and dy is (30+0+70+0) = 100% of h.
         var dy = (float)((30 + Math.Sin(ang) * dist + 70 + (i % 7) * 12) * h / 100.0);
         AnimateKeyframes(el, delayMs: (i % 10) * 40, durMs: 1800, mid: null, end: new Vector3(dx, dy, 0),
            scaleFrom: 0.4f, scaleMid: 1, scaleEnd: 1);
      }
   }

   private static void PlayMultiBurst(Canvas host, FxDef def, double w, double h)
   {
      (double cx, double cy, double delay)[] origins = [(0.28, 0.34, 0), (0.68, 0.26, 0.55), (0.47, 0.52, 1.1)];
      foreach (var o in origins)
      {
         for (var i = 0; i < 18; i++)
         {
            var size = 14 + (i * 5) % 16;
            var el = MakeGlyph(host, def.Glyphs[i % def.Glyphs.Length], size);
            Canvas.SetLeft(el, w * o.cx);
            Canvas.SetTop(el, h * o.cy);
            var ang = i / 18.0 * Math.PI * 2;
            var dist = 16 + (i % 4) * 9;
            var dx = (float)(Math.Cos(ang) * dist * w / 100.0);
            var dy = (float)((Math.Sin(ang) * dist + 14 + (i % 5) * 6) * h / 100.0);
            // The origin delay and a 0–150 ms step per particle are converted to milliseconds.
            AnimateKeyframes(el, delayMs: (o.delay + (i % 6) * 0.03) * 1000, durMs: 1800,
               mid: null, end: new Vector3(dx, dy, 0), scaleFrom: 0.4f, scaleMid: 1, scaleEnd: 1);
         }
      }
   }

   private static TextBlock MakeGlyph(Canvas host, string glyph, double fontSize)
   {
      // Turning off hit testing lets pointer input pass through the glyphs to whatever is
      // underneath.
      var tb = new TextBlock { Text = glyph, FontSize = fontSize, IsHitTestVisible = false };
      host.Children.Add(tb);
      return tb;
   }

   /// <summary>3-keyframe (or 2 when mid is null) translate + scale + fade timeline,
   /// eased similar to the CSS cubic-bezier(.22,1,.36,1).</summary>
   private static void AnimateKeyframes(UIElement el, double delayMs, double durMs,
      Vector3? mid, Vector3 end, float scaleFrom, float scaleMid, float scaleEnd)
   {
      // Required before the visual's "Translation" property can be animated.
      ElementCompositionPreview.SetIsTranslationEnabled(el, true);
      var visual = ElementCompositionPreview.GetElementVisual(el);
      var c = visual.Compositor;
      var delay = TimeSpan.FromMilliseconds(delayMs);
      // The duration is clamped to at least 200 ms.
      var dur = TimeSpan.FromMilliseconds(Math.Max(200, durMs));
      var ease = c.CreateCubicBezierEasingFunction(new Vector2(0.22f, 1f), new Vector2(0.36f, 1f));

      var t = c.CreateVector3KeyFrameAnimation();
      t.InsertKeyFrame(0f, new Vector3(0));
      if (mid is { } m) t.InsertKeyFrame(0.55f, m);
      // Two keyframes ease with the cubic bezier. With a midpoint added, the last segment is
      // linear.
      t.InsertKeyFrame(1f, end, mid is null ? ease : c.CreateLinearEasingFunction());
      t.Duration = dur;
      t.DelayTime = delay;
      // The start value is applied during the delay, so a glyph sits at offset 0 and, through the
      // opacity timeline, stays invisible until its turn.
      t.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
      visual.StartAnimation("Translation", t);

      // Scale is animated only if some value differs from 1. Fall passes 1 for all three, so it
      // skips this.
      if (Math.Abs(scaleFrom - 1) > 0.01f || Math.Abs(scaleMid - 1) > 0.01f || Math.Abs(scaleEnd - 1) > 0.01f)
      {
         var s = c.CreateVector3KeyFrameAnimation();
         s.InsertKeyFrame(0f, new Vector3(scaleFrom, scaleFrom, 1));
         s.InsertKeyFrame(0.55f, new Vector3(scaleMid, scaleMid, 1));
         s.InsertKeyFrame(1f, new Vector3(scaleEnd, scaleEnd, 1));
         s.Duration = dur;
         s.DelayTime = delay;
         s.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
         visual.StartAnimation("Scale", s);
      }

      // Fades in over the first 13% of the duration and out over the last 15%.
      var f = c.CreateScalarKeyFrameAnimation();
      f.InsertKeyFrame(0f, 0f);
      f.InsertKeyFrame(0.13f, 1f);
      f.InsertKeyFrame(0.85f, 1f);
      f.InsertKeyFrame(1f, 0f);
      f.Duration = dur;
      f.DelayTime = delay;
      f.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
      visual.StartAnimation("Opacity", f);
   }
}
