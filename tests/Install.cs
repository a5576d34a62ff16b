using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// An install folder of a test's own, with the script's settings, its tracks (every layer a tone,
// each in a folder named by its path) and vacuum_os_12 (a blank file, then a tone), where the
// example host runs the script as a user does.
public class Install
{
	// Fades that take a fraction of a second.
	public const string Fast = "[General]\nVolume=100\nTrack Attack=0.05\nTrack Decay=0.05\n";
	public readonly string Folder = Path.Combine(Path.GetTempPath(), "ambiance-" + Guid.NewGuid().ToString("N"));

	public Install(string settings, params string[] tracks)
	{
		string sounds = Path.Combine(Folder, "scripts", "Ambiance");
		string xml = "<trackinfo>" + string.Concat(tracks) + "</trackinfo>";
		Directory.CreateDirectory(Path.Combine(sounds, "vacuum_os_12"));
		File.WriteAllText(Path.Combine(Folder, "scripts", "Ambiance.ini"), settings);
		File.WriteAllText(Path.Combine(sounds, "AmbianceTracks.xml"), xml);
		File.Copy(Data("blank.mp3"), Path.Combine(sounds, "vacuum_os_12", "1.mp3"));
		File.Copy(Data("tone.mp3"), Path.Combine(sounds, "vacuum_os_12", "2.mp3"));
		foreach (Match path in Regex.Matches(xml, "<path>(.*?)</path>"))
		{
			string folder = Path.Combine(sounds, path.Groups[1].Value);
			Directory.CreateDirectory(folder);
			for (int layer = 1; layer <= 8; layer++)
				File.Copy(Data("tone.mp3"), Path.Combine(folder, "layer" + layer + ".mp3"), true);
		}
	}

	// A track whose stage S has vol1 1 and volK 0.SK for the other layers.
	public static string Track(string name, string type, int stages)
	{
		string xml = "<track><displayname>" + name + "</displayname><path>" + name + "</path><play type=\"" + type + "\">";
		for (int stage = 1; stage <= stages; stage++)
		{
			xml += "<stage level=\"" + stage + "\" vol1=\"1\"";
			for (int layer = 2; layer <= 8; layer++)
				xml += " vol" + layer + "=\"0." + stage + layer + "\"";
			xml += "/>";
		}
		return xml + "</play></track>";
	}

	// The debug overlay that each wait showed last, from its Track: line on.
	public static string[] Overlays(string output)
	{
		return output.Split(new string[] { "screen: Track: " }, StringSplitOptions.None).Skip(1).ToArray();
	}

	public static string Data(string name)
	{
		return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
	}

	// Runs the host with these typed lines and gives all it printed; it must exit cleanly.
	public string Run(params string[] input)
	{
		ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Data("Example.exe") + "\" \"" + Folder + "\"");
		start.WorkingDirectory = Folder;
		start.UseShellExecute = false;
		start.RedirectStandardInput = true;
		start.RedirectStandardOutput = true;
		start.RedirectStandardError = true;
		start.EnvironmentVariables["MONO_IOMAP"] = "all";
		using (Process host = Process.Start(start))
		{
			var errors = host.StandardError.ReadToEndAsync();
			host.StandardInput.Write(string.Join("\n", input) + "\n");
			host.StandardInput.Close();
			string output = host.StandardOutput.ReadToEnd() + errors.Result;
			host.WaitForExit();
			Assert.True(host.ExitCode == 0, output);
			return output;
		}
	}

	// The samples that deviceN.wav recorded, both channels.
	public List<float> Samples(int device)
	{
		List<float> samples = new List<float>();
		using (WaveFileReader wav = new WaveFileReader(Path.Combine(Folder, "device" + device + ".wav")))
		{
			float[] frame;
			while ((frame = wav.ReadNextSampleFrame()) != null)
				samples.AddRange(frame);
		}
		return samples;
	}

	// The loudest sample of each 10 ms of deviceN.wav.
	public List<float> Levels(int device)
	{
		List<float> samples = Samples(device);
		List<float> levels = new List<float>();
		for (int start = 0; start + 441 <= samples.Count; start += 441)
			levels.Add(samples.GetRange(start, 441).Max(sample => Math.Abs(sample)));
		return levels;
	}
}
