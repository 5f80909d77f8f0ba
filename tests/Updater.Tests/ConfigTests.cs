/*
 * Checks that Config.GetConfig, under a temporary HOME, creates the settings file with defaults,
 * rebuilds it from unparsable or null JSON, and keeps DownloadThreads within 1 to twice the
 * processor count, writing any corrected value back.
 */
using Xunit;

namespace Updater.Tests;

public class ConfigTests
{
	[Fact]
	public void GetConfig_MakesDefaults_RebuildsBrokenFile_ClampsThreads()
	{
		using var home = new TempHome();

		var made = Config.GetConfig();
		Assert.True(File.Exists(home.SettingsFile));
		Assert.Equal(1, made.Format.DownloadThreads);
		Assert.Equal(2, made.Format.Scale);
		Assert.Equal(ConfigFileSize.MegaByte, made.Format.DownloadSpeed);

		File.WriteAllText(home.SettingsFile, "{ not json");
		Assert.Equal(2, Config.GetConfig().Format.Scale);
		// The rebuilt file must be compact camelCase JSON with no space after the colon, or this
		// substring check fails.
		Assert.Contains("\"scale\":2", File.ReadAllText(home.SettingsFile));

		File.WriteAllText(home.SettingsFile, "null");
		Assert.Equal(1, Config.GetConfig().Format.DownloadThreads);

		// For example, with 8 processors max is 16, so 21 threads on disk are read back as 16.
		var max = Environment.ProcessorCount * 2;
		home.WriteConfig(c => c.Format.DownloadThreads = max + 5);
		Assert.Equal(max, Config.GetConfig().Format.DownloadThreads);
		Assert.Contains($"\"downloadThreads\":{max}", File.ReadAllText(home.SettingsFile));

		home.WriteConfig(c => c.Format.DownloadThreads = 0);
		Assert.Equal(1, Config.GetConfig().Format.DownloadThreads);
		Assert.Contains("\"downloadThreads\":1", File.ReadAllText(home.SettingsFile));
	}
}
