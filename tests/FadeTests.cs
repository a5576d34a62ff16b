/*
 * Drives one Driving track in and back out with slow fades, and checks that device 1 peaks above
 * 0.2, never dips below -0.01 and ends silent.
 */
using System.Linq;
using Xunit;

public class FadeTests
{
	[Fact]
	public void FadingLayerNeverPlaysBelowZeroVolume()
	{
		Install install = new Install("[General]\nVolume=100\nTrack Attack=0.3\nTrack Decay=0.7\n", Install.Track("Cruise", "Driving", 1));
		install.Run("vehicle 30", "wait 1", "vehicle off", "wait 1");
		Assert.True(install.Samples(1).Max() > 0.2F);
		Assert.True(install.Samples(1).Min() > -0.01F);
		Assert.Equal(0F, install.Levels(1).Last());
	}
}
