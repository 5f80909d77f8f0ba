/*
 * Keeps a JSON settings file at a fixed path built on Handler.JT and hands it back as a
 * ConfigFile. MakeFile writes hard-coded defaults only when the file is missing, GetFile calls it
 * first so the read always finds a file, and GetConfig deserializes that text. GetConfig also
 * repairs what it reads: a null result or any exception deletes the file and rebuilds the
 * defaults, and a thread count outside the allowed range is clamped and written back.
 */
using System.Text.Json;
namespace Updater
{
    /// <summary>
    /// Settings from file in Application Data <br/>
    /// <see cref="GetFile"/>
    /// </summary>
    /// <remarks>Don't modifi in app. If error file will regredet <see cref="MakeFile()"/></remarks>
    public class Config
    {
        /// <summary>
        /// Creat default file to config
        /// </summary>
        /// <returns>Saved data in memmory if no file.</returns>
        /// <remarks>Don't modifi in app. If error file will regredet <see cref="MakeFile()"/></remarks>
        public static ConfigFile? MakeFile()
        {
            // When the file already exists this returns null, not the stored settings; a caller
            // that needs the contents must read the file, as GetFile does.
            if (!File.Exists(Handler.JT + "/Updater/Config/Settings.json"))
            {
                var file = new ConfigFile();
                file.Format = new();
                file.Format.DownloadAmount = ConfigFileSize.MegaByte;
                file.Format.DownloadSpeed = ConfigFileSize.MegaByte;
                file.Format.DownloadThreads = 1;
                file.Format.Scale = 2;
                file.Colors = new();
                file.Colors.Background = new();
                file.Colors.Background.R = 0.15686275F;
                file.Colors.Background.G = 0.15686275F;
                file.Colors.Background.B = 0.15686275F;
                file.Colors.Background.A = 1;
                file.Colors.Progress_bars = new();
                file.Colors.Progress_bars.Backcolor = new();
                file.Colors.Progress_bars.Fillcolor = new();
                file.Colors.Progress_bars.Backcolor.R = 1;
                file.Colors.Progress_bars.Backcolor.G = 1;
                file.Colors.Progress_bars.Backcolor.B = 1;
                file.Colors.Progress_bars.Backcolor.A = 1;
                file.Colors.Progress_bars.Fillcolor.R = 0.039215688F;
                file.Colors.Progress_bars.Fillcolor.G = 0.8509804F;
                file.Colors.Progress_bars.Fillcolor.B = 1;
                file.Colors.Progress_bars.Fillcolor.A = 1;
                file.Colors.Text = new();
                file.Colors.Text.R = 1;
                file.Colors.Text.G = 1;
                file.Colors.Text.B = 1;
                file.Colors.Text.A = 1;
                // Each folder level is created in turn, outermost first, so the FileStream below
                // can create the file inside it.
                if (!Directory.Exists(Handler.JT))
                {
                    Directory.CreateDirectory(Handler.JT);
                }
                if (!Directory.Exists(Handler.JT + "/Updater"))
                {
                    Directory.CreateDirectory(Handler.JT + "/Updater");
                }
                if (!Directory.Exists(Handler.JT + "/Updater/Config"))
                {
                    Directory.CreateDirectory(Handler.JT + "/Updater/Config");
                }
                FileStream lf = new FileStream(Handler.JT + "/Updater/Config/Settings.json", FileMode.Create);
                JsonSerializer.Serialize(new Utf8JsonWriter(lf), file, ConfigFileContext.Default.ConfigFile);
                lf.Close();
                // The returned object is the one just serialized, so its values match what was
                // written to the file.
                return file;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// Gets setup in string format.
        /// </summary>
        /// <returns>Config.</returns>
        /// <remarks>Don't modifi in app. If error file will regredet <see cref="MakeFile()"/></remarks>
        public static string GetFile()
        {
            // The return value of MakeFile is discarded here; the call only makes sure a file
            // exists before ReadAllText.
            MakeFile();
            return File.ReadAllText(Handler.JT + "/Updater/Config/Settings.json");
        }
        /// <summary>
        /// Deserialize + regredet file is error. From <see cref="GetFile"/>
        /// </summary>
        /// <returns>Deserialized json<see cref="ConfigFile"/>.</returns>
        /// <remarks>Don't modifi in app. If error file will regredet <see cref="MakeFile()"/></remarks>
        public static ConfigFile? GetConfig()
        {
            try
            {
                // JSON text such as null yields a null result, which is handled below, while
                // malformed JSON throws and lands in the catch.
                var temp = JsonSerializer.Deserialize(GetFile(), ConfigFileContext.Default.ConfigFile);
                if (temp == null)
                {
                    File.Delete(Handler.JT + "/Updater/Config/Settings.json");
                    temp = MakeFile();
                }
                // The allowed range is 1 to twice the processor count; with 8 processors a stored
                // 40 becomes 16 and a stored 0 becomes 1, and in both cases the file is rewritten
                // with the clamped value.
                int maxcount = Environment.ProcessorCount * 2;
                if (temp.Format.DownloadThreads > maxcount)
                {
                    temp.Format.DownloadThreads = maxcount;
                    // FileMode.Create truncates the existing file, so the new JSON replaces the
                    // old content instead of being appended to it.
                    FileStream s = new FileStream(Handler.JT + "/Updater/Config/Settings.json", FileMode.Create);
                    JsonSerializer.Serialize(new Utf8JsonWriter(s), temp, ConfigFileContext.Default.ConfigFile);
                    s.Close();
                }
                if (temp.Format.DownloadThreads < 1)
                {
                    temp.Format.DownloadThreads = 1;
                    FileStream s = new FileStream(Handler.JT + "/Updater/Config/Settings.json", FileMode.Create);
                    JsonSerializer.Serialize(new Utf8JsonWriter(s), temp, ConfigFileContext.Default.ConfigFile);
                    s.Close();
                }
                return temp;
            }
            catch
            {
                // Any exception in the try, including one from a missing Format section read
                // above, deletes the file and returns fresh defaults from MakeFile.
                File.Delete(Handler.JT + "/Updater/Config/Settings.json");
                return MakeFile();
            }
        }
    }
}
