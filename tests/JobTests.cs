/*
 * Each test builds a fresh Install, types lines into the example host and asserts on its printed
 * output or on the deviceN.wav recordings. Install.Overlays splits the output at every "screen:
 * Track: ", so overlays[i] is the overlay the i-th wait showed last, opening with the track's
 * index and name. The tests send amb_debug first so that the waits show it. Native answers stay
 * set for the rest of the run.
 */
using System.Linq;
using Xunit;

// The script's jobs, each driven through the example host as a user drives it.
public class JobTests
{
	[Fact]
	public void WantedMusicFollowsZoneLevelAndHiding()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3), Install.Track("Pursuit", "City", 6));
		// Zone ALDCI with wanted 4 must play the City track Pursuit, index 1, at stage 5; greyed
		// stars with wanted 3 give stage 3, and wanted 2 ends the event.
		string[] overlays = Install.Overlays(install.Run("amb_debug", "native GET_NAME_OF_ZONE ALDCI", "wanted 4", "wait 1",
			"native PLAYER_HAS_GREYED_OUT_STARS true", "wanted 3", "wait 0.5", "wanted 2", "wait 0.5"));
		Assert.StartsWith("1: Pursuit\n", overlays[0]);
		Assert.Contains("screen: Event: Wanted\nscreen: Playing Event: Wanted\nscreen: Stage: 5\n", overlays[0]);
		Assert.Contains("screen: Zone: the city\n", overlays[0]);
		// Install.Track gives stage S, layer K the volume 0.SK, so stage 5 reads 0.52 to 0.58
		// after Vol1's 1.
		Assert.Contains("screen: Vol1: 1, Vol2: 0.52, Vol3: 0.53, Vol4: 0.54, Vol5: 0.55, Vol6: 0.56, Vol7: 0.57, Vol8: 0.58\n", overlays[0]);
		Assert.Contains("screen: Stage: 3\n", overlays[1]);
		Assert.Contains("screen: Vol1: 1, Vol2: 0.32, Vol3: 0.33, Vol4: 0.34, Vol5: 0.35, Vol6: 0.36, Vol7: 0.37, Vol8: 0.38\n", overlays[1]);
		Assert.Contains("screen: Event: None\n", overlays[2]);
	}

	[Fact]
	public void DrivingStagesFollowSpeedAndAir()
	{
		Install install = new Install(Install.Fast + "[Driving]\nCruising Speed=10\nSpeeding Speed=20\n", Install.Track("Cruise", "Driving", 3));
		// With Cruising 10 and Speeding 20, speed 10 gives stage 1 and speed 20 stage 2; height 5
		// takes the vehicle off its wheels and gives stage 3.
		string[] overlays = Install.Overlays(install.Run("amb_debug", "vehicle 10", "wait 0.5", "vehicle 20", "wait 0.5", "height 5", "wait 0.5"));
		Assert.Contains("screen: Event: Driving\nscreen: Playing Event: Driving\nscreen: Stage: 1\n", overlays[0]);
		Assert.Contains("screen: Stage: 2\n", overlays[1]);
		Assert.Contains("screen: Stage: 3\n", overlays[2]);
	}

	[Fact]
	public void BoatingStagesFollowItsOwnSpeeds()
	{
		Install install = new Install(Install.Fast + "[Boating]\nCruising Speed=5\nSpeeding Speed=8\n", Install.Track("Sail", "Boating", 2));
		// The boat answer makes the Boating speeds apply: 5 gives stage 1, 8 gives stage 2.
		string[] overlays = Install.Overlays(install.Run("amb_debug", "native IS_CHAR_IN_ANY_BOAT true", "vehicle 5", "wait 0.5", "vehicle 8", "wait 0.5"));
		Assert.Contains("screen: Event: Boating\nscreen: Playing Event: Boating\nscreen: Stage: 1\n", overlays[0]);
		Assert.Contains("screen: Stage: 2\n", overlays[1]);
	}

	[Fact]
	public void FlightPlaysAboveTheGround()
	{
		Install install = new Install(Install.Fast, Install.Track("Sky", "Flight", 2));
		// The flying answer alone plays nothing at height 0; only height 5 starts Flight.
		string[] overlays = Install.Overlays(install.Run("amb_debug", "native IS_CHAR_IN_FLYING_VEHICLE true", "wait 0.5", "height 5", "wait 0.5"));
		Assert.Contains("screen: Event: None\n", overlays[0]);
		Assert.Contains("screen: Event: Flight\nscreen: Playing Event: Flight\nscreen: Stage: 1\n", overlays[1]);
	}

	[Fact]
	public void CombatStagesFollowTheEnemyOnlyWithPedsIncluded()
	{
		Install install = new Install(Install.Fast + "[Wanted]\nInclude Peds=true\n", Install.Track("Burbs", "Suburbs", 6));
		// Combat, then being spotted, then an armed enemy give stages 1 to 3; the same input
		// without Include Peds must show no event by its third wait.
		string[] input = { "amb_debug", "enemy", "native IS_PED_IN_COMBAT true", "wait 0.5", "native HAS_CHAR_SPOTTED_CHAR_IN_FRONT true", "wait 0.5", "enemy armed", "wait 0.5" };
		string[] overlays = Install.Overlays(install.Run(input));
		Assert.Contains("screen: Event: Fight\nscreen: Playing Event: Fight\nscreen: Stage: 1\n", overlays[0]);
		Assert.Contains("screen: Stage: 2\n", overlays[1]);
		Assert.Contains("screen: Stage: 3\n", overlays[2]);
		install = new Install(Install.Fast, Install.Track("Burbs", "Suburbs", 6));
		Assert.Contains("screen: Event: None\n", Install.Overlays(install.Run(input))[2]);
	}

	[Fact]
	public void MusicFadesInAndOutAndChangesTrackWithTheScenario()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3), Install.Track("Sail", "Boating", 2));
		// The boat answer selects Sail; device 1 starts silent, rises above 0.2 while driving and
		// is silent again a second after leaving the vehicle.
		string output = install.Run("native IS_CHAR_IN_ANY_BOAT true", "vehicle 30", "wait 1", "vehicle off", "wait 1");
		Assert.Contains("console: Finished loading audio files. (Sail)", output);
		var levels = install.Levels(1);
		Assert.Equal(0F, levels.First());
		Assert.True(levels.Max() > 0.2F);
		Assert.Equal(0F, levels.Last());
	}

	[Fact]
	public void NextAndPreviousStepThroughTheZonesTracksAndWrap()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3), Install.Track("Alpha", "City", 6), Install.Track("Bravo", "City", 6));
		// With two City tracks, amb_next and amb_prev must alternate between them and wrap, giving
		// t0, t1, t0, t1, t0 whichever is picked first.
		string[] overlays = Install.Overlays(install.Run("amb_debug", "native GET_NAME_OF_ZONE ALDCI", "wanted 4", "wait 0.5",
			"amb_next", "wait 0.3", "amb_next", "wait 0.3", "amb_prev", "wait 0.3", "amb_prev", "wait 0.3"));
		string[] tracks = overlays.Select(overlay => overlay.Substring(0, overlay.IndexOf('\n'))).ToArray();
		Assert.Contains(tracks[0], new[] { "1: Alpha", "2: Bravo" });
		Assert.NotEqual(tracks[0], tracks[1]);
		Assert.Equal(new[] { tracks[0], tracks[1], tracks[0], tracks[1], tracks[0] }, tracks);
	}

	[Fact]
	public void DebugCommandShowsAndHidesTheOverlay()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3));
		// Unknown commands mark where each wait's output starts.
		string[] waits = install.Run("wait 0.3", "one", "amb_debug", "wait 0.3", "two", "amb_debug", "wait 0.3", "three", "wait 0.3").Split(new string[] { "host: unknown command " }, System.StringSplitOptions.None);
		// waits[0] is the wait before debug is on, waits[1] the one after it is turned on, and
		// waits[3] the last one, after the second toggle.
		Assert.DoesNotContain("screen:", waits[0]);
		Assert.Contains("screen: Track: 0: Cruise\n", waits[1]);
		Assert.DoesNotContain("screen:", waits[3]);
	}

	[Fact]
	public void EndOfWantedPlaysTheSecondVacuumFile()
	{
		Install install = new Install(Install.Fast, Install.Track("Burbs", "Suburbs", 6));
		// Device 2 must stay silent for its first 50 blocks and carry the tone from block 100 on,
		// the tone being vacuum_os_12's 2.mp3, since 1.mp3 is blank.
		install.Run("wanted 4", "wait 1", "wanted 0", "wait 1");
		var levels = install.Levels(2);
		Assert.Equal(0F, levels.Take(50).Max());
		Assert.True(levels.Skip(100).Max() > 0.1F);
	}

	[Fact]
	public void RadioAndPauseMuteTheMusic()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3));
		// Station 1 and pause must report Muted, station 254 and unpausing must not; the level
		// windows check the same on the recording, 100 blocks per one-second wait.
		string[] overlays = Install.Overlays(install.Run("amb_debug", "vehicle 30 1", "wait 1", "vehicle 30 254", "wait 1", "pause on", "wait 1", "pause off", "wait 1"));
		Assert.Contains("screen: Muted: True\n", overlays[0]);
		Assert.Contains("screen: Muted: False\n", overlays[1]);
		Assert.Contains("screen: Muted: True\n", overlays[2]);
		var levels = install.Levels(1);
		// Muted, each layer only gets one attack step between the thread's passes.
		Assert.True(levels.Skip(50).Take(50).Max() < 0.3F);
		Assert.True(levels.Skip(150).Take(50).Max() > 0.6F);
		Assert.True(levels.Skip(250).Take(50).Max() < 0.3F);
		Assert.True(levels.Skip(350).Take(50).Max() > 0.6F);
	}

	[Fact]
	public void EndOfInputUnloadsTheScriptCleanly()
	{
		Install install = new Install(Install.Fast, Install.Track("Cruise", "Driving", 3));
		// End of input ends the host's loop, after which Main unloads the domain and the script's
		// cleanup runs.
		Assert.DoesNotContain("Exception", install.Run("vehicle 30", "wait 0.5"));
		// The device's recording is only complete once the script's cleanup disposed it.
		Assert.True(install.Levels(1).Max() > 0.2F);
	}
}
