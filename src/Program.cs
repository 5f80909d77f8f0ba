using System.Text.Json.Serialization;

namespace Updater;

[JsonSerializable(typeof(ConfigFile))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
internal partial class ConfigFileContext : JsonSerializerContext {
}

internal static class Program
{
	/// <summary>
	/// Reads the flags that <see cref="Argumets.args_raw"/> writes and starts the update.
	/// </summary>
	private static void Main(string[] args)
	{
		var a = Handler.Argumets;
		for (var i = 0; i + 1 < args.Length; i += 2)
			switch (args[i])
			{
				case "--Updater": a.Updater = args[i + 1]; break;
				case "--Process": a.Process = args[i + 1]; break;
				case "--Branch": a.Branch = args[i + 1]; break;
				case "--RemoteDirectory": a.RemoteDirectory = args[i + 1]; break;
				case "--LocalDirectory": a.LocalDirectory = args[i + 1]; break;
				case "--DLL": a.DLL = args[i + 1]; break;
				case "--Version": a.Version = args[i + 1]; break;
			}
		if (!a.Verify())
		{
			MessageBox.Show("Updater needs --Process, --RemoteDirectory and --LocalDirectory, or --Updater.");
			return;
		}
		Handler.StartUpdate(null, a.DLL, a.RemoteDirectory, a.LocalDirectory, a.Loc, a.Platform, a.Branch ?? "main",
		                    a.SeflContaind, a.Version);
	}
}
