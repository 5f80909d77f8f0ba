using OpenTK.Mathematics;

namespace Updater
{
    /// <summary>
    /// Turns <see cref="ConfigFile"/> values into what the window uses.
    /// </summary>
    public static class UpdaterTools
    {
        /// <summary>
        /// Scales a size in pixels by <see cref="Format.Scale"/>.
        /// </summary>
        public static int Scale(ConfigFile cf, int value) => (int)(value * cf.Format.Scale);

        /// <summary>
        /// Colour from the config.
        /// </summary>
        public static Color4 ToColor4(ConfigColor color) => new(color.R, color.G, color.B, color.A);
    }
}
