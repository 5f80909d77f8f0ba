using GraphicsManager.Objects;
using OpenTK.Mathematics;
using OpenTK.Windowing.Desktop;
using Xunit;

namespace Updater.Tests;

public class DownloadTests : IClassFixture<ServedFolder>
{
	private readonly ServedFolder served;
	/// <summary>
	/// 3000 bytes filled from a fixed seed, so the expected contents are the same on each run.
	/// </summary>
	private readonly byte[] data = new byte[3000];

	public DownloadTests(ServedFolder served)
	{
		this.served = served;
		new Random(7).NextBytes(data);
	}

	[Fact]
	public void Update_DownloadsEveryFile_AndStartsDllWithPostUpdate()
	{
		using var home = new TempHome();
		// The served App is a shell script that writes each argument on its own line to args.txt
		// in its working directory. The final assertion reads that file from the local folder.
		served.Add("App/main/App", "#!/bin/sh\nprintf '%s\\n' \"$@\" > args.txt\n"u8.ToArray());
		served.Add("App/main/sub/data.bin", data);
		var local = Path.Combine(home.Dir, "App");
		Directory.CreateDirectory(local);
		// old.txt is not on the server, so its absence afterwards shows that local files the
		// server lacks are removed.
		File.WriteAllText(Path.Combine(local, "old.txt"), "old");

		// HOME and the working directory are both home.Dir, and the last assertion expects
		// home.Dir right after --PostUpdate.
		ServedFolder.RunUpdater(home.Dir, home.Dir, "--Process", "App", "--RemoteDirectory", "App", "--Branch", "main",
		                        "--LocalDirectory", local, "--DLL", "App");

		Assert.False(File.Exists(Path.Combine(local, "old.txt")));
		Assert.Equal(data, File.ReadAllBytes(Path.Combine(local, "sub/data.bin")));
		Assert.Equal(["--PostUpdate", home.Dir], File.ReadAllLines(Path.Combine(local, "args.txt")));
	}

	[Fact]
	public void SelfUpdate_FillsUpdaterFolderFromUpdaterMaster()
	{
		using var home = new TempHome();
		// No --RemoteDirectory or --Branch is given, yet the file must come from Updater/Master:
		// --Updater alone selects that folder.
		served.Add("Updater/Master/Updater.dll", data);
		var updater = Path.Combine(home.Dir, "U");

		ServedFolder.RunUpdater(home.Dir, home.Dir, "--Updater", updater, "--LocalDirectory",
		                        Path.Combine(home.Dir, "L"), "--DLL", "App");

		Assert.Equal(data, File.ReadAllBytes(Path.Combine(updater, "Updater.dll")));
	}

	[Fact]
	public void MissingLocalDirectory_IsRefused_BeforeAnythingIsDone()
	{
		using var home = new TempHome();

		// With --LocalDirectory missing, the output must name that flag, no deletion may start and
		// no settings file may appear, so the arguments are checked before the config is read.
		var output = ServedFolder.RunUpdater(home.Dir, home.Dir, "--Process", "App", "--RemoteDirectory", "App",
		                                     "--DLL", "App");

		Assert.Contains("--LocalDirectory", output);
		Assert.DoesNotContain("Deleting old program files", output);
		Assert.False(File.Exists(home.SettingsFile));
	}

	[Fact]
	public void UnreadableFile_IsShownAndReportedToTheServer()
	{
		using var home = new TempHome();
		Directory.CreateDirectory(Path.Combine(served.Dir, "Broken/main"));
		// The broken symlink is listed by the server but can't be read, so a request for it fails.
		// The test then expects a WebException in the output and a report appended to
		// error-reports.log through the Error/updater endpoint.
		File.CreateSymbolicLink(Path.Combine(served.Dir, "Broken/main/gone.bin"), "/nonexistent");

		var output = ServedFolder.RunUpdater(home.Dir, home.Dir, "--Process", "App", "--RemoteDirectory", "Broken",
		                                     "--LocalDirectory", Path.Combine(home.Dir, "L"), "--DLL", "App");

		Assert.Contains("WebException", output);
		Assert.Contains("Error in Updater.exe", File.ReadAllText(Path.Combine(served.Dir, "error-reports.log")));
	}

	[Fact]
	public void Window_HasABarPerThread_AndShowsTheDownloadedTotal()
	{
		using var home = new TempHome();
		// The config is written before the window is built, giving two download threads and
		// MebiByte as the download amount.
		home.WriteConfig(c =>
		{
			c.Format.DownloadThreads = 2;
			c.Format.DownloadAmount = ConfigFileSize.MebiByte;
		});
		served.Add("Win/main/data.bin", data);
		var args = new Argumets
		           {
			           Process = "Win", RemoteDirectory = "Win", Branch = "main", DLL = "data.bin",
			           LocalDirectory = Path.Combine(home.Dir, "Win")
		           };

		using var window = new NewUpdater(new NativeWindowSettings { Size = new Vector2i(694, 105) },
		                                  new GameWindowSettings(), args);
		// Run only returns once the window's loop is told to close, so this test hangs unless the
		// updater closes its window when it is done.
		window.Run();

		// There are three bars in all, and exactly two of them hold one child control each,
		// matching the two threads.
		Assert.Equal(3, window.Controls.OfType<ProgressBar>().Count());
		Assert.Equal(2, window.Controls.OfType<ProgressBar>().Count(p => p.Controls.Count == 1));
		var labels = window.Controls.OfType<Label>();
		// 3000 / 1024 = 2.93 KiB, shown as both the done and the total amount. The test polls for
		// up to 100 × 50 ms because the text may be set after Run returns.
		for (var i = 0; i < 100 && !labels.Any(l => l.Text == "2.93KiB / 2.93KiB"); i++) Thread.Sleep(50);
		Assert.Contains(labels, l => l.Text == "2.93KiB / 2.93KiB");
	}
}
