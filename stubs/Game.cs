// Stand-in for the game (GTA IV) as its .NET script hook shows it to scripts: plain state that
// the host sets, with no game logic. Only what Ambiance calls, and what the host needs to set.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GTA
{
	public enum GameVersion
	{
		v1070,
		v1110,
		Unknown,
	}

	public static class Game
	{
		// On v1070 and v1110 the script reads the music volume from the game's memory, which this
		// process doesn't have, so the stand-in reports another version.
		public static GameVersion Version = GameVersion.Unknown;
		public static Size Resolution = new Size(1280, 720);
		public static string InstallFolder = "";
		public static GameConsole Console = new GameConsole();
		public static bool Paused;
		public static Player LocalPlayer = new Player();
		// The text last shown, which the host prints after a wait.
		public static string ShownText;

		public static void DisplayText(string text)
		{
			ShownText = text;
		}
	}

	public class GameConsole
	{
		public void Print(string text)
		{
			System.Console.WriteLine("console: " + text);
		}
	}

	public class Player
	{
		public Ped Character = new Ped();
		public int WantedLevel;
		public Group Group = new Group();
		public int Index;
	}

	public class Group
	{
		public List<Ped> Members = new List<Ped>();

		public bool isMember(Ped ped)
		{
			return Members.Contains(ped);
		}
	}

	public enum PedType
	{
		CivMale,
		Cop,
	}

	public class Ped
	{
		public Vector3 Position;
		public bool isAlive = true;
		public Vehicle CurrentVehicle;
		public WeaponCollection Weapons = new WeaponCollection();
		public PedType PedType;
	}

	public class Weapon
	{
	}

	public class WeaponCollection
	{
		public Weapon Current = new Weapon();
		public Weapon AnyHandgun = new Weapon();
		public Weapon AnySMG = new Weapon();
		public Weapon AnyShotgun = new Weapon();
		public Weapon AnyAssaultRifle = new Weapon();
		public Weapon AnyHeavyWeapon = new Weapon();
		public Weapon AnySniperRifle = new Weapon();
	}

	public enum VehicleSeat
	{
		Driver,
	}

	public class Vehicle
	{
		// The game's native vehicle block, which scripts reach through the non-public MemoryAddress.
		// It lies just under 0x80000000, so its address fits the 32-bit int that scripts read.
		private static readonly IntPtr Block = mmap(new IntPtr(0x7FFF0000), new UIntPtr(4096), 3, 0x22, -1, IntPtr.Zero);

		public float Speed;
		public bool isOnAllWheels = true;
		public Ped Driver;

		[DllImport("libc")]
		private static extern IntPtr mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

		private int MemoryAddress
		{
			get { return Block.ToInt32(); }
		}

		public Ped GetPedOnSeat(VehicleSeat seat)
		{
			return Driver;
		}

		// The radio station lies at offset 3424 of the block; 255 is off.
		public void SetStation(int station)
		{
			Marshal.WriteByte(Block, 3424, (byte)station);
		}
	}

	public enum GroundType
	{
		Highest,
	}

	public static class World
	{
		public static List<Ped> Peds = new List<Ped>();

		// The ground lies at height 0 everywhere.
		public static Vector3 GetGroundPosition(Vector3 position, GroundType type)
		{
			return new Vector3(position.X, position.Y, 0);
		}

		public static Ped[] GetAllPeds()
		{
			return Peds.ToArray();
		}
	}

	public struct Vector2
	{
		public float X;
		public float Y;

		public Vector2(float x, float y)
		{
			X = x;
			Y = y;
		}
	}

	public struct Vector3
	{
		public float X;
		public float Y;
		public float Z;

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public float DistanceTo(Vector3 other)
		{
			return (float)Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
		}
	}
}
