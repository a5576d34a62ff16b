/*
 * Calls the script's track reader and loop stream directly, without the host.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using Xunit;

// The rules that the jobs rest on, called directly.
public class TrackTests
{
	[Fact]
	public void GetTracksReadsEachPlayableTrackWithItsOwnVolumes()
	{
		string file = Path.GetTempFileName();
		File.WriteAllText(file, "<trackinfo><track><displayname>Silent</displayname><path>Silent</path></track>" + Install.Track("Docks", "Industrial", 2) + Install.Track("Sail", "Boating", 1) + "</trackinfo>");
		// The play-less Silent is skipped; Industrial play maps to the Wanted scenario in the
		// Industrial area and Boating to area All. Volumes fill six stages, with unlisted ones
		// zero, so Docks' Vol2 is 0.12, 0.22, then zeros.
		var tracks = Ambiance.GetTracks(file);
		Assert.Equal(new[] { "Docks", "Sail" }, tracks.Select(track => track.DisplayName));
		Assert.Equal(Ambiance.PlayType.Wanted, tracks[0].PlayScenario);
		Assert.Equal(Ambiance.AreaType.Industrial, tracks[0].PlayArea);
		Assert.Equal(Ambiance.PlayType.Boating, tracks[1].PlayScenario);
		Assert.Equal(Ambiance.AreaType.All, tracks[1].PlayArea);
		Assert.Equal(new[] { 0.12F, 0.22F, 0, 0, 0, 0 }, tracks[0].Vol2);
		Assert.Equal(new[] { 1F, 0, 0, 0, 0, 0 }, tracks[1].Vol1);
		Assert.Equal(new[] { 0.18F, 0, 0, 0, 0, 0 }, tracks[1].Vol8);
	}

	[Fact]
	public void LoopStreamWrapsStopsOnAnEmptySourceAndReadsOnceWithoutLooping()
	{
		WaveFormat format = new WaveFormat(8000, 8, 1);
		byte[] buffer = new byte[10];
		Ambiance.LoopStream loop = new Ambiance.LoopStream(new RawSourceWaveStream(new byte[] { 1, 2, 3, 4 }, 0, 4, format));
		// A 4-byte source read for 10 bytes wraps twice: 1 2 3 4 1 2 3 4 1 2.
		Assert.Equal(10, loop.Read(buffer, 0, 10));
		Assert.Equal(new byte[] { 1, 2, 3, 4, 1, 2, 3, 4, 1, 2 }, buffer);
		// An empty source must return 0 within five seconds rather than loop for ever.
		Task<int> empty = Task.Run(() => new Ambiance.LoopStream(new RawSourceWaveStream(new byte[0], 0, 0, format)).Read(buffer, 0, 10));
		Assert.True(empty.Wait(5000));
		Assert.Equal(0, empty.Result);
		loop = new Ambiance.LoopStream(new RawSourceWaveStream(new byte[] { 5, 6, 7, 8 }, 0, 4, format));
		loop.EnableLooping = false;
		// With looping off, a read stops at the source's end.
		Assert.Equal(4, loop.Read(buffer, 0, 10));
	}
}
