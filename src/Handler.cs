/*
 * Runs the update sequence from the application's side. PreUpdate copies the current directory
 * into a fresh temporary folder, runs the copied app there with UpdateArg and the original
 * directory, and waits for it to exit. StartUpdate stores its parameters in the shared static
 * Argumets and runs the NewUpdater window until it closes. It then starts the app from
 * LocalDirectory with PostUpdateArg and waits for that too. PostUpdate removes a directory tree.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Timers;
using GraphicsManager;
using GraphicsManager.Enums;
using GraphicsManager.Interfaces;
using GraphicsManager.Objects;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Common.Input;
using OpenTK.Windowing.Desktop;
using Color4 = OpenTK.Mathematics.Color4;
using Rectangle = GraphicsManager.Objects.Rectangle;
using Timer = System.Timers.Timer;

namespace Updater;

public class Handler
{
	/// <summary>
	/// Shared by every StartUpdate call: its fields are overwritten on each call and then handed to
	/// NewUpdater.
	/// </summary>
	internal static readonly Argumets Argumets = new();
	/// <summary>
	/// Base window settings. The size is the unscaled starting size, which NewUpdater scales and
	/// then grows by one bar row per download thread.
	/// </summary>
	internal static readonly NativeWindowSettings Settings = new()
	                                                                   {
		                                                                   Title = "Updater",
		                                                                   WindowBorder = WindowBorder.Fixed,
		                                                                   APIVersion = new Version(3, 2),
		                                                                   StartFocused = true,
		                                                                   Size = new Vector2i(694, 105)
	                                                                   };
	internal static readonly GameWindowSettings GameWindowSettings = new()
	                                                                 { RenderFrequency = 24d, UpdateFrequency = 30d };

	public const string Domain = "www.ValroVex.example";
	/// <summary>
	/// Returns the application-data folder joined with a fixed folder name. On Linux it builds the
	/// path from HOME and .config instead.
	/// </summary>
	public static string JT
	{
		get
		{
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
			"ValroVex");
			if (OperatingSystem.IsLinux())
				path = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config/") + "ValroVex";
			return path;
		}
	}
	/// <summary>
	/// Separator used to turn the server's '/'-separated file paths into local ones.
	/// </summary>
	public static string Slash => OperatingSystem.IsWindows() ? "\\" : "/";
	public const string UpdateArg = "--StartUpdate";
	public const string PostUpdateArg = "--PostUpdate";

	public static void PreUpdate(string app)
	{
		// Recursively copies every file of path into dir, overwriting existing files, and creates
		// each subdirectory before descending into it.
		void CoppyDir(string path, string dir)
		{
			var rootDir = new DirectoryInfo(path);
			foreach (var file in rootDir.GetFiles()) file.CopyTo(Path.Join(dir, file.Name), true);

			foreach (var subDir in rootDir.GetDirectories())
			{
				Directory.CreateDirectory(Path.Join(dir, subDir.Name));
				CoppyDir(subDir.FullName, Path.Join(dir, subDir.Name));
			}
		}
		// A random name under the system temp folder gives each run its own copy.
		var temp = Path.Join(Path.GetTempPath(), Path.GetRandomFileName());
		if (!Directory.Exists(temp)) Directory.CreateDirectory(temp);
		CoppyDir(Directory.GetCurrentDirectory(), temp);
		// chmod
		if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
			Process.Start("/usr/bin/chmod", new[] { "+x", Path.Combine(temp, app) }).WaitForExit();

		// The copy is both the executable and the working directory. The original directory is
		// quoted after UpdateArg, so a path with spaces stays one argument.
		var process = new Process
		              {
			              StartInfo = new ProcessStartInfo
			                          {
				                          FileName         = Path.Join(temp, app), WorkingDirectory = temp,
				                          Arguments        = $"{UpdateArg} \"{Directory.GetCurrentDirectory()}\""
			                          }
		              };

		process.Start();
		process.WaitForExit();
	}
	// Commands for updater.exe, allows you to choose the DLL to execute, which folder to download the files from and in which directory, allows you to put a config file for the config Library
	public static void StartUpdate(WindowIcon Icon, string App, string RemoteDirectory, string LocalDirectory,
	                               string ConfigPath, string Platform, string Branch = "main",
	                               bool SelfContained = false, string ProgramVersion = null)
	{
		Argumets.Loc              = ConfigPath;
		Argumets.RemoteDirectory  = RemoteDirectory;
		Argumets.LocalDirectory   = LocalDirectory;
		Argumets.DLL              = App;
		Argumets.Branch           = Branch;
		Argumets.Version          = ProgramVersion;
		Argumets.SeflContaind     = SelfContained;
		Argumets.Platform         = Platform;
		Settings.Icon             = Icon;
		// Run blocks until the window closes, which NewUpdater does once its download worker
		// completes.
		var win = new NewUpdater(Settings, GameWindowSettings, Argumets);
		win.Run();
		win.Close();
		win.Dispose();
		// chmod
		if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() || OperatingSystem.IsFreeBSD())
			Process.Start("/usr/bin/chmod", new[] { "+x", Path.Combine(Argumets.LocalDirectory, Argumets.DLL) })
			       .WaitForExit();

		// Starts the app from LocalDirectory with PostUpdateArg and the current directory. When
		// this process was started by PreUpdate, that directory is its temporary copy.
		Process.Start(new ProcessStartInfo
		              {
			              FileName = Path.Combine(Argumets.LocalDirectory, Argumets.DLL),
			              Arguments = $"{PostUpdateArg} \"{Directory.GetCurrentDirectory()}\"",
			              WorkingDirectory = Argumets.LocalDirectory,
			              CreateNoWindow   = true,
			              UseShellExecute  = true
		              }).WaitForExit();
	}

	public static void PostUpdate(string LocalDirectory)
	{
		// Deletes the tree recursively; a missing directory is ignored.
		if (Directory.Exists(LocalDirectory)) Directory.Delete(LocalDirectory, true);
	}
}
