using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace Updater.Tests;

/// <summary>Starts the stand-in update server (stubs/UpdateServer) on a temp folder, and stops it when disposed.</summary>
public sealed class ServedFolder : IDisposable
{
	public readonly string Dir = Directory.CreateTempSubdirectory("updater-served").FullName;
	private readonly Process server;

	public ServedFolder()
	{
		var root = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(root, "Updater.slnx"))) root = Path.GetDirectoryName(root);
		var output = Path.GetRelativePath(Path.Combine(root, "tests/Updater.Tests"), AppContext.BaseDirectory);
		var dll = Path.Combine(root, "stubs/UpdateServer", output, "UpdateServer.dll");
		server = Process.Start(new ProcessStartInfo("dotnet", [dll, Dir]) { RedirectStandardOutput = true });
		for (var tries = 0;; tries++)
			try
			{
				using var client = new TcpClient("127.0.0.1", 443);
				return;
			}
			catch (SocketException) when (tries < 300)
			{
				Thread.Sleep(100);
			}
	}

	/// <summary>Writes a file below the served folder.</summary>
	public void Add(string relative, byte[] content)
	{
		var path = Path.Combine(Dir, relative);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllBytes(path, content);
	}

	/// <summary>Runs the built updater as a user does, with HOME at <paramref name="home"/>; returns what it printed.</summary>
	public static string RunUpdater(string home, string workingDir, params string[] args)
	{
		var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Updater.dll"), ..args])
		            { RedirectStandardOutput = true, WorkingDirectory = workingDir };
		start.Environment["HOME"] = home;
		using var updater = Process.Start(start);
		var output = updater.StandardOutput.ReadToEndAsync();
		Assert.True(updater.WaitForExit(60_000), "the updater did not finish");
		return output.Result;
	}

	public void Dispose()
	{
		server.Kill(true);
		server.WaitForExit();
		Directory.Delete(Dir, true);
	}
}
