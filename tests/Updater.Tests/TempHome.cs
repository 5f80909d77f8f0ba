using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Updater.Tests;

/// <summary>Points HOME at a new temp folder, where the program keeps its settings, until disposed.</summary>
public sealed class TempHome : IDisposable
{
	private readonly string oldHome = Environment.GetEnvironmentVariable("HOME");
	public readonly string Dir = Directory.CreateTempSubdirectory("updater-home").FullName;

	public TempHome() => Environment.SetEnvironmentVariable("HOME", Dir);

	public string SettingsFile => Path.Combine(Dir, ".config/ValroVex/Updater/Config/Settings.json");

	/// <summary>Writes the defaults with <paramref name="change"/> applied as the settings file.</summary>
	public void WriteConfig(Action<ConfigFile> change)
	{
		var config = Config.GetConfig();
		change(config);
		File.WriteAllText(SettingsFile, JsonSerializer.Serialize(config, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
	}

	public void Dispose()
	{
		Environment.SetEnvironmentVariable("HOME", oldHome);
		Directory.Delete(Dir, true);
	}
}
