// Does the script hook's part: runs the script in an AppDomain of its own, ticks it, and turns
// typed lines into the world's state and the script's console commands (see README.md).
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using GTA;
using GTA.Native;

/// <summary>
/// Derives from MarshalByRefObject so CreateInstanceAndUnwrap returns a proxy and Run executes
/// inside the new domain, with its own copies of the game's statics.
/// </summary>
public class Program : MarshalByRefObject
{
	public static void Main(string[] args)
	{
		AppDomain domain = AppDomain.CreateDomain("Ambiance");
		Program host = (Program)domain.CreateInstanceAndUnwrap(typeof(Program).Assembly.FullName, typeof(Program).FullName);
		// The first argument names the install folder, made absolute; with none, the current
		// folder.
		host.Run(Path.GetFullPath(args.Length > 0 ? args[0] : "."));
		// The script's cleanup runs on its domain's unload.
		AppDomain.Unload(domain);
	}

	public void Run(string installFolder)
	{
		// Set before the script is made, since Settings builds its ini path from it on first use.
		Game.InstallFolder = installFolder;
		Player player = Game.LocalPlayer;
		try
		{
			// Made inside the try, so an Abort during start-up is reported too.
			Ambiance script = new Ambiance();
			string line;
			// Ends at end of input or on a line that is just quit.
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				if (words.Length == 0)
					continue;
				string argument = words.Length > 1 ? words[1] : "";
				switch (words[0])
				{
					case "wait":
						Game.ShownText = null;
						// A fresh Graphics each frame keeps only the last frame's texts, and none
						// for wait 0; with Interval 100, wait 0.5 runs about five frames.
						Graphics frame = new Graphics();
						Stopwatch clock = Stopwatch.StartNew();
						while (clock.Elapsed.TotalSeconds < double.Parse(argument, CultureInfo.InvariantCulture))
						{
							frame = new Graphics();
							script.RaiseFrame(frame);
							Thread.Sleep(script.Interval);
						}
						if (Game.ShownText != null)
							foreach (string shown in Game.ShownText.Replace("\r", "").Split('\n'))
								Console.WriteLine("screen: " + shown);
						foreach (string drawn in frame.Texts)
							Console.WriteLine("draw: " + drawn);
						break;
					case "wanted":
						player.WantedLevel = int.Parse(argument);
						break;
					case "native":
						string answer = words.Length > 2 ? words[2] : "";
						// true and false become bools and other text a string; Function.Call
						// returns an answer only when it is of the type asked for.
						Function.Answers[argument] = answer == "true" || answer == "false" ? (object)(answer == "true") : answer;
						break;
					case "vehicle":
						player.Character.CurrentVehicle = null;
						if (argument == "off")
							break;
						Vehicle vehicle = new Vehicle();
						vehicle.Driver = player.Character;
						vehicle.Speed = float.Parse(argument, CultureInfo.InvariantCulture);
						vehicle.isOnAllWheels = player.Character.Position.Z == 0;
						// The station, 255 without a third word, goes into one static block that
						// every vehicle shares.
						vehicle.SetStation(words.Length > 2 ? int.Parse(words[2]) : 255);
						player.Character.CurrentVehicle = vehicle;
						break;
					case "height":
						player.Character.Position = new Vector3(0, 0, float.Parse(argument, CultureInfo.InvariantCulture));
						if (player.Character.CurrentVehicle != null)
							player.Character.CurrentVehicle.isOnAllWheels = player.Character.Position.Z == 0;
						break;
					case "enemy":
						// Replaces every ped with one enemy standing 5 units along X from the
						// player.
						World.Peds.Clear();
						if (argument == "off")
							break;
						Ped enemy = new Ped();
						enemy.Position = new Vector3(player.Character.Position.X + 5, player.Character.Position.Y, player.Character.Position.Z);
						if (argument == "armed")
							enemy.Weapons.Current = enemy.Weapons.AnyHandgun;
						World.Peds.Add(enemy);
						break;
					case "pause":
						Game.Paused = argument == "on";
						break;
					default:
						ParameterCollection parameters = new ParameterCollection();
						parameters.AddRange(words);
						parameters.RemoveAt(0);
						// Unbound names print this line, which the tests use to split the output.
						if (!script.RunCommand(words[0], parameters))
							Console.WriteLine("host: unknown command " + words[0]);
						break;
				}
			}
		}
		catch (OperationCanceledException)
		{
			// Only aborts are caught; Run then returns and Main unloads the domain.
			Console.WriteLine("host: the script aborted");
		}
	}
}
