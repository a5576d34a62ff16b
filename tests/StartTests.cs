/*
 * Checks which track loads and shows first, and that without a playable track the script aborts
 * and the host says so.
 */
using System.IO;
using Xunit;

public class StartTests
{
	[Fact]
	public void StartLoadsATrackAndKeepsRunning()
	{
		Install install = new Install(Install.Fast, Install.Track("Pursuit", "City", 6), Install.Track("Cruise", "Driving", 3));
		// With nothing set, of a City and a Driving track the Driving track Cruise at index 1
		// loads; no host: line means no abort and no unknown command.
		string output = install.Run("amb_debug", "wait 1");
		Assert.Contains("console: Finished loading audio files. (Cruise)", output);
		Assert.Contains("screen: Track: 1: Cruise", output);
		Assert.DoesNotContain("host:", output);
	}

	[Fact]
	public void StartLoadsTrackZeroWhenItIsTheFirstPick()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3));
		string output = install.Run("amb_debug", "wait 1");
		Assert.Contains("console: Finished loading audio files. (Cruise)", output);
		Assert.Contains("screen: Track: 0: Cruise", output);
	}

	[Fact]
	public void StartWithNoPlayableTrackAborts()
	{
		// A track without a play element and one missing a layer file leave nothing playable.
		Install install = new Install(Install.Fast, "<track><displayname>Silent</displayname><path>Silent</path></track>", Install.Track("Short", "Driving", 3));
		// A folder with seven layers is no playable track.
		File.Delete(Path.Combine(install.Folder, "scripts", "Ambiance", "Short", "layer8.mp3"));
		string output = install.Run("wait 1");
		Assert.Contains("No tracks set to play. Script aborted.", output);
		Assert.Contains("host: the script aborted", output);
	}
}
