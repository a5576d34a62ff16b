/*
 * Across a 2 second and a 5 second wait, the heard track's name must be drawn in exactly one
 * wait's last frame.
 */
using System.Text.RegularExpressions;
using Xunit;

public class PopupTests
{
	[Fact]
	public void HeardTrackShowsItsNameForFiveSeconds()
	{
		Install install = new Install(Install.Fast, Install.Track("Pursuit", "City", 6), Install.Track("Cruise", "Driving", 3));
		string output = install.Run("vehicle 30", "wait 2", "wait 5");
		Assert.Single(Regex.Matches(output, "draw: Cruise\n"));
	}
}
