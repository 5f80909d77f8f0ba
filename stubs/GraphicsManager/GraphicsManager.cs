// Stand-in for the GraphicsManager UI library (a renderer, not served here): the members Updater calls.
// It draws nothing; controls keep their properties so they can be read back.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Reflection;
using GraphicsManager.Enums;
using GraphicsManager.Interfaces;
using GraphicsManager.Objects.Core;
using OpenTK.Mathematics;
using OpenTK.Windowing.Desktop;

namespace GraphicsManager
{
    public class FPSWindow : GameWindow
    {
        private readonly ConcurrentQueue<Action> invokes = new();

        public FPSWindow(NativeWindowSettings nws, GameWindowSettings gws) : base(gws, nws)
        {
        }

        public List<IRenderObject> Controls { get; } = new();
        public Color4 BackgroundColor { get; set; }
        public bool CanControleUpdate { get; set; } = true;

        /// <summary>Queues an action for the window's loop.</summary>
        public void Invoke(Action action) => invokes.Enqueue(action);

        protected override void OnUpdateFrame()
        {
            while (invokes.TryDequeue(out var action)) action();
        }

        /// <summary>Maps -1..1 to 0..Size.X, or, for <paramref name="y"/>, 1..-1 to 0..Size.Y.</summary>
        public float FloatToInt(float value, bool y) =>
            y ? (1 - value) / 2 * Size.Y : (value + 1) / 2 * Size.X;
    }

    public static class Tools
    {
        public static Stream GetResourceStream(Assembly assembly, string name) =>
            assembly.GetManifestResourceStream(name) ?? throw new FileNotFoundException("No resource " + name, name);
    }
}

namespace GraphicsManager.Enums
{
    public enum TextureDisplay
    {
        PercentageAlpha
    }
}

namespace GraphicsManager.Interfaces
{
    public interface IRenderObject
    {
        Vector3i Location { get; set; }
    }
}

namespace GraphicsManager.Objects.Core
{
    public class Shader
    {
    }

    public class Texture
    {
        public byte[] Data { get; init; }
    }

    public static class TextureManager
    {
        public static Texture AddTexture(Stream stream, bool alpha)
        {
            using var data = new MemoryStream();
            stream.CopyTo(data);
            return new Texture { Data = data.ToArray() };
        }
    }

    public class FontFamily
    {
        public string Name { get; init; }
        public byte[] Regular { get; init; }

        /// <summary>Reads the family's font from a zip; fails on a stream that is not one.</summary>
        public static async Task<FontFamily> LoadFontFamily(Stream zip, string name)
        {
            using var archive = new ZipArchive(zip, ZipArchiveMode.Read);
            var entry = archive.Entries.FirstOrDefault(e => e.Name.StartsWith(name) && e.Name.EndsWith(".ttf"))
                        ?? throw new InvalidDataException($"No {name} font in the zip");
            using var font = new MemoryStream();
            await using (var s = entry.Open()) await s.CopyToAsync(font);
            return new FontFamily { Name = name, Regular = font.ToArray() };
        }
    }

    public class FontInteraction
    {
        public FontFamily Family { get; init; }
        public uint PixelHeight { get; set; } = 12;

        public static FontInteraction Load(FontFamily family) => new() { Family = family };
    }
}

namespace GraphicsManager.Objects
{
    public class Label : IRenderObject
    {
        private readonly FontInteraction font;

        public Label(FontInteraction font) => this.font = font;

        public string Text { get; set; } = "";
        public Vector3i Location { get; set; }
        public Color4 Color { get; set; } = new(1, 1, 1, 1);
        public float TrueHeight => font.PixelHeight;
        public float PostiveTrueHeight => font.PixelHeight;
    }

    public class Rectangle
    {
        /// <summary>The alpha shader of each window's context.</summary>
        public static readonly ContextShaders DefaultAlphaShader = new();

        public class ContextShaders
        {
            private readonly ConcurrentDictionary<object, Shader> shaders = new();
            public Shader this[object context] => shaders.GetOrAdd(context, _ => new Shader());
        }
    }

    public class ProgressBar : IRenderObject
    {
        public ProgressBar(Texture texture) => Texture = texture;

        public Texture Texture { get; }
        public List<IRenderObject> Controls { get; } = new();
        public Vector3i Location { get; set; }
        public Vector2i Size { get; set; }
        public Color4 BackgroundColor { get; set; }
        public Color4 ProgressColor { get; set; }
        public ulong ProgressValue { get; set; }
        public ulong MaxProgressValue { get; set; } = 100;
        public uint ProgressGap { get; set; }
        public Shader Shader { get; set; }
        public Shader InnerShader { get; set; }
        public TextureDisplay TextureDisplay { get; set; }
        public bool UpdateOnDraw { get; set; }
    }
}
