/*
 * Plain settings classes for the updater's configuration. ConfigFile holds a Colors group of RGBA
 * channels for the background, the text and the progress bars, and a Format group that picks the
 * size units, the download thread count and the UI scale.
 */
using OpenTK.Mathematics;

namespace Updater
{
    public class ConfigFile
    {
        public Colors Colors { get; set; }
        public Format Format { get; set; }
    }
    public class Colors
    {
        public ConfigColor Background { get; set; }
        public ProgressBars Progress_bars { get; set; }
        public ConfigColor Text { get; set; }
    }
    public class ProgressBars
    {
        public ConfigColor Backcolor { get; set; }
        public ConfigColor Fillcolor { get; set; }
    }
    public class Format
    {
        public ConfigFileSize DownloadSpeed { get; set; }
        public ConfigFileSize DownloadAmount { get; set; }
        /// <summary>
        /// Sets both the parallel download limit and the number of per-file progress bars that
        /// NewUpdater adds.
        /// </summary>
        public int DownloadThreads { get; set; }
        public float Scale { get; set; }
    }
    public class ConfigColor
    {
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
        public float A { get; set; }
    }
    /// <summary>
    /// Units of the download amount and speed; MegaByte is the default.
    /// </summary>
    public enum ConfigFileSize
    {
        MegaByte,
        MebiByte,
        MebiBit,
        MegaBit
    }
}
