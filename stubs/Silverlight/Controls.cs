// Stand-in for the Silverlight plug-in runtime (System.Windows.Controls, Input and Media): the controls,
// keys and frame events that the game and its views use. No rendering.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        /// <summary>
        /// Always returns true and makes this control the one that receives Plugin.Press keys. This
        /// differs from Silverlight, where Focus returns false for a control that cannot take
        /// focus, such as one that is collapsed or is not a tab stop.
        /// </summary>
        public bool Focus()
        {
            Silverlight.Plugin.focused = this;
            return true;
        }
    }

    public class UserControl : Control
    {
        public UIElement Content { get; set; }
    }

    public class Grid : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class ProgressBar : Control
    {
        public double Value { get; set; }
        public double Maximum { get; set; } = 100.0;
    }

    public class Image : FrameworkElement
    {
        public Uri Source { get; set; }
    }

    public enum MediaElementState
    {
        Closed,
        Paused,
        Playing,
        Stopped
    }

    /// <summary>
    /// Plays nothing aloud: it keeps the position within the WAV file's duration, advanced each frame.
    /// </summary>
    public class MediaElement : FrameworkElement
    {
        private TimeSpan? duration;

        public Uri Source { get; set; }
        public bool AutoPlay { get; set; } = true;
        public TimeSpan Position { get; set; }
        public MediaElementState CurrentState { get; private set; }
        public event RoutedEventHandler MediaEnded;

        public void Play() => CurrentState = MediaElementState.Playing;

        public void Stop()
        {
            CurrentState = MediaElementState.Stopped;
            Position = TimeSpan.Zero;
        }

        internal void Advance(TimeSpan elapsed)
        {
            if (duration == null)
            {
                // The data chunk's size over the byte rate, both from the 44-byte header of a PCM file.
                byte[] wav = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, Source.OriginalString));
                duration = TimeSpan.FromSeconds((double)BitConverter.ToInt32(wav, 40) / BitConverter.ToInt32(wav, 28));
                if (AutoPlay) Play();
            }
            if (CurrentState != MediaElementState.Playing) return;
            Position += elapsed;
            if (Position < duration.Value) return;
            Position = duration.Value;
            CurrentState = MediaElementState.Paused;
            MediaEnded?.Invoke(this, new RoutedEventArgs());
        }
    }
}

namespace System.Windows.Input
{
    public enum Key
    {
        Space,
        Left,
        Up,
        Right,
        Down
    }

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key)
        {
            Key = key;
        }

        public Key Key { get; private set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }

    public static class CompositionTarget
    {
        public static event EventHandler Rendering;

        internal static void OnRendering(TimeSpan renderingTime) => Rendering?.Invoke(null, new RenderingEventArgs(renderingTime));
        internal static void Clear() => Rendering = null;
    }

    public class RenderingEventArgs : EventArgs
    {
        internal RenderingEventArgs(TimeSpan renderingTime)
        {
            RenderingTime = renderingTime;
        }

        public TimeSpan RenderingTime { get; private set; }
    }
}
