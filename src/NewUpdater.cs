/*
 * Shows a window that downloads an application's files from the update server and tracks their
 * progress. The constructor builds one total bar plus one bar per configured download thread,
 * growing the window for each. It then starts a BackgroundWorker whose DoWork clears the target
 * directories, fetches a newline-separated file list and the total size, and downloads files in
 * parallel. Each file takes the next per-thread bar in round-robin order, and its progress events
 * add to the total bar under a lock. A 500 ms timer samples the total to show a rolling speed, and
 * the worker's completion closes the window.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using GraphicsManager;
using GraphicsManager.Enums;
using GraphicsManager.Objects;
using GraphicsManager.Objects.Core;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using Timer = System.Timers.Timer;

namespace Updater
{
    public class NewUpdater : GraphicsManager.FPSWindow
    {
        /// <summary>
        /// One (bar, label) pair per download thread. NextThread hands them out in round-robin
        /// order and locks this list while doing so.
        /// </summary>
        private readonly List<Tuple<ProgressBar, GraphicsManager.Objects.Label>> ProgressThreads = [];
        private readonly BackgroundWorker                                        Download       = new();
        private readonly ConfigFile                                              cf;
	    /// <summary>
	    /// Fires every 500 ms to sample TotalProgress for the speed label.
	    /// </summary>
	    private readonly Timer Speed;
	    
        private ProgressBar TotalProgress;
        private Argumets    Argumets;
        private Label       Total_Downloaded, Transfer_Speed;
        /// <summary>
        /// Rolling bytes-per-second samples, capped at 25, so the shown speed averages roughly the
        /// last 12.5 seconds.
        /// </summary>
        private List<double> speeds = new();
        /// <summary>
        /// TotalProgress value at the previous timer tick.
        /// </summary>
        private ulong last;
        /// <summary>
        /// True when no Invoke callback from a progress event is pending; see DownloadFile.
        /// </summary>
        private bool _ran = true;

        public NewUpdater(OpenTK.Windowing.Desktop.NativeWindowSettings nws,
        OpenTK.Windowing.Desktop.GameWindowSettings gws, Argumets args) : base(nws, gws)
        {
	        Speed = new Timer { Interval = 500.0 };
	        Speed.Elapsed += Speed_Elapsed;
            CanControleUpdate = false;
            var FI = GraphicsManager.Objects.Core.FontInteraction.Load(GraphicsManager.Objects.Core.FontFamily
           .LoadFontFamily(Tools.GetResourceStream(System.Reflection.Assembly.GetExecutingAssembly(),
            "Updater.Resource.OpenSans.zip"), "OpenSans").Result);
            cf = Config.GetConfig();
            // Scales the base window size by the configured factor before any control is laid out
            // from it.
            Size = new Vector2i(UpdaterTools.Scale(cf, Size.X), UpdaterTools.Scale(cf, Size.Y));
            Argumets = args;
            // Used as the side margin of every bar and as the font pixel height, so text and
            // spacing scale together.
            var pixelheight = UpdaterTools.Scale(cf, 15);
            BackgroundColor = UpdaterTools.ToColor4(cf.Colors.Background);
            using var ProgressImage =
            Tools.GetResourceStream(System.Reflection.Assembly.GetExecutingAssembly(), "Updater.Resource.Progress.png");
            var Progress =
            TextureManager.AddTexture(ProgressImage, true);
           // The total bar sits at scaled y 70 and spans the window width minus a margin on each
           // side. Its maximum is set later from the server's total size.
           Controls.Add(
                         TotalProgress = new ProgressBar(Progress)
                                         {
                                             Location     = new Vector3i(pixelheight, UpdaterTools.Scale(cf, 70), 0),
                                             Size = new Vector2i(Size.X - pixelheight - pixelheight, UpdaterTools.Scale(cf, 20)),
                                             BackgroundColor = UpdaterTools.ToColor4(cf.Colors.Progress_bars.Backcolor),
                                             ProgressColor   = UpdaterTools.ToColor4(cf.Colors.Progress_bars.Fillcolor),
                                             ProgressValue   = 5, ProgressGap = (uint)UpdaterTools.Scale(cf, 3),
                                             Shader = Rectangle.DefaultAlphaShader[Context],
                                             TextureDisplay = TextureDisplay.PercentageAlpha, UpdateOnDraw = true,
                                             InnerShader    = Rectangle.DefaultAlphaShader[Context]
                                         });
            FI.PixelHeight = (uint)pixelheight;
            Controls.Add(Total_Downloaded = new Label(FI)
                                            {
                                                Text = "D", Location = new Vector3i((int)FloatToInt(-0.93811882f, false),
                                                (int)FloatToInt(0.28979757f, true), 0)
                                            });
            // The placeholder text stays until Speed_Elapsed first sees a nonzero average.
            Controls.Add(Transfer_Speed = new Label(FI)
                                          {
                                              Text     = "abcdefghijklmnopqrstuvwxyz",
                                              Location = new Vector3i(Total_Downloaded.Location.X,
                                              (int)FloatToInt(0.037368424f, true), 0)
                                          });
            var gap = UpdaterTools.Scale(cf, 10);
            // Each iteration grows the window by one bar height plus the gap and places the new
            // bar below the previous one. With scale 1, a 20 px bar and a 10 px gap, bar 0 sits at
            // y 100 and bar 1 at y 130.
            for (var i = 0; i < cf.Format.DownloadThreads; i++)
            {
                Size += new Vector2i(0, gap + TotalProgress.Size.Y);
                ProgressBar prog;
                Controls.Add(prog = new ProgressBar(Progress)
                                    {
                                        Location = new Vector3i(pixelheight,
                                        UpdaterTools.Scale(cf, 70) + TotalProgress.Size.Y * (i + 1) + gap * (i + 1),
                                        0),
                                        Size            = TotalProgress.Size, BackgroundColor = TotalProgress.BackgroundColor,
                                        ProgressColor   = TotalProgress.ProgressColor, ProgressValue = 100,
                                        ProgressGap     = TotalProgress.ProgressGap, Shader = TotalProgress.Shader,
                                        TextureDisplay  = TotalProgress.TextureDisplay, UpdateOnDraw = true,
                                        InnerShader     = TotalProgress.InnerShader
                                    });
                // Each bar gets a child label that names the file it is currently downloading.
                GraphicsManager.Objects.Label label = new(FI)
                                                      {
                                                          Color = Color4.Black,
                                                          Text = "Downloading ...."
                                                      };
                // The x position is a scaled 5 px inset. The y position comes from the bar height,
                // the label's measured heights and the font pixel height.
                label.Location = new Vector3i(UpdaterTools.Scale(cf, 5),
                                 (int)((TotalProgress.Size.Y - label.TrueHeight) / 2 -
                                 FI.PixelHeight +
                                 label.PostiveTrueHeight), 0);
                prog.Controls.Add(label);
                ProgressThreads.Add(new Tuple<ProgressBar, GraphicsManager.Objects.Label>(prog, label));
            }

            // Completion closes the window, which ends the Run call that opened it.
            Download.DoWork             += Download_DoWork;
            Download.RunWorkerCompleted += Download_RunWorkerCompleted;
            Download.WorkerReportsProgress =  true;
            Invoke(() => Download.RunWorkerAsync());
            Speed.Start();
            Controls.Add(new Label(FI)
            {
                Location = new Vector3i(10, 10, 0),
                Text =
               $"{FloatToInt(-0.11304348f, true)} / {FloatToInt(-0.13385826f, true)} / {FloatToInt(-0.31496063f, true)} / " +
               $"{FloatToInt(-0.34138995f, true)} / {FloatToInt(-0.5748032f, true)}"
            });
        }

        private void Speed_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
	        // Bytes added since the last tick. If the total went backwards the sample is 0, which
	        // also avoids unsigned underflow.
	        var currentDownBytes = this.last > this.TotalProgress.ProgressValue ? 0 : this.TotalProgress.ProgressValue - this.last;
	        last = this.TotalProgress.ProgressValue;
	        // Ticks are 500 ms apart, so doubling gives bytes per second: 600000 bytes in one tick
	        // records 1200000.
	        speeds.Add(currentDownBytes * 2);
	        if (speeds.Count > 25) speeds.RemoveAt(0);
	        // A zero average leaves the label as it was, so it keeps its last text while nothing
	        // arrives.
	        if (Transfer_Speed != null && speeds.Average() != 0)
		        Transfer_Speed.Text = Download_Speed_Neat(speeds.Average());
        }

        private void Download_DoWork(object? sender, DoWorkEventArgs e)
        {
            int c;
            try
            {
                ChangeProcessText("Deleting old program files");
                // Clears the install directory, and the Updater directory when one is set, before
                // anything is fetched. Leftover files are removed where possible.
                DeleteWhenPossible(Argumets.LocalDirectory);
                Directory.CreateDirectory(Argumets.LocalDirectory);
                if (Argumets.Updater != null) DeleteWhenPossible(Argumets.Updater);
                if (Argumets.Updater != null) Directory.CreateDirectory(Argumets.Updater);
                using var web = new WebClient();
                ChangeProcessText("Getting update info");
                // The reply is split on '\n' below, giving one relative '/'-separated path per
                // line. Every request carries the same directory, branch, platform, version and
                // self-contained query parts.
                var files = web.DownloadString(
                $"https://{Handler.Domain}/Updater/Files?directory={Argumets.RemoteDirectory}{Argumets.UriBranch}" +
                $"{Argumets.UriSeflContaind}{Argumets.UriPlatform}{Argumets.UriVersion}");
                try
                {
                    // The total byte count becomes the total bar's maximum. A non-numeric reply
                    // throws and lands in the catch below.
                    var Size = ulong.Parse(web.DownloadString($"https://{Handler.Domain}/Updater/GetSize" +
                    $"?directory={Argumets.RemoteDirectory}{Argumets.UriBranch}{Argumets.UriSeflContaind}" +
                    $"{Argumets.UriPlatform}{Argumets.UriVersion}"));
                    TotalProgress.MaxProgressValue = Size;
                    Total_Downloaded.Text = $"{TotalDownloadAmountNeat(0)} / {TotalDownloadAmountNeat(Size)}";
                    Console.WriteLine(TotalProgress.MaxProgressValue);
                    // NextThread pre-increments, so starting at -1 makes the first file take bar
                    // 0.
                    c = -1;
                    // At most DownloadThreads files download at once. Each uses its own WebClient
                    // and blocks its loop thread until the file is done.
                    Parallel.ForEach(files.Split('\n'),                                                   new ParallelOptions
                                                                                                          {
                                                                                                              MaxDegreeOfParallelism =
                                                                                                              cf.Format.DownloadThreads
                                                                                                          },
                     file =>
                     {
                         using var client = new WebClient();
                         // Blank lines, such as the one after a trailing newline, are skipped.
                         if (string.IsNullOrEmpty(file)) return;
                         // Skips any path that resolves outside the target directory, such as one
                         // whose '..' segments climb above it.
                         if (!IsInsideDirectory(Argumets.Updater ?? Argumets.LocalDirectory,
                             file.Replace("/", Handler.Slash))) return;
                         var uri =
                         $"https://{Handler.Domain}/Updater/GetFileSize?directory={Argumets.RemoteDirectory}{Argumets.UriBranch}" +
                         $"{Argumets.UriVersion}{Argumets.UriSeflContaind}{Argumets.UriPlatform}&file={Uri.EscapeDataString(file)}";
                         var fileUri = new Uri(
                         $"https://{Handler.Domain}/Updater/GetFile?directory={Argumets.RemoteDirectory}{Argumets.UriBranch}" +
                         $"{Argumets.UriVersion}{Argumets.UriSeflContaind}{Argumets.UriPlatform}&file={Uri.EscapeDataString(file)}");
                         // For 'a/b/c.dll' this creates 'a/' and then 'a/b/' under the target
                         // before the file is written.
                         var pathParts = file.Split('/');
                         if (file.Contains('/'))
                         {
                             var dir = "";
                             for (var i = 0; i < pathParts.Length - 1; i++)
                             {
                                 dir += pathParts[i] + "/";
                                 if (Argumets.Updater == null)
                                 {
                                     if (!Directory.Exists(Path.Combine(Argumets.LocalDirectory, dir)))
                                         Directory.CreateDirectory(Path.Combine(Argumets.LocalDirectory, dir));
                                 }
                                 else if (!Directory.Exists(Path.Combine(Argumets.Updater, dir)))
                                     Directory.CreateDirectory(Path.Combine(Argumets.Updater, dir));
                             }
                         }
                         // Picks the next bar in turn and waits for the file to finish before this
                         // loop iteration ends.
                         DownloadFile(NextThread(), client, uri, fileUri, pathParts, file.Replace("/", Handler.Slash)).Wait();
                     });
                }
                catch (Exception ex)
                {
	                // Reports the first frame of the exception's stack trace. If no frame is
	                // available, the worker returns without showing or posting anything.
	                StackFrame? frame = new StackTrace(ex, true).GetFrame(0);
	                if (frame == null) return;
		            var line         = frame.GetFileLineNumber();
                    string report = $"Error in Updater.exe in function Download_DoWork on line '{line}' through error '{ex.Message}'"+
                    $"\nERROR:\n'{ex}' FRAM:\n '{frame}'";
                    // Shows the full exception, then posts the report to the server's error
                    // endpoint and waits for the post to finish.
                    MessageBox.Show(ex.ToString(), MessageBox.Buttons.Ok);
                    using var Reporter = new HttpClient();
                    Reporter.PostAsync($"https://{Handler.Domain}/Updater/Error/updater",
                    new StringContent(report)).Wait();
                }
            }
            catch (Exception er)
            {
                // Logs and rethrows. BackgroundWorker then hands the exception to
                // Download_RunWorkerCompleted in its Error property, which still closes the
                // window.
                Console.WriteLine(er);
                throw;
            }

            // Round-robin over ProgressThreads, with c as the shared cursor. It locks because the
            // parallel loop calls it from several threads; with 3 bars it returns 0, 1, 2, 0 and
            // so on.
            Tuple<ProgressBar, Label> NextThread()
            {
                lock (ProgressThreads)
                {
                    c++;
                    if (c == ProgressThreads.Count) c = 0;
                    return ProgressThreads[c];
                }
            }
        }

        private Task DownloadFile(Tuple<ProgressBar, Label> pb, WebClient web, string uri, Uri fileUri, string[] pathParts,
        string file)
        {
	        // A fresh WebClient is not busy, so the body runs once and returns from inside the
	        // loop.
	        while (!web.IsBusy)
	        {
	            // Asks the server for this file's size to set the bar's maximum, and restarts the
	            // bar at 0.
	            var total = ulong.Parse(web.DownloadString(uri));
	            pb.Item1.MaxProgressValue = total;
	            pb.Item1.ProgressValue    = 0;
	            // Each event adds to the total only the bytes received since this file's previous
	            // event, then stores the new count on the file's bar. The lock on TotalProgress
	            // keeps updates from concurrent downloads from interleaving.
	            web.DownloadProgressChanged += (sender, args) =>
	                                           {
		                                           lock (TotalProgress)
		                                           {
			                                           TotalProgress.ProgressValue +=
			                                           (ulong)args.BytesReceived - pb.Item1.ProgressValue;
			                                           Total_Downloaded.Text = Downloaded_Amount_Neat(TotalProgress.ProgressValue,
			                                           Total_Downloaded.Text);
			                                           pb.Item1.ProgressValue =
			                                           (ulong)args.BytesReceived;
		                                           }
		                                           // At most one Invoke from these events is queued at
		                                           // a time: the flag stays false until the queued
		                                           // callback sets it back.
		                                           if (_ran)
		                                           {
			                                           _ran = false;
			                                           Invoke(() => _ran = true);
		                                           }
	            };
	        var processMessage = $"Downloading {pathParts[pathParts.Length - 1]}";
            ChangeProcessText(processMessage);
            // A failure to set the bar label is only logged and does not stop the download.
            try
            {
	            pb.Item2.Text = processMessage;
			}
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            // Writes under the Updater directory when one is set, otherwise under LocalDirectory,
            // and blocks until the file is complete.
            if (Argumets.Updater == null)
             web.DownloadFileTaskAsync(fileUri, Path.Combine(Argumets.LocalDirectory, file)).Wait();
            else
                web.DownloadFileTaskAsync(fileUri, Path.Combine(Argumets.Updater, file)).Wait();
            return Task.CompletedTask;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Resolves relative against baseDir, or against the current directory when baseDir is
        /// empty, and checks that the result starts with it. The added trailing separator keeps
        /// '/opt/app2' from counting as inside '/opt/app'. From '/opt/app/', '../x' gives '/opt/x'
        /// and returns false. The comparison ignores case only on Windows.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string relative)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, relative));
            return full.StartsWith(root,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// Stops the speed timer and closes the window, which makes Run return in
        /// Handler.StartUpdate. Errors from Close are only logged.
        /// </summary>
        private void Download_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            Speed.Dispose();
            try
            {
                Close();
            }
            catch (Exception er)
            {
                Console.WriteLine(er);
            }
        }

        private void ChangeProcessText(string Process)
        {
            Console.WriteLine(Process);
        }

        /// <summary>
        /// Formats bytes per second in the configured unit with two decimals. MegaByte and MegaBit
        /// divide by 1000 per step and the others by 1024; bit units multiply by 8 first. For
        /// 1500000 in MegaByte, Run is 2, the value rounds to 1.5 and the result is '1.50MB/s'.
        /// </summary>
        private string Download_Speed_Neat(double Number)
        {
            var Mode = cf.Format.DownloadSpeed;
            // SizeName gets the unconverted bytes and applies the bit factor itself.
            var Name = SizeName(Number, Mode);
            var Runs = 1024;
            if (Mode is ConfigFileSize.MegaByte or ConfigFileSize.MegaBit) Runs = 1000;
            if (Mode is ConfigFileSize.MebiBit or ConfigFileSize.MegaBit) Number *= 8;
            // Run is the number of unit steps, 0 to 3, at which the value is still at least 1.
            var Run = Number / Runs >= 1 ? Number / Math.Pow(Runs, 2) >= 1 ? Number / Math.Pow(Runs, 3) >= 1 ? 3 : 2 :
            1 : 0;
            Number = Math.Round(Number / Math.Pow(Runs, Run), 2, MidpointRounding.ToEven);
            var Text = Number.ToString(CultureInfo.InvariantCulture);
            // Pads to two decimals: '2' becomes '2.00' and '1.5' becomes '1.50'.
            if (!Text.Contains('.')) return Text + ".00" + Name + "/s";
            if (Text.Remove(0, Text.IndexOf('.')).Length == 2)
                return Text + "0" + Name + "/s";

            return Text + Name + "/s";
        }

        /// <summary>
        /// Replaces the part of Old_Text before its first space with the new amount and keeps the
        /// rest, so '0B / 12.35MB' keeps ' / 12.35MB'. Unlike the other formatters, Run comes from
        /// the first letter of the unit name. The value is also rounded before the bit factor of 8
        /// is applied.
        /// </summary>
        private string Downloaded_Amount_Neat(double Number, string Old_Text)
        {
            var Run = 0;
            var Mode     = cf.Format.DownloadAmount;
            var Runs     = 1024;
            if (Mode is ConfigFileSize.MegaByte or ConfigFileSize.MegaBit) Runs = 1000;
            var Name = SizeName(Number, Mode);
            // G, M and K prefixes map to 3, 2 and 1 divisions. A plain 'B' or 'b' leaves Run at 0.
            if (Name.ToLower().StartsWith('g')) Run = 3;
            else if (Name.ToLower().StartsWith('m')) Run = 2;
            else if (Name.ToLower().StartsWith('k')) Run = 1;
            Number = Math.Round(Number / Math.Pow(Runs, Run), 2, MidpointRounding.ToEven);
            if (Mode is ConfigFileSize.MebiBit or ConfigFileSize.MegaBit) Number *= 8;
            var NewText = Old_Text.Remove(0, Old_Text.IndexOf(' '));
            var Text = Number.ToString(CultureInfo.InvariantCulture);
            if (!Text.Contains('.')) NewText = Text + ".00" +  Name + NewText;
            else if (Text.Remove(0, Text.IndexOf('.')).Length == 2)
                NewText = Text + "0" +  Name + NewText;
            else NewText = Text + Name + NewText;
            return NewText;
        }

        /// <summary>
        /// Formats a byte count for the total label without padding decimals. 0 gives '0B', and
        /// 12345678 in MegaByte gives '12.35MB'.
        /// </summary>
        private string TotalDownloadAmountNeat(double Number)
        {
            var Mode     = cf.Format.DownloadAmount;
            var Runs     = 1024;
            if (Mode is ConfigFileSize.MegaByte or ConfigFileSize.MegaBit) Runs = 1000;
            var Name     = SizeName(Number, Mode);
            if (Mode is ConfigFileSize.MebiBit or ConfigFileSize.MegaBit) Number *= 8;
            var Run  = Number / Runs >= 1 ? Number / Math.Pow(Runs, 2) >= 1 ? Number / Math.Pow(Runs, 3) >= 1 ? 3:
            2 : 1 : 0;
            return Math.Round(Number / Math.Pow(Runs, Run), 2, MidpointRounding.ToEven)
                   .ToString(CultureInfo.InvariantCulture) + Name;
        }

        /// <summary>
        /// Picks the unit suffix from the magnitude. Bit formats multiply by 8 first; the Mega
        /// formats step by 1000 and the Mebi formats by 1024, up to giga. Any unlisted value is
        /// treated as MegaByte. For 2048, MebiByte gives 'KiB', and MebiBit counts 16384 bits and
        /// gives 'Kib'.
        /// </summary>
        private static string SizeName(double Number, ConfigFileSize format)
        {
            string Name;
            switch (format)
            {
                case ConfigFileSize.MebiByte:
                    Name = Number / 1024 >= 1 ? Number / Math.Pow(1024, 2) >= 1
                           ? Number / Math.Pow(1024, 3) >= 1 ? "GiB" : "MiB" : "KiB" : "B";

                    break;
                case ConfigFileSize.MebiBit:
                    Number *= 8;
                    Name   =  Number / 1024 >= 1 ? Number / Math.Pow(1024, 2) >= 1
                              ? Number / Math.Pow(1024, 3) >= 1 ? "Gib" : "Mib" : "Kib" : "b";
                    break;
                case ConfigFileSize.MegaByte:
                default:
                    Name = Number / 1000 >= 1 ? Number / Math.Pow(1000, 2) >= 1
                           ? Number / Math.Pow(1000, 3) >= 1 ? "GB" : "MB" : "KB" : "B";
                    break;
                case ConfigFileSize.MegaBit:
                    Number *= 8;
                    Name   =  Number / 1000 >= 1 ? Number / Math.Pow(1000, 2) >= 1
                              ? Number / Math.Pow(1000, 3) >= 1 ? "Gb" : "Mb" : "Kb" : "b";
                    break;
            }

            return Name;
        }

        /// <summary>
        /// Deletes a directory tree. If the recursive delete throws, it falls back to deleting each
        /// file on its own, ignoring failures, and sends each subdirectory through this method
        /// again. Null, empty or whitespace paths do nothing, and after the fallback the
        /// directories themselves may remain.
        /// </summary>
        internal static void DeleteWhenPossible(string dir)
        {
            if (string.IsNullOrEmpty(dir) ||
                string.IsNullOrWhiteSpace(dir)) return;
            try
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            catch
            {
                var di = new DirectoryInfo(dir);
                foreach (var file in di.GetFiles())
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                    }
                foreach (var dis in di.GetDirectories()) DeleteWhenPossible(dis.FullName);
            }
        }
    }
}
