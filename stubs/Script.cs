// Stand-in for the script hook's Script base class, its settings file and its per-frame drawing.
// The host raises the events and runs the bound console commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GTA
{
	public delegate void ConsoleCommandDelegate(ParameterCollection Parameter);

	public delegate void GraphicsEventHandler(object sender, GraphicsEventArgs e);

	public class ParameterCollection : List<string>
	{
	}

	public class Script
	{
		private readonly Dictionary<string, ConsoleCommandDelegate> Commands = new Dictionary<string, ConsoleCommandDelegate>();
		private SettingsFile SettingsCache;

		public event EventHandler Tick;
		public event GraphicsEventHandler PerFrameDrawing;
		public int Interval = 100;

		public Player Player
		{
			get { return Game.LocalPlayer; }
		}

		public SettingsFile Settings
		{
			get
			{
				if (SettingsCache == null)
					SettingsCache = new SettingsFile(Path.Combine(Path.Combine(Game.InstallFolder, "scripts"), GetType().Name + ".ini"));
				return SettingsCache;
			}
		}

		public static bool Exists(object obj)
		{
			return obj != null;
		}

		public void BindConsoleCommand(string command, ConsoleCommandDelegate method)
		{
			Commands[command] = method;
		}

		// Nothing after an abort runs: the host catches this and reports that the script aborted.
		public void Abort()
		{
			throw new OperationCanceledException("Script aborted");
		}

		// Host side: runs a bound command; false when the script bound none of that name.
		public bool RunCommand(string command, ParameterCollection parameters)
		{
			ConsoleCommandDelegate method;
			if (!Commands.TryGetValue(command, out method))
				return false;
			method(parameters);
			return true;
		}

		// Host side: one game frame, the tick and then the drawing.
		public void RaiseFrame(Graphics graphics)
		{
			if (Tick != null)
				Tick(this, EventArgs.Empty);
			if (PerFrameDrawing != null)
				PerFrameDrawing(this, new GraphicsEventArgs(graphics));
		}
	}

	// Reads scripts\<script class name>.ini: [Category] lines, then Name=Value lines. A missing file
	// or key gives the default.
	public class SettingsFile
	{
		private readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public SettingsFile(string path)
		{
			if (!File.Exists(path))
				return;
			string category = "";
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
					category = line.Substring(1, line.Length - 2).Trim();
				else if (line.Contains("="))
					Values[category + "|" + line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
			}
		}

		public string GetValueString(string name, string category, string defaultValue)
		{
			string value;
			return Values.TryGetValue(category + "|" + name, out value) ? value : defaultValue;
		}

		public int GetValueInteger(string name, string category, int defaultValue)
		{
			int value;
			return int.TryParse(GetValueString(name, category, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		public float GetValueFloat(string name, string category, float defaultValue)
		{
			float value;
			return float.TryParse(GetValueString(name, category, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : defaultValue;
		}

		public bool GetValueBool(string name, string category, bool defaultValue)
		{
			bool value;
			return bool.TryParse(GetValueString(name, category, ""), out value) ? value : defaultValue;
		}
	}

	public class GraphicsEventArgs : EventArgs
	{
		public readonly Graphics Graphics;

		public GraphicsEventArgs(Graphics graphics)
		{
			Graphics = graphics;
		}
	}

	// One frame's drawing; the host prints the texts drawn in a wait's last frame.
	public class Graphics
	{
		public readonly List<string> Texts = new List<string>();

		public void DrawText(string text, float x, float y)
		{
			Texts.Add(text);
		}
	}
}
