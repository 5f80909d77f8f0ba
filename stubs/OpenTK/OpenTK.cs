// Stand-in for OpenTK 4 (not served here): only the members Updater calls. It opens no real window:
// GameWindow.Run() runs the window's loop until Close().
namespace OpenTK.Mathematics
{
    public struct Vector2
    {
        public float X, Y;
    }

    public struct Vector2i
    {
        public int X, Y;
        public Vector2i(int x, int y) { X = x; Y = y; }
        public static Vector2i operator +(Vector2i a, Vector2i b) => new(a.X + b.X, a.Y + b.Y);
    }

    public struct Vector3i
    {
        public int X, Y, Z;
        public Vector3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    public struct Color4
    {
        public float R, G, B, A;
        public Color4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public static Color4 Black => new(0, 0, 0, 1);
    }
}

namespace OpenTK.Windowing.Common
{
    public enum WindowBorder
    {
        Fixed
    }
}

namespace OpenTK.Windowing.Common.Input
{
    public class WindowIcon
    {
    }
}

namespace OpenTK.Windowing.Desktop
{
    using OpenTK.Mathematics;
    using OpenTK.Windowing.Common;
    using OpenTK.Windowing.Common.Input;

    public class NativeWindowSettings
    {
        public string Title { get; set; }
        public Vector2i Size { get; set; }
        public WindowBorder WindowBorder { get; set; }
        public Version APIVersion { get; set; }
        public bool StartFocused { get; set; }
        public WindowIcon Icon { get; set; }
    }

    public class GameWindowSettings
    {
        public double RenderFrequency { get; set; }
        public double UpdateFrequency { get; set; }
    }

    public class GameWindow : IDisposable
    {
        private volatile bool closing;

        /// <summary>
        /// Unlike OpenTK, where this opens a native window, the stub only copies the size and
        /// ignores both frequency settings.
        /// </summary>
        public GameWindow(GameWindowSettings gameWindowSettings, NativeWindowSettings nativeWindowSettings)
        {
            Size = nativeWindowSettings.Size;
        }

        public Vector2i Size { get; set; }

        /// <summary>The window's graphics context; each window has its own.</summary>
        public object Context { get; } = new();

        /// <summary>Runs the window's loop, one frame at a time, until <see cref="Close"/>.</summary>
        public void Run()
        {
            while (!closing)
            {
                OnUpdateFrame();
                // Update frames run about every 10 ms whatever UpdateFrequency says, OnUpdateFrame
                // gets no FrameEventArgs, and no render frame ever runs, unlike OpenTK.
                Thread.Sleep(10);
            }
        }

        protected virtual void OnUpdateFrame()
        {
        }

        public void Close() => closing = true;

        public void Dispose()
        {
        }
    }
}
