// Stand-in for UnityEngine's immediate-mode GUILayout (no drawing): it records what is drawn and plays host-set input.
// Host API: GUILayout.Drawn collects, in order, every Label text and every Button as "[text]" (host clears it);
//   GUILayout.ClickLabel = "text" makes the next Button("text") return true once (then it resets to null);
//   GUILayout.SliderValue (float?) is returned (clamped to the range) by HorizontalSlider while set.
using System.Collections.Generic;

namespace UnityEngine
{
    // Nothing is laid out, so an option holds nothing.
    public sealed class GUILayoutOption { }

    public static class GUILayout
    {
        public static readonly List<string> Drawn = new List<string>();
        public static string ClickLabel;
        public static float? SliderValue;

        public static void Label(string text, params GUILayoutOption[] options) => Drawn.Add(text);
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Drawn.Add("[" + text + "]");
            if (ClickLabel == null || ClickLabel != text) return false;
            ClickLabel = null;
            return true;
        }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            if (!SliderValue.HasValue) return value;
            return Mathf.Clamp(SliderValue.Value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
    }
}
