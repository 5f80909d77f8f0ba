/*
 * Covers how Handler starts the app from a temporary copy and removes that copy, and how Argumets
 * builds its raw argument list, its URI parts and its Verify result.
 */
using Xunit;

namespace Updater.Tests;

public class HandlerTests
{
	[Fact]
	public void PreUpdate_StartsAppFromTempCopy_AndPostUpdateDeletesIt()
	{
		using var home = new TempHome();
		// The space in the folder name checks that a path containing a space reaches the script as
		// a single argument.
		var work = Directory.CreateDirectory(Path.Combine(home.Dir, "work dir")).FullName;
		// The script writes its arguments, then its own working directory, into ran.txt inside the
		// folder passed as its second argument.
		File.WriteAllText(Path.Combine(work, "app"), "#!/bin/sh\nprintf '%s\\n' \"$@\" \"$PWD\" > \"$2/ran.txt\"\n");
		var old = Directory.GetCurrentDirectory();
		// PreUpdate runs with work as the current directory, and the finally block restores the
		// old one so later tests are unaffected.
		Directory.SetCurrentDirectory(work);
		try
		{
			Handler.PreUpdate("app");
		}
		finally
		{
			Directory.SetCurrentDirectory(old);
		}

		var ran = File.ReadAllLines(Path.Combine(work, "ran.txt"));
		Assert.Equal(["--StartUpdate", work], ran[..2]);
		// The app gets --StartUpdate and the original folder, yet it runs from another folder that
		// holds a copy of app. Passing that folder to PostUpdate deletes it.
		Assert.NotEqual(work, ran[2]);
		Assert.True(File.Exists(Path.Combine(ran[2], "app")));
		Handler.PostUpdate(ran[2]);
		Assert.False(Directory.Exists(ran[2]));
	}

	[Fact]
	public void ArgsRaw_WritesSetFlagsInOrder_AndArgsLast()
	{
		var args = new Argumets
		           {
			           Process = "App", RemoteDirectory = "App", LocalDirectory = "/tmp/App", DLL = "App",
			           Branch = " ", Version = "2"
		           };
		// A Branch of one space is left out, like an unset one, and flags follow a fixed order
		// rather than the order they were set in.
		Assert.Equal(["--Process", "App", "--RemoteDirectory", "App", "--LocalDirectory", "/tmp/App", "--DLL", "App",
		              "--Version", "2"], args.args_raw);
		args.args = ["--extra"];
		Assert.Equal("--extra", args.args_raw[^1]);
		Assert.True(args.Verify());
		Assert.Equal("&version=2", args.UriVersion);

		args.LocalDirectory = null;
		Assert.False(args.Verify());
	}

	[Fact]
	public void Updater_AloneVerifies_AndAsksForUpdaterMaster()
	{
		// With only Updater set, Verify passes, RemoteDirectory becomes Updater, and the URI asks
		// for Master whatever Branch holds. args_raw still carries --Branch dev.
		var args = new Argumets { Updater = "/tmp/U", Branch = "dev" };
		Assert.True(args.Verify());
		Assert.Equal("Updater", args.RemoteDirectory);
		Assert.Equal("&branch=Master", args.UriBranch);
		Assert.Equal(["--Updater", "/tmp/U", "--Branch", "dev", "--RemoteDirectory", "Updater"], args.args_raw);
	}
}
