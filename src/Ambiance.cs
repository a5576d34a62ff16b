/*
 * Plays layered background music whose loudness follows what the player is doing: each track is
 * eight looping mp3 layers mixed through NAudio into one output. On every game tick, SetVars
 * samples the world (zone, wanted level, vehicle speed, flight and combat) and turns it into
 * counters, an event and a numbered stage. A separate audio thread reads those fields and,
 * whenever every layer is silent, picks a random track from AmbianceTracks.xml that matches the
 * event and zone. It then sets each layer's target from the track's per-stage table and steps the
 * channel volumes toward those targets. The tracks must be parsed and a first track loaded before
 * the thread starts, because every pass of the thread reads the eight channels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using GTA;
using GTA.Native;
using NAudio.Wave;

/// <summary>
/// Runs as a hosted script. The constructor does all setup and subscribes the tick, per-frame
/// drawing and unload handlers, and it calls Abort when no track type can be loaded.
/// </summary>
public class Ambiance : Script
{
	/// <summary>
	/// Background loop that calls Ambiance_Thread. It never exits by itself and ends only when
	/// Ambiance_Cleanup aborts it.
	/// </summary>
	private Thread AmbThread;
	/// <summary>
	/// Index into AllTracks of the track whose name the popup last showed. It starts at 0, so the
	/// tick's AllTracks lookup needs at least one track to exist.
	/// </summary>
	private int LastDisplayedTrack = 0;
	/// <summary>
	/// The parsed tracks left after the constructor's folder filter. CurrentTrack,
	/// LastDisplayedTrack and the next/prev commands all index into this list.
	/// </summary>
	private List<CTrack> AllTracks = new List<CTrack>();
	/// <summary>
	/// The eight layer streams of the current track, each an mp3 reader wrapped to loop.
	/// LoadSpecificTrack replaces them as a set.
	/// </summary>
	private LoopStream Amb1;
	private LoopStream Amb2;
	private LoopStream Amb3;
	private LoopStream Amb4;
	private LoopStream Amb5;
	private LoopStream Amb6;
	private LoopStream Amb7;
	private LoopStream Amb8;
	/// <summary>
	/// Reader for the one-shot sound played when a wanted event ends. It is opened once in the
	/// constructor and rewound through VacuumCh before each play.
	/// </summary>
	private Mp3FileReader VacReader;
	/// <summary>
	/// Output for the eight-layer mix. StartTracks initialises it again with the new mixer on every
	/// track load.
	/// </summary>
	private WaveOut AmbOut = new WaveOut();
	/// <summary>
	/// Separate output for the one-shot sound, so it plays over the mix and is not touched by track
	/// changes.
	/// </summary>
	private WaveOut VacuumOut = new WaveOut();
	/// <summary>
	/// Volume-controlled float channels over each layer. Their Volume is the value the fades move
	/// and the mixer reads.
	/// </summary>
	private WaveChannel32 Amb1Ch;
	private WaveChannel32 Amb2Ch;
	private WaveChannel32 Amb3Ch;
	private WaveChannel32 Amb4Ch;
	private WaveChannel32 Amb5Ch;
	private WaveChannel32 Amb6Ch;
	private WaveChannel32 Amb7Ch;
	private WaveChannel32 Amb8Ch;
	private WaveChannel32 VacuumCh;
	/// <summary>
	/// Sums the eight channels into the single stream that AmbOut plays. LoadSpecificTrack rebuilds
	/// it on every load.
	/// </summary>
	private MixingWaveProvider32 muxer;
	/// <summary>
	/// Per-layer target taken from the current track's table for the current stage, before the
	/// master scale is applied. It is zero when no stage applies.
	/// </summary>
	private float Amb1TargetVolume = 0.0F;
	private float Amb2TargetVolume = 0.0F;
	private float Amb3TargetVolume = 0.0F;
	private float Amb4TargetVolume = 0.0F;
	private float Amb5TargetVolume = 0.0F;
	private float Amb6TargetVolume = 0.0F;
	private float Amb7TargetVolume = 0.0F;
	private float Amb8TargetVolume = 0.0F;
	/// <summary>
	/// Targets multiplied by MasterVolume. UpdateVolume steps each channel toward these values.
	/// </summary>
	private float Amb1TargetReal = 0.0F;
	private float Amb2TargetReal = 0.0F;
	private float Amb3TargetReal = 0.0F;
	private float Amb4TargetReal = 0.0F;
	private float Amb5TargetReal = 0.0F;
	private float Amb6TargetReal = 0.0F;
	private float Amb7TargetReal = 0.0F;
	private float Amb8TargetReal = 0.0F;
	/// <summary>
	/// Channel volumes saved on each unpaused pass and restored when a pause ends, so a track
	/// resumes at its level instead of fading up from zero.
	/// </summary>
	private float Amb1UnpausedVolume = 0.0F;
	private float Amb2UnpausedVolume = 0.0F;
	private float Amb3UnpausedVolume = 0.0F;
	private float Amb4UnpausedVolume = 0.0F;
	private float Amb5UnpausedVolume = 0.0F;
	private float Amb6UnpausedVolume = 0.0F;
	private float Amb7UnpausedVolume = 0.0F;
	private float Amb8UnpausedVolume = 0.0F;
	/// <summary>
	/// Fade steps applied once per audio pass. At about one pass every 30 ms, rising by 0.03 with
	/// 0.0005 per pass takes 60 passes, near 1.8 s, and falling by 0.03 with 0.001 takes half that
	/// time.
	/// </summary>
	private float TrackAttack = 0.0005F;
	private float TrackDecay = 0.001F;
	/// <summary>
	/// Scale applied to every layer target. It comes from the Volume setting as a percentage, so 30
	/// gives 0.3, and on the two recognised game versions it is then overwritten by
	/// GetMusicVolumeSetting.
	/// </summary>
	private float MasterVolume = 0.5F;
	/// <summary>
	/// Offset from the main module's base address that GetMusicVolumeSetting reads from. The
	/// constructor replaces it with a per-version value.
	/// </summary>
	private int VolumeOffset = 17194856;
	/// <summary>
	/// Area of the player's position from the latest SetVars call. ZonePrevious holds the value
	/// from the call before.
	/// </summary>
	private AreaType Zone = AreaType.All;
	private AreaType ZonePrevious = AreaType.All;
	/// <summary>
	/// Counters of consecutive samples for each event: index 0 is wanted, 1 driving, 2 flight, 3
	/// combat and 4 boating. An event counts only once its counter is above 2.
	/// </summary>
	private int[] PotentialEvents = new int[5];
	/// <summary>
	/// Event ignores the zone, while PlayingEvent also needs a track for the current zone.
	/// EventPrevious is Event from the previous SetVars call, so the tick can see a wanted event
	/// end.
	/// </summary>
	private PlayType Event = PlayType.None;
	private PlayType PlayingEvent = PlayType.None;
	private PlayType EventPrevious = PlayType.Wanted;
	/// <summary>
	/// Set once a layer of the current track has been heard. When a track that has played falls
	/// silent, the thread swaps it for a new random pick.
	/// </summary>
	private bool TrackHasPlayed = false;
	/// <summary>
	/// True while the channels are being replaced; the audio thread skips its track and volume
	/// logic while it is set. It starts true until the first load completes.
	/// </summary>
	private bool Loading = true;
	private bool Paused = false;
	private bool RadioOn = true;
	/// <summary>
	/// Recomputed on each audio pass from Paused and RadioOn. While it is true, every channel is
	/// set to zero before the fades run.
	/// </summary>
	private bool Mute = true;
	private bool Debug = false;
	private int WantedLevel = 0;
	/// <summary>
	/// Wanted level at which a wanted event starts counting. The constructor raises any value below
	/// 1 to 1.
	/// </summary>
	private int MinWantedLevelForBGM = 3;
	/// <summary>
	/// Result of the greyed-out-stars query. It selects the lower Wanted stages in GetCurrentStage.
	/// </summary>
	private bool HiddenFromCops = true;
	/// <summary>
	/// When false, combat with peds who are not police never counts as an event.
	/// </summary>
	private bool IncludePeds = true;
	private bool InFlight = false;
	/// <summary>
	/// DateTime ticks at the last flight stage switch. The flight stages alternate by the time
	/// elapsed since this stamp.
	/// </summary>
	private long TimeFlightStageChanged = DateTime.Now.Ticks;
	private bool InPedFight = false;
	private bool SpottedByEnemy = false;
	private bool EnemyIsArmed = false;
	private bool Driving = false;
	private bool DrivingFast = false;
	private bool CarInAir = false;
	/// <summary>
	/// Speed thresholds compared with &gt;= against the vehicle's Speed. The settings are read as
	/// integers.
	/// </summary>
	private float CarCruisingSpeed = 24F;
	private float CarSpeedingSpeed = 36F;
	private bool Boating = false;
	private bool BoatingFast = false;
	private float BoatCruisingSpeed = 12F;
	private float BoatSpeedingSpeed = 19F;
	/// <summary>
	/// Screen resolution captured once in the constructor. The popup position is a fraction of it.
	/// </summary>
	private Vector2 Screen;
	private string PopupText = "";
	/// <summary>
	/// Ticks when PopupText was set. DateTime ticks are 100 ns, so the 50,000,000-tick window in
	/// Ambiance_Gfx is 5 seconds.
	/// </summary>
	private long PopupCreationTime = DateTime.Now.Ticks;
	/// <summary>
	/// Stage from 1 to 6 into the track's tables, which are read at Stage - 1, or 0 when no event
	/// plays.
	/// </summary>
	private int Stage = 0;
	/// <summary>
	/// Main module base address as a 32-bit value, used by GetMusicVolumeSetting.
	/// </summary>
	public static int BaseAddress;
	/// <summary>
	/// Text handed from the audio thread to the tick, which shows or prints it and then clears it.
	/// If the thread writes twice before the tick reads it, only the last value is kept.
	/// </summary>
	private string DisplayText = "";
	private string ConsoleText = "";
	/// <summary>
	/// Shared by the random track picks, which run in the constructor and on the audio thread.
	/// </summary>
	private Random rand = new Random();
	private object TrackLock = new object();
	
	/// <summary>
	/// Wraps a stream so reads past its end continue from the start. Length and Position pass
	/// straight through to the source.
	/// </summary>
	public class LoopStream : WaveStream
    {
        WaveStream sourceStream;
		
        public LoopStream(WaveStream sourceStream)
        {
            this.sourceStream = sourceStream;
            EnableLooping = true;
        }
		
		public bool EnableLooping { get; set; }
		
        public override WaveFormat WaveFormat
        {
            get
            {
                return sourceStream.WaveFormat;
            }
        }

        public override long Length
        {
            get
            {
                return sourceStream.Length;
            }
        }

        public override long Position
        {
            get
            {
                return sourceStream.Position;
            }
            set
            {
                sourceStream.Position = value;
            }
        }
        /// <summary>
        /// Fills count bytes, rewinding when the source ends. Example: a count of 4000 with 1000
        /// bytes left reads those 1000, gets 0 on the next read, rewinds, and reads the other 3000
        /// from the start. A read of 0 while already at position 0 means the source is empty, so
        /// the loop stops instead of spinning; with looping off it returns a short count.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int totalBytesRead = 0;
            while (totalBytesRead < count)
            {
                int bytesRead = sourceStream.Read(buffer, offset + totalBytesRead, count - totalBytesRead);
                if (bytesRead == 0)
                {
                    if (sourceStream.Position == 0 || !EnableLooping)
                    {
                        break;
                    }
                    sourceStream.Position = 0;
                }
                totalBytesRead += bytesRead;
            }
            return totalBytesRead;
        }

        // The source reader is disposed with the loop, so its file is closed when a track is
        // replaced.
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                sourceStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
	
	/// <summary>
	/// One track entry from the XML: the name shown in the popup, the folder of layer files, the
	/// event and area it plays for, and per-layer volume tables with one value per stage.
	/// </summary>
	public class CTrack
	{
		public string DisplayName;
		public string Folder;
		public PlayType PlayScenario;
		public AreaType PlayArea;
		/// <summary>
		/// Each table has six entries indexed by Stage - 1, and any stage absent from the XML stays
		/// 0.
		/// </summary>
		public float[] Vol1;
		public float[] Vol2;
		public float[] Vol3;
		public float[] Vol4;
		public float[] Vol5;
		public float[] Vol6;
		public float[] Vol7;
		public float[] Vol8;
	}
	
	/// <summary>
	/// Area categories. All matches every area when tracks are filtered, and GetAreaFromCoords
	/// never returns it.
	/// </summary>
	public enum AreaType
	{
		All = 0,
		City = 1,
		Industrial = 2,
		Airport = 3,
		Correctional = 4,
		HappinessIsland = 5,
		Suburbs = 6,
		Roaming = 7,
	};
	
	/// <summary>
	/// Events that choose tracks. The audio thread and the console commands treat a Fight event as
	/// Wanted when they choose and match tracks.
	/// </summary>
	public enum PlayType
	{
		None = 0,
		Wanted = 1,
		Flight = 2,
		Fight = 3,
		Driving = 4,
		Boating = 5,
	};

    /// <summary>
    /// Setup order matters: settings and SoundFolder come before GetTracks, a first track is loaded
    /// before the thread starts, and Abort is called if no track type can load.
    /// </summary>
    public Ambiance()
    {
        // Read once here; GetMusicVolumeSetting adds offsets to it.
        BaseAddress = Process.GetCurrentProcess().MainModule.BaseAddress.ToInt32();

        // Only these two versions get a VolumeOffset. On other versions GetMusicVolumeSetting
        // keeps the MasterVolume taken from the settings.
        if (Game.Version == GameVersion.v1110)
        {
            VolumeOffset = int.Parse("C4DB98", System.Globalization.NumberStyles.HexNumber);
        }
        if (Game.Version == GameVersion.v1070)
        {
            VolumeOffset = int.Parse("CC79E8", System.Globalization.NumberStyles.HexNumber);
        }

        Screen = new Vector2(Game.Resolution.Width, Game.Resolution.Height);

        // Volume fades and track switching run on this thread roughly every 30 ms. It shares
        // fields with the 5 ms game tick without locking, and game calls are left to the tick.
        // Text is passed to the tick through DisplayText and ConsoleText. Each pass holds
        // TrackLock, as amb_next and amb_prev do, so only one of them replaces the channels at a
        // time.
        AmbThread = new Thread(() =>
        {
            while (true)
            {
                lock (TrackLock) { Ambiance_Thread(); }
                Thread.Sleep(30);
            }
        });

        // Toggles the per-pass debug text that the audio thread writes into DisplayText.
        BindConsoleCommand("amb_debug", ParameterCollection =>
        {
            Debug = !Debug;
        });

        // Any occurrence of the token GameInstallFolder is replaced with the install path. The
        // result is joined directly to file and folder names, so it needs a trailing backslash.
        SoundFolder = ParseSoundDirectorySetting(Settings.GetValueString("Ambiance BGM Directory", "General", Game.InstallFolder + "\\scripts\\Ambiance\\"));
        // The Volume setting is a percentage, 30 by default, which gives 0.3.
        MasterVolume = Settings.GetValueInteger("Volume", "General", 30) * 0.01F;
        TrackAttack = Settings.GetValueFloat("Track Attack", "General", 0.0005F);
        TrackDecay = Settings.GetValueFloat("Track Decay", "General", 0.001F);
        MinWantedLevelForBGM = Settings.GetValueInteger("Minimum Wanted Level", "Wanted", 3);
        if (MinWantedLevelForBGM < 1) { MinWantedLevelForBGM = 1; }
        IncludePeds = Settings.GetValueBool("Include Peds", "Wanted", false);
        CarCruisingSpeed = Settings.GetValueInteger("Cruising Speed", "Driving", 24);
        CarSpeedingSpeed = Settings.GetValueInteger("Speeding Speed", "Driving", 36);
        BoatCruisingSpeed = Settings.GetValueInteger("Cruising Speed", "Boating", 12);
        BoatSpeedingSpeed = Settings.GetValueInteger("Speeding Speed", "Boating", 19);

        // On the two recognised versions this replaces the setting with the value read from
        // memory; on other versions MasterVolume stays as it is.
        MasterVolume = GetMusicVolumeSetting();

        // SoundFolder must already be set, because GetTracks builds every track folder from it.
        AllTracks = GetTracks(SoundFolder + "AmbianceTracks.xml");
        // Each of the eight layers needs a file of its own, so a track whose folder holds fewer
        // than eight mp3 files is left out.
        AllTracks.RemoveAll(track => !Directory.Exists(track.Folder) || Directory.GetFiles(track.Folder, "*.mp3", SearchOption.TopDirectoryOnly).Length < 8);

        // Takes the second mp3 in name order from that folder, so the folder needs at least two
        // files.
        VacReader = new Mp3FileReader(Directory.GetFiles(SoundFolder + "vacuum_os_12\\", "*.mp3", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToArray()[1]);
        VacuumCh = new WaveChannel32(VacReader);
        // Half the master volume; the tick applies this again on every tick.
        VacuumCh.Volume = MasterVolume * 0.5F;
        VacuumOut.Init(VacuumCh);

        // Fills Zone and Event once before the first pick. After one call every counter is at most
        // 1, which is not above 2, so Event is None here and the first check looks for Wanted
        // tracks in the current zone.
        SetVars();

        if (DoesTrackOfTypeExist(Event != PlayType.None ? Event : PlayType.Wanted, Zone))
        {
            LoadRandomTrack(Event != PlayType.None ? Event : PlayType.Wanted, Zone);
        }
        else
        {
            // Otherwise falls back through Driving, Boating, Fight and Flight in any area. The
            // first type that has a track loads one, so the channels exist before the thread
            // starts.
            if (DoesTrackOfTypeExist(PlayType.Driving, AreaType.All))
            {
                LoadRandomTrack(PlayType.Driving, AreaType.All);
            }
            else
            {
                if (DoesTrackOfTypeExist(PlayType.Boating, AreaType.All))
                {
                    LoadRandomTrack(PlayType.Boating, AreaType.All);
                }
                else
                {
                    if (DoesTrackOfTypeExist(PlayType.Fight, AreaType.All))
                    {
                        LoadRandomTrack(PlayType.Fight, AreaType.All);
                    }
                    else
                    {
                        if (DoesTrackOfTypeExist(PlayType.Flight, AreaType.All))
                        {
                            LoadRandomTrack(PlayType.Flight, AreaType.All);
                        }
                        else
                        {
                            // With no track the channels are never created, so the script stops
                            // here.
                            Game.Console.Print("[Ambiance V]: No tracks set to play. Script aborted. Please check AmbianceTracks.xml.");
                            Abort();
                        }
                    }
                }
            }
        }

        // Steps to the next matching track while holding the lock. A Fight event uses the Wanted
        // list, as the thread does.
        BindConsoleCommand("amb_next", ParameterCollection =>
        {
            lock (TrackLock) { LoadNextTrack(PlayingEvent == PlayType.Fight ? PlayType.Wanted : PlayingEvent, Zone); }
        });

        BindConsoleCommand("amb_prev", ParameterCollection =>
        {
            lock (TrackLock) { LoadPrevTrack(PlayingEvent == PlayType.Fight ? PlayType.Wanted : PlayingEvent, Zone); }
        });

        // Interval is in milliseconds. Each tick samples game state and passes the thread's text
        // on to the game.
        Tick += new EventHandler(Ambiance_Tick);
        PerFrameDrawing += new GraphicsEventHandler(Ambiance_Gfx);
        Interval = 5;

        // Playback devices and streams are released when the script's AppDomain unloads. The
        // thread is aborted first, before the channels it reads are disposed.
        AppDomain.CurrentDomain.DomainUnload += new EventHandler(Ambiance_Cleanup);

        // Started last, after a track has loaded and created the channels that the thread reads on
        // every pass.
        AmbThread.Start();
    }

    /// <summary>
    /// Runs on the script tick. Game state reads and game output stay here, while the audio work
    /// runs on the thread.
    /// </summary>
    private void Ambiance_Tick(object sender, EventArgs e)
    {
        // SetVars runs first so the checks below see this tick's Event and EventPrevious.
        SetVars();

        VacuumCh.Volume = MasterVolume * 0.5F;

        // Plays the one-shot sound from its start on the tick a Wanted event ends while the player
        // is alive. The last shown track must either be a Wanted track that has been heard or not
        // be a Wanted track at all. Because Event must have just moved off Wanted, this fires once
        // per transition.
        if (Event != PlayType.Wanted && EventPrevious == PlayType.Wanted && (AllTracks[LastDisplayedTrack].PlayScenario == PlayType.Wanted && TrackHasPlayed || AllTracks[LastDisplayedTrack].PlayScenario != PlayType.Wanted) && Game.LocalPlayer.Character.isAlive)
        {
            VacuumCh.Position = 0;
            VacuumOut.Play();
        }

        // Shows and clears text left by the audio thread; clearing it lets the thread set it again
        // on a later pass.
        if (DisplayText != "")
        {
            Game.DisplayText(DisplayText);
            DisplayText = "";
        }

        if (ConsoleText != "")
        {
            Game.Console.Print(ConsoleText);
            ConsoleText = "";
        }
    }

    /// <summary>
    /// One pass of the audio loop: handle mute and pause, then, unless a load is in progress, check
    /// whether the track is heard, swap or rewind a silent track, set the stage targets and step
    /// the volumes.
    /// </summary>
    private void Ambiance_Thread()
    {
        // Uses the Paused value from the previous pass, because Paused is updated further down.
        Mute = ShouldMute();

        // The snapshot is taken before muting, so the saved values are the levels this pass
        // started with.
        if (!Paused)
        {
            Amb1UnpausedVolume = Amb1Ch.Volume;
            Amb2UnpausedVolume = Amb2Ch.Volume;
            Amb3UnpausedVolume = Amb3Ch.Volume;
            Amb4UnpausedVolume = Amb4Ch.Volume;
            Amb5UnpausedVolume = Amb5Ch.Volume;
            Amb6UnpausedVolume = Amb6Ch.Volume;
            Amb7UnpausedVolume = Amb7Ch.Volume;
            Amb8UnpausedVolume = Amb8Ch.Volume;
        }

        // While muted, every layer and the one-shot channel are zeroed on each pass.
        if (Mute)
        {
            Amb1Ch.Volume = 0;
            Amb2Ch.Volume = 0;
            Amb3Ch.Volume = 0;
            Amb4Ch.Volume = 0;
            Amb5Ch.Volume = 0;
            Amb6Ch.Volume = 0;
            Amb7Ch.Volume = 0;
            Amb8Ch.Volume = 0;
            VacuumCh.Volume = 0;
        }

        // Any exception while reading the pause state is swallowed, and Paused keeps its old value
        // for this pass.
        try
        {
            if (Paused != Game.Paused)
            {
                // On leaving a pause, rereads the master volume and restores the levels saved
                // before the pause began.
                if (Paused)
                {
                    MasterVolume = GetMusicVolumeSetting();

                    Amb1Ch.Volume = Amb1UnpausedVolume;
                    Amb2Ch.Volume = Amb2UnpausedVolume;
                    Amb3Ch.Volume = Amb3UnpausedVolume;
                    Amb4Ch.Volume = Amb4UnpausedVolume;
                    Amb5Ch.Volume = Amb5UnpausedVolume;
                    Amb6Ch.Volume = Amb6UnpausedVolume;
                    Amb7Ch.Volume = Amb7UnpausedVolume;
                    Amb8Ch.Volume = Amb8UnpausedVolume;
                }
                Paused = Game.Paused;
            }
        }
        catch { }

        // Track logic runs only after LoadSpecificTrack has finished replacing the channels.
        if (!Loading)
        {
            // Any channel above zero means the track is at least partly audible.
            if (Amb1Ch.Volume > 0 || Amb2Ch.Volume > 0 || Amb3Ch.Volume > 0 || Amb4Ch.Volume > 0 || Amb5Ch.Volume > 0 || Amb6Ch.Volume > 0 || Amb7Ch.Volume > 0 || Amb8Ch.Volume > 0)
            {
                // A layer counts as heard when its target is above 0.25 and its channel has passed
                // 30% of target times master. Example: a target of 0.8 and a master of 0.3 give a
                // threshold of 0.072.
                if ((Amb1TargetVolume > 0.25F && Amb1Ch.Volume > Amb1TargetVolume * MasterVolume * 0.3F) || (Amb2TargetVolume > 0.25F && Amb2Ch.Volume > Amb2TargetVolume * MasterVolume * 0.3F) || (Amb3TargetVolume > 0.25F && Amb3Ch.Volume > Amb3TargetVolume * MasterVolume * 0.3F) || (Amb4TargetVolume > 0.25F && Amb4Ch.Volume > Amb4TargetVolume * MasterVolume * 0.3F) || (Amb5TargetVolume > 0.25F && Amb5Ch.Volume > Amb5TargetVolume * MasterVolume * 0.3F) || (Amb6TargetVolume > 0.25F && Amb6Ch.Volume > Amb6TargetVolume * MasterVolume * 0.3F) || (Amb7TargetVolume > 0.25F && Amb7Ch.Volume > Amb7TargetVolume * MasterVolume * 0.3F) || (Amb8TargetVolume > 0.25F && Amb8Ch.Volume > Amb8TargetVolume * MasterVolume * 0.3F))
                {
                    // Shows the track name once per new track, the first time it becomes heard.
                    if (CurrentTrack != LastDisplayedTrack)
                    {
                        PopupText = AllTracks.ElementAt(CurrentTrack).DisplayName;
                        PopupCreationTime = DateTime.Now.Ticks;

                        LastDisplayedTrack = CurrentTrack;
                    }
                    TrackHasPlayed = true;
                }
            }
            else
            {
                // Every layer is silent. While paused nothing changes, so the silence of a pause
                // never swaps the track.
                if (!Paused)
                {
                    // Keeps the current track only if it has not played yet and still fits: the
                    // event, with Fight read as Wanted, is None or equals the track's scenario,
                    // and the zone is All, equals the track's area, or the track's area is All.
                    // Otherwise a random track for the event and zone is picked, which may load a
                    // new one, renew the same one, or change nothing if none matches.
                    if (!(!TrackHasPlayed && ((PlayingEvent == PlayType.Fight ? PlayType.Wanted : PlayingEvent) == PlayType.None || (PlayingEvent == PlayType.Fight ? PlayType.Wanted : PlayingEvent) == AllTracks[CurrentTrack].PlayScenario) && (Zone == AreaType.All || Zone == AllTracks[CurrentTrack].PlayArea || AllTracks[CurrentTrack].PlayArea == AreaType.All)))
                    {
                        LoadRandomTrack(PlayingEvent == PlayType.Fight ? PlayType.Wanted : PlayingEvent, Zone);
                    }
                    // Every silent pass restarts all layers, so a track begins from its start when
                    // it fades up and its layers stay in step.
                    RewindTracks();
                }
            }

            // The targets are reset on this thread, so the heard check above reads the last pass's.
            Amb1TargetVolume = 0.0F;
            Amb2TargetVolume = 0.0F;
            Amb3TargetVolume = 0.0F;
            Amb4TargetVolume = 0.0F;
            Amb5TargetVolume = 0.0F;
            Amb6TargetVolume = 0.0F;
            Amb7TargetVolume = 0.0F;
            Amb8TargetVolume = 0.0F;

            // Targets stay zero unless a stage applies and the current track belongs to the
            // playing event. A track that no longer fits therefore fades out, and once it is
            // silent the branch above replaces it.
            if (Stage > 0 && (PlayingEvent == PlayType.Fight ? PlayType.Wanted : PlayingEvent) == AllTracks[CurrentTrack].PlayScenario)
            {
                Amb1TargetVolume = AllTracks[CurrentTrack].Vol1[Stage - 1];
                Amb2TargetVolume = AllTracks[CurrentTrack].Vol2[Stage - 1];
                Amb3TargetVolume = AllTracks[CurrentTrack].Vol3[Stage - 1];
                Amb4TargetVolume = AllTracks[CurrentTrack].Vol4[Stage - 1];
                Amb5TargetVolume = AllTracks[CurrentTrack].Vol5[Stage - 1];
                Amb6TargetVolume = AllTracks[CurrentTrack].Vol6[Stage - 1];
                Amb7TargetVolume = AllTracks[CurrentTrack].Vol7[Stage - 1];
                Amb8TargetVolume = AllTracks[CurrentTrack].Vol8[Stage - 1];
            }

            Amb1TargetReal = Amb1TargetVolume * MasterVolume;
            Amb2TargetReal = Amb2TargetVolume * MasterVolume;
            Amb3TargetReal = Amb3TargetVolume * MasterVolume;
            Amb4TargetReal = Amb4TargetVolume * MasterVolume;
            Amb5TargetReal = Amb5TargetVolume * MasterVolume;
            Amb6TargetReal = Amb6TargetVolume * MasterVolume;
            Amb7TargetReal = Amb7TargetVolume * MasterVolume;
            Amb8TargetReal = Amb8TargetVolume * MasterVolume;

            // Moves each channel one step toward its real target.
            UpdateVolume();
		
		    // The debug text is built here but shown by the tick, since game calls stay there. The
		    // potentials are printed in a different order from their array indexes.
		    if (Debug)
            {
				DisplayText = "Track: " + CurrentTrack + ": " + AllTracks[CurrentTrack].DisplayName + Environment.NewLine +
                                "Track Has Played: " + TrackHasPlayed.ToString() + Environment.NewLine +
								"Muted: " + Mute.ToString() + Environment.NewLine +
								Environment.NewLine +
								"Wanted Potential: " + PotentialEvents[0].ToString() + Environment.NewLine +
								"Driving Potential: " + PotentialEvents[1].ToString() + Environment.NewLine +
								"Boating Potential: " + PotentialEvents[4].ToString() + Environment.NewLine +
								"Flight Potential: " + PotentialEvents[2].ToString() + Environment.NewLine +
								"Combat Potential: " + PotentialEvents[3].ToString() + Environment.NewLine +
								Environment.NewLine +
								"Previous Event: " + EventPrevious.ToString() + Environment.NewLine +
								"Event: " + Event.ToString() + Environment.NewLine +
								"Playing Event: " + PlayingEvent.ToString() + Environment.NewLine +
								"Stage: " + Stage.ToString() + Environment.NewLine +
								Environment.NewLine +
								"Zone: " + GetNameFromArea(Zone) + Environment.NewLine +
								Environment.NewLine +
								"Wanted Level: " + WantedLevel.ToString() + Environment.NewLine +
								"Spotted by Police: " + (!HiddenFromCops).ToString() + Environment.NewLine +
								Environment.NewLine +
								"In Flight: " + InFlight.ToString() + Environment.NewLine +
								Environment.NewLine +
								"In Combat: " + InPedFight.ToString() + Environment.NewLine +
								"Spotted by Enemy: " + SpottedByEnemy.ToString() + Environment.NewLine +
								"Enemy is Armed: " + EnemyIsArmed.ToString() + Environment.NewLine +
								Environment.NewLine +
								"Road Cruising: " + Driving.ToString() + Environment.NewLine +
								"Road Speeding: " + DrivingFast.ToString() + Environment.NewLine +
								"Vehicle is in Air: " + CarInAir.ToString() + Environment.NewLine +
								Environment.NewLine +
								"Water Cruising: " + Boating.ToString() + Environment.NewLine +
								"Water Speeding: " + BoatingFast.ToString() + Environment.NewLine +
								Environment.NewLine +
								"====================Target Volumes====================" + Environment.NewLine +
								(Stage <= 0 ? "Vol1: " + 0.ToString() + ", Vol2: " + 0.ToString() + ", Vol3: " + 0.ToString() + ", Vol4: " + 0.ToString() + ", Vol5: " + 0.ToString() + ", Vol6: " + 0.ToString() + ", Vol7: " + 0.ToString() + ", Vol8: " + 0.ToString() : "Vol1: " + AllTracks[CurrentTrack].Vol1[Stage - 1].ToString() + ", Vol2: " + AllTracks[CurrentTrack].Vol2[Stage - 1].ToString() + ", Vol3: " + AllTracks[CurrentTrack].Vol3[Stage - 1].ToString() + ", Vol4: " + AllTracks[CurrentTrack].Vol4[Stage - 1].ToString() + ", Vol5: " + AllTracks[CurrentTrack].Vol5[Stage - 1].ToString() + ", Vol6: " + AllTracks[CurrentTrack].Vol6[Stage - 1].ToString() + ", Vol7: " + AllTracks[CurrentTrack].Vol7[Stage - 1].ToString() + ", Vol8: " + AllTracks[CurrentTrack].Vol8[Stage - 1].ToString()) + Environment.NewLine;
			}
        }
    }

    /// <summary>
    /// Runs every frame and draws the popup while it is younger than 50,000,000 ticks, at 5% across
    /// and 85% down the screen size captured at startup.
    /// </summary>
    public void Ambiance_Gfx(object sender, GraphicsEventArgs e)
    {
        if (PopupCreationTime > DateTime.Now.Ticks - 50000000)
        {
            e.Graphics.DrawText(PopupText, Screen.X * 0.05F, Screen.Y * 0.85F);
        }
    }

    /// <summary>
    /// Runs on AppDomain unload. Abort raises an exception inside the thread and Join waits for it
    /// to end, so no pass is running while the channels are disposed; any exception from either
    /// call is ignored.
    /// </summary>
    private void Ambiance_Cleanup(object sender, EventArgs e)
    {
        try
        {
            AmbThread.Abort();
            AmbThread.Join();
        }
        catch { }

        // Both outputs are stopped before the streams they read from are disposed.
        AmbOut.Stop();
        VacuumOut.Stop();

        Amb1.Dispose();
        Amb2.Dispose();
        Amb3.Dispose();
        Amb4.Dispose();
        Amb5.Dispose();
        Amb6.Dispose();
        Amb7.Dispose();
        Amb8.Dispose();
        VacReader.Dispose();
        AmbOut.Dispose();
        VacuumOut.Dispose();
        Amb1Ch.Dispose();
        Amb2Ch.Dispose();
        Amb3Ch.Dispose();
        Amb4Ch.Dispose();
        Amb5Ch.Dispose();
        Amb6Ch.Dispose();
        Amb7Ch.Dispose();
        Amb8Ch.Dispose();
        VacuumCh.Dispose();
    }

    /// <summary>
    /// Samples game state once per tick. The order matters: Driving before DrivingFast and
    /// CarInAir, all flags before GetEventPotential, the counters before the events, and
    /// PlayingEvent before GetCurrentStage, which also reads the previous Stage.
    /// </summary>
    private void SetVars()
    {
        ZonePrevious = Zone;
        Zone = GetAreaFromCoords(Game.LocalPlayer.Character.Position);

        WantedLevel = Game.LocalPlayer.WantedLevel;
        // The stars query feeds HiddenFromCops, which selects the lower Wanted stages.
        HiddenFromCops = Function.Call<bool>("PLAYER_HAS_GREYED_OUT_STARS", Player.Index);

        InFlight = IsPlayerInFlight();
        GetPlayerCombatStatus(ref InPedFight, ref SpottedByEnemy, ref EnemyIsArmed);
        RadioOn = IsRadioOn();

        Driving = IsPlayerCarCruising();
        // Speeding and airborne count only while the player is cruising as the driver.
        DrivingFast = IsPlayerCarSpeeding() && Driving;
        CarInAir = IsPlayerInAirInCar() && Driving;

        Boating = IsPlayerBoatCruising();
        BoatingFast = IsPlayerBoatSpeeding() && Boating;

        GetEventPotential(ref PotentialEvents);

        // EventPrevious keeps the value from the previous call so the tick can detect the end of a
        // Wanted event.
        EventPrevious = Event;
        Event = GetCurrentEvent();
        PlayingEvent = GetPlayingEvent();
        Stage = GetCurrentStage();
    }

    /// <summary>
    /// Replaces every occurrence of the token GameInstallFolder with the install path; a string
    /// without the token is returned unchanged.
    /// </summary>
    private string ParseSoundDirectorySetting(string str)
    {
        return str.Replace("GameInstallFolder", Game.InstallFolder);
    }

    /// <summary>
    /// On the two recognised versions, reads a 32-bit int at BaseAddress + VolumeOffset + 92 and
    /// scales it by 0.03, so 10 becomes 0.3. On other versions it returns the current MasterVolume.
    /// It is called at startup and whenever a pause ends.
    /// </summary>
    private unsafe float GetMusicVolumeSetting()
    {
        if (Game.Version == GameVersion.v1070 || Game.Version == GameVersion.v1110)
        {
            IntPtr settings = new IntPtr(BaseAddress) + VolumeOffset;
            return *(int*)(settings + 92) * 0.03F;
        }
        else
            return MasterVolume;
    }

    /// <summary>
    /// Maps the zone code at the position to an area category; any code not listed falls to
    /// Suburbs.
    /// </summary>
    public AreaType GetAreaFromCoords(Vector3 coords)
    {
        string Area = Function.Call<string>("GET_NAME_OF_ZONE", coords.X, coords.Y, coords.Z);

        AreaType Type = AreaType.Suburbs;

        switch (Area)
        {
            case "ALDCI":
            case "NOHOL":
            case "EAHOL":
            case "LANCA":
            case "MIDPA":
            case "VASIH":
            case "MIDPW":
            case "MIDPE":
            case "HATGA":
            case "STARJ":
            case "PUGAT":
            case "WESMI":
            case "TMEQU":
            case "THTRI":
            case "EASON":
            case "THPRES":
            case "LANCE":
            case "LOWEA":
            case "FISSN":
            case "SUFFO":
            case "LITAL":
            case "CITH":
            case "CHITO":
            case "FISSO":
            case "THXCH":
            case "SCHOL":
            case "DOWTW":
            case "EISLC":
                Type = AreaType.City;
                break;
            case "CHISL":
            case "ACTIP":
                Type = AreaType.Industrial;
                break;
            case "FRANI":
                Type = AreaType.Airport;
                break;
            case "HAPIN":
                Type = AreaType.HappinessIsland;
                break;
            case "ALSCF":
                Type = AreaType.Correctional;
                break;
            case "LIBERTY":
                Type = AreaType.Roaming;
                break;
        }
        return Type;
    }

    /// <summary>
    /// Area from a play type string. Strings that are not area names, such as Driving, return All,
    /// so those tracks play in every zone. Example: City gives City, and Driving gives All.
    /// </summary>
    public static AreaType GetAreaTypeFromString(string str)
    {
        AreaType Type = AreaType.All;

        switch (str)
        {
            case "City":
                Type = AreaType.City;
                break;
            case "Suburbs":
                Type = AreaType.Suburbs;
                break;
            case "Industrial":
                Type = AreaType.Industrial;
                break;
            case "Airport":
                Type = AreaType.Airport;
                break;
            case "Happiness":
                Type = AreaType.HappinessIsland;
                break;
            case "Correctional":
                Type = AreaType.Correctional;
                break;
            case "Roaming":
                Type = AreaType.Roaming;
                break;
        }
        return Type;
    }

    /// <summary>
    /// Scenario from the same string: every area name makes a Wanted track, Combat makes Fight, and
    /// unknown strings give None. So the type City makes a Wanted track for the City area.
    /// </summary>
    public static PlayType GetPlayTypeFromString(string str)
    {
        PlayType Type = PlayType.None;

        switch (str)
        {
            case "City":
            case "Industrial":
            case "Airport":
            case "Correctional":
            case "Happiness":
            case "Suburbs":
            case "Roaming":
                Type = PlayType.Wanted;
                break;
            case "Driving":
                Type = PlayType.Driving;
                break;
            case "Boating":
                Type = PlayType.Boating;
                break;
            case "Flight":
                Type = PlayType.Flight;
                break;
            case "Combat":
                Type = PlayType.Fight;
                break;
        }
        return Type;
    }

    /// <summary>
    /// Readable area name for the debug text; Suburbs and All both give the default.
    /// </summary>
    public string GetNameFromArea(AreaType type)
    {
        string areaname = "the suburbs";

        switch (type)
        {
            case AreaType.City:
                areaname = "the city";
                break;
            case AreaType.Industrial:
                areaname = "an industrial park";
                break;
            case AreaType.Airport:
                areaname = "the airport";
                break;
            case AreaType.HappinessIsland:
                areaname = "Happiness Island";
                break;
            case AreaType.Correctional:
                areaname = "a correctial facility";
                break;
            case AreaType.Roaming:
                areaname = "Liberty City";
                break;
        }

        return areaname;
    }

    /// <summary>
    /// Updates the counters for this sample: each grows by one while its condition holds and resets
    /// to 0 when it fails, so an event needs three samples in a row. Each also needs the player
    /// alive and a track of that type in any area. Combat also needs IncludePeds and checks for
    /// Wanted tracks, since it plays them.
    /// </summary>
    public void GetEventPotential(ref int[] potEv)
    {
        if (WantedLevel >= MinWantedLevelForBGM && Game.LocalPlayer.Character.isAlive && DoesTrackOfTypeExist(PlayType.Wanted, AreaType.All))
        {
            potEv[0]++;
        }
        else
        {
            potEv[0] = 0;
        }

        if (Driving && Game.LocalPlayer.Character.isAlive && DoesTrackOfTypeExist(PlayType.Driving, AreaType.All))
        {
            potEv[1]++;
        }
        else
        {
            potEv[1] = 0;
        }

        if (Boating && Game.LocalPlayer.Character.isAlive && DoesTrackOfTypeExist(PlayType.Boating, AreaType.All))
        {
            potEv[4]++;
        }
        else
        {
            potEv[4] = 0;
        }

        if (InFlight && Game.LocalPlayer.Character.isAlive && DoesTrackOfTypeExist(PlayType.Flight, AreaType.All))
        {
            potEv[2]++;
        }
        else
        {
            potEv[2] = 0;
        }

        if (IncludePeds && InPedFight && Game.LocalPlayer.Character.isAlive && DoesTrackOfTypeExist(PlayType.Wanted, AreaType.All))
        {
            potEv[3]++;
        }
        else
        {
            potEv[3] = 0;
        }
    }

    /// <summary>
    /// Returns the first event, in the order Wanted, Driving, Boating, Flight, Fight, whose counter
    /// is above 2, or None if there is none. Example: a wanted counter of 5 and a driving counter
    /// of 4 give Wanted.
    /// </summary>
    public PlayType GetCurrentEvent()
    {
        PlayType Scenario = PlayType.None;

        if (PotentialEvents[0] > 2)
        {
            Scenario = PlayType.Wanted;
        }
        else
        {
            if (PotentialEvents[1] > 2)
            {
                Scenario = PlayType.Driving;
            }
            else
            {
                if (PotentialEvents[4] > 2)
                {
                    Scenario = PlayType.Boating;
                }
                else
                {
                    if (PotentialEvents[2] > 2)
                    {
                        Scenario = PlayType.Flight;
                    }
                    else
                    {
                        if (PotentialEvents[3] > 2)
                        {
                            Scenario = PlayType.Fight;
                        }
                    }
                }
            }
        }

        return Scenario;
    }

    /// <summary>
    /// Uses the same order as GetCurrentEvent, but an event counts only if a track of it exists for
    /// the current zone, with Fight checking Wanted tracks. A lower event can therefore play when a
    /// higher one has no track here.
    /// </summary>
    public PlayType GetPlayingEvent()
    {
        PlayType Scenario = PlayType.None;

        if (PotentialEvents[0] > 2 && DoesTrackOfTypeExist(PlayType.Wanted, Zone))
        {
            Scenario = PlayType.Wanted;
        }
        else
        {
            if (PotentialEvents[1] > 2 && DoesTrackOfTypeExist(PlayType.Driving, Zone))
            {
                Scenario = PlayType.Driving;
            }
            else
            {
                if (PotentialEvents[4] > 2 && DoesTrackOfTypeExist(PlayType.Boating, Zone))
                {
                    Scenario = PlayType.Boating;
                }
                else
                {
                    if (PotentialEvents[2] > 2 && DoesTrackOfTypeExist(PlayType.Flight, Zone))
                    {
                        Scenario = PlayType.Flight;
                    }
                    else
                    {
                        if (PotentialEvents[3] > 2 && DoesTrackOfTypeExist(PlayType.Wanted, Zone))
                        {
                            Scenario = PlayType.Fight;
                        }
                    }
                }
            }
        }

        return Scenario;
    }

    /// <summary>
    /// Stage for the playing event, or 0 for None. Wanted: hidden below 3 stars gives 1 and hidden
    /// at 3 or more gives 3; seen below 3 gives 2, at 3 gives 4, at 4 gives 5, and at 5 or more
    /// gives 6. Driving: airborne 3, fast 2, otherwise 1. Boating: fast 2, otherwise 1. Fight:
    /// unseen 1, seen by an unarmed enemy 2, armed 3.
    /// </summary>
    public int GetCurrentStage()
    {
        int NewStage = 0;

        if (PlayingEvent == PlayType.Wanted)
        {
            if (HiddenFromCops)
            {
                if (WantedLevel < 3)
                {
                    NewStage = 1;
                }
                else
                {
                    NewStage = 3;
                }
            }
            else
            {
                if (WantedLevel < 3)
                {
                    NewStage = 2;
                }
                else
                {
                    if (WantedLevel < 4)
                    {
                        NewStage = 4;
                    }
                    else
                    {
                        if (WantedLevel < 5)
                        {
                            NewStage = 5;
                        }
                        else
                        {
                            NewStage = 6;
                        }
                    }
                }
            }
        }

        if (PlayingEvent == PlayType.Driving)
        {
            if (CarInAir)
            {
                NewStage = 3;
            }
            else
            {
                if (DrivingFast)
                {
                    NewStage = 2;
                }
                else
                {
                    NewStage = 1;
                }
            }
        }

        if (PlayingEvent == PlayType.Boating)
        {
            if (BoatingFast)
            {
                NewStage = 2;
            }
            else
            {
                NewStage = 1;
            }
        }

        // Flight alternates by time: stage 1 for 600,000,000 ticks (60 s), then stage 2 for
        // 1,200,000,000 ticks (120 s), then back. Entering from any other stage starts at 1 and
        // stamps the time.
        if (PlayingEvent == PlayType.Flight)
        {
            if (Stage != 1 && Stage != 2)
            {
                NewStage = 1;
                TimeFlightStageChanged = DateTime.Now.Ticks;
            }
            else
            {
                if (Stage == 1)
                {
                    if (TimeFlightStageChanged + 600000000L < DateTime.Now.Ticks)
                    {
                        NewStage = 2;
                        TimeFlightStageChanged = DateTime.Now.Ticks;
                    }
                    else
                    {
                        NewStage = 1;
                    }
                }

                if (Stage == 2)
                {
                    if (TimeFlightStageChanged + 1200000000L < DateTime.Now.Ticks)
                    {
                        NewStage = 1;
                        TimeFlightStageChanged = DateTime.Now.Ticks;
                    }
                    else
                    {
                        NewStage = 2;
                    }
                }
            }
        }

        if (PlayingEvent == PlayType.Fight)
        {
            if (!SpottedByEnemy)
            {
                NewStage = 1;
            }
            else
            {
                if (!EnemyIsArmed)
                {
                    NewStage = 2;
                }
                else
                {
                    NewStage = 3;
                }
            }
        }

        return NewStage;
    }

    /// <summary>
    /// Asks the engine whether ped1 has spotted ped2 in front of it.
    /// </summary>
    public bool HasCharSpottedChar(Ped ped1, Ped ped2)
    {
        return Function.Call<bool>("HAS_CHAR_SPOTTED_CHAR_IN_FRONT", ped1, ped2);
    }

    /// <summary>
    /// Armed means the current weapon is in one of the listed firearm categories; any other weapon
    /// returns false.
    /// </summary>
    public bool IsCharArmed(Ped ped)
    {
        return ped.Weapons.Current == ped.Weapons.AnyHandgun || ped.Weapons.Current == ped.Weapons.AnySMG || ped.Weapons.Current == ped.Weapons.AnyShotgun || ped.Weapons.Current == ped.Weapons.AnyAssaultRifle || ped.Weapons.Current == ped.Weapons.AnyHeavyWeapon || ped.Weapons.Current == ped.Weapons.AnySniperRifle;
    }

    /// <summary>
    /// In a flying vehicle and more than 3 units from the highest ground below, so an aircraft
    /// sitting on the ground does not count.
    /// </summary>
    public bool IsPlayerInFlight()
    {
        return Function.Call<bool>("IS_CHAR_IN_FLYING_VEHICLE", Game.LocalPlayer.Character) && Game.LocalPlayer.Character.Position.DistanceTo(World.GetGroundPosition(Game.LocalPlayer.Character.Position, GroundType.Highest)) > 3.0;
    }

    /// <summary>
    /// Needs a vehicle, the player in the driver seat, a vehicle that is neither an aircraft nor a
    /// boat, and a speed of at least CarCruisingSpeed.
    /// </summary>
    public bool IsPlayerCarCruising()
    {
        if (!Exists(Game.LocalPlayer.Character.CurrentVehicle)) { return false; }
        return Exists(Game.LocalPlayer.Character.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver)) && Game.LocalPlayer.Character.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver) == Game.LocalPlayer.Character && !Function.Call<bool>("IS_CHAR_IN_FLYING_VEHICLE", Game.LocalPlayer.Character) && !Function.Call<bool>("IS_CHAR_IN_ANY_BOAT", Game.LocalPlayer.Character) && Game.LocalPlayer.Character.CurrentVehicle.Speed >= CarCruisingSpeed;
    }

    /// <summary>
    /// Checks speed only; SetVars combines the result with Driving.
    /// </summary>
    public bool IsPlayerCarSpeeding()
    {
        if (!Exists(Game.LocalPlayer.Character.CurrentVehicle)) { return false; }
        return Game.LocalPlayer.Character.CurrentVehicle.Speed >= CarSpeedingSpeed;
    }

    /// <summary>
    /// Not all wheels on the ground and more than 3 units above the highest ground; SetVars
    /// combines the result with Driving.
    /// </summary>
    public bool IsPlayerInAirInCar()
    {
        if (!Exists(Game.LocalPlayer.Character.CurrentVehicle)) { return false; }
        return !Game.LocalPlayer.Character.CurrentVehicle.isOnAllWheels && Game.LocalPlayer.Character.Position.DistanceTo(World.GetGroundPosition(Game.LocalPlayer.Character.Position, GroundType.Highest)) > 3.0;
    }

    /// <summary>
    /// Same checks as car cruising, but it requires a boat and uses BoatCruisingSpeed.
    /// </summary>
    public bool IsPlayerBoatCruising()
    {
        if (!Exists(Game.LocalPlayer.Character.CurrentVehicle)) { return false; }
        return Exists(Game.LocalPlayer.Character.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver)) && Game.LocalPlayer.Character.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver) == Game.LocalPlayer.Character && Function.Call<bool>("IS_CHAR_IN_ANY_BOAT", Game.LocalPlayer.Character) && Game.LocalPlayer.Character.CurrentVehicle.Speed >= BoatCruisingSpeed;
    }

    public bool IsPlayerBoatSpeeding()
    {
        if (!Exists(Game.LocalPlayer.Character.CurrentVehicle)) { return false; }
        return Game.LocalPlayer.Character.CurrentVehicle.Speed >= BoatSpeedingSpeed;
    }

    /// <summary>
    /// Reads the Paused field from the last pass, not the game's current state, and RadioOn from
    /// the last SetVars call.
    /// </summary>
    public bool ShouldMute()
    {
        return Paused || RadioOn;
    }

    /// <summary>
    /// Counts as on only inside a vehicle whose station value from MemoryReflection is neither 255
    /// nor 254; on foot the radio counts as off.
    /// </summary>
    public bool IsRadioOn()
    {
        return Exists(Game.LocalPlayer.Character.CurrentVehicle) && MemoryReflection.RadioStation(Game.LocalPlayer.Character.CurrentVehicle) != 255 && MemoryReflection.RadioStation(Game.LocalPlayer.Character.CurrentVehicle) != 254;
    }

    /// <summary>
    /// Scans all peds and stops at the first enemy that is not police, so spotted and armed
    /// describe that one ped only. All three flags are false when no such ped is found.
    /// </summary>
    public void GetPlayerCombatStatus(ref bool inFight, ref bool spotted, ref bool enemyArmed)
    {
        inFight = false;
        spotted = false;
        enemyArmed = false;

        foreach (Ped ped in World.GetAllPeds())
        {
			if (!Exists(ped)) { continue; }
            if (ped.PedType == PedType.Cop || !isPedEnemy(ped))
                continue;
            inFight = true;
            if (HasCharSpottedChar(ped, Game.LocalPlayer.Character))
                spotted = true;
            if (IsCharArmed(ped))
                enemyArmed = true;
            break;
        }
    }

    /// <summary>
    /// Enemy means in combat, not fleeing, not responding to event codes 25 and 26, and not a
    /// member of the player's group.
    /// </summary>
    public bool isPedEnemy(Ped ped)
    {
        return Function.Call<bool>("IS_PED_IN_COMBAT", ped) && !Function.Call<bool>("IS_PED_FLEEING", ped) && !Function.Call<bool>("IS_CHAR_RESPONDING_TO_EVENT", ped, 25) && !Function.Call<bool>("IS_CHAR_RESPONDING_TO_EVENT", ped, 26) && !Game.LocalPlayer.Group.isMember(ped);
    }

    /// <summary>
    /// Moves each channel by one fixed step per call: up by TrackAttack, capped at 1.0, or down by
    /// TrackDecay, floored at 0. Example: going from 0 to a real target of 0.24 with an attack of
    /// 0.0005 takes 480 calls, about 14 s at one call per 30 ms.
    /// </summary>
    public void UpdateVolume()
    {
        //Track 1
        if (Amb1Ch.Volume != Amb1TargetReal)
        {
            if (Amb1Ch.Volume < Amb1TargetReal)
            {
                if (Amb1Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb1Ch.Volume = 1.0F;
                }
                else
                {
                    Amb1Ch.Volume += TrackAttack;
                }
            }
            if (Amb1Ch.Volume > Amb1TargetReal)
            {
                // The floor check tests the decay step that is subtracted, so any result below zero
                // is clamped to 0.
                if (Amb1Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb1Ch.Volume = 0.0F;
                }
                else
                {
                    Amb1Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 2
        if (Amb2Ch.Volume != Amb2TargetReal)
        {
            if (Amb2Ch.Volume < Amb2TargetReal)
            {
                if (Amb2Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb2Ch.Volume = 1.0F;
                }
                else
                {
                    Amb2Ch.Volume += TrackAttack;
                }
            }
            if (Amb2Ch.Volume > Amb2TargetReal)
            {
                if (Amb2Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb2Ch.Volume = 0.0F;
                }
                else
                {
                    Amb2Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 3
        if (Amb3Ch.Volume != Amb3TargetReal)
        {
            if (Amb3Ch.Volume < Amb3TargetReal)
            {
                if (Amb3Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb3Ch.Volume = 1.0F;
                }
                else
                {
                    Amb3Ch.Volume += TrackAttack;
                }
            }
            if (Amb3Ch.Volume > Amb3TargetReal)
            {
                if (Amb3Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb3Ch.Volume = 0.0F;
                }
                else
                {
                    Amb3Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 4
        if (Amb4Ch.Volume != Amb4TargetReal)
        {
            if (Amb4Ch.Volume < Amb4TargetReal)
            {
                if (Amb4Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb4Ch.Volume = 1.0F;
                }
                else
                {
                    Amb4Ch.Volume += TrackAttack;
                }
            }
            if (Amb4Ch.Volume > Amb4TargetReal)
            {
                if (Amb4Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb4Ch.Volume = 0.0F;
                }
                else
                {
                    Amb4Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 5
        if (Amb5Ch.Volume != Amb5TargetReal)
        {
            if (Amb5Ch.Volume < Amb5TargetReal)
            {
                if (Amb5Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb5Ch.Volume = 1.0F;
                }
                else
                {
                    Amb5Ch.Volume += TrackAttack;
                }
            }
            if (Amb5Ch.Volume > Amb5TargetReal)
            {
                if (Amb5Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb5Ch.Volume = 0.0F;
                }
                else
                {
                    Amb5Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 6
        if (Amb6Ch.Volume != Amb6TargetReal)
        {
            if (Amb6Ch.Volume < Amb6TargetReal)
            {
                if (Amb6Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb6Ch.Volume = 1.0F;
                }
                else
                {
                    Amb6Ch.Volume += TrackAttack;
                }
            }
            if (Amb6Ch.Volume > Amb6TargetReal)
            {
                if (Amb6Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb6Ch.Volume = 0.0F;
                }
                else
                {
                    Amb6Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 7
        if (Amb7Ch.Volume != Amb7TargetReal)
        {
            if (Amb7Ch.Volume < Amb7TargetReal)
            {
                if (Amb7Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb7Ch.Volume = 1.0F;
                }
                else
                {
                    Amb7Ch.Volume += TrackAttack;
                }
            }
            if (Amb7Ch.Volume > Amb7TargetReal)
            {
                if (Amb7Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb7Ch.Volume = 0.0F;
                }
                else
                {
                    Amb7Ch.Volume -= TrackDecay;
                }
            }
        }

        //Track 8
        if (Amb8Ch.Volume != Amb8TargetReal)
        {
            if (Amb8Ch.Volume < Amb8TargetReal)
            {
                if (Amb8Ch.Volume + TrackAttack > 1.0F)
                {
                    Amb8Ch.Volume = 1.0F;
                }
                else
                {
                    Amb8Ch.Volume += TrackAttack;
                }
            }
            if (Amb8Ch.Volume > Amb8TargetReal)
            {
                if (Amb8Ch.Volume - TrackDecay < 0.0F)
                {
                    Amb8Ch.Volume = 0.0F;
                }
                else
                {
                    Amb8Ch.Volume -= TrackDecay;
                }
            }
        }
    }

    /// <summary>
    /// Initialises the output with the new mixer and starts it with every layer at zero, so the
    /// fades bring the track in.
    /// </summary>
    public void StartTracks()
    {
        //Initialize tracks
        AmbOut.Init(muxer);
		
        //Arm track playback
        Amb1Ch.Volume = 0.0F;
        Amb2Ch.Volume = 0.0F;
        Amb3Ch.Volume = 0.0F;
        Amb4Ch.Volume = 0.0F;
        Amb5Ch.Volume = 0.0F;
        Amb6Ch.Volume = 0.0F;
        Amb7Ch.Volume = 0.0F;
        Amb8Ch.Volume = 0.0F;
        //Start track playback
        AmbOut.Play();
    }

    /// <summary>
    /// Stops the output; the next StartTracks initialises it again.
    /// </summary>
    public void StopTracks()
    {
        if (AmbOut != null)
        {
            AmbOut.Stop();
        }
    }
	
	/// <summary>
	/// Disposes each existing layer stream and its channel so their files close before new ones
	/// open. The fields still hold the disposed objects until LoadSpecificTrack assigns new ones.
	/// </summary>
	public void DisposeTracks()
    {
        if (Amb1 != null)
        {
            Amb1.Dispose();
        }
        if (Amb1Ch != null)
        {
            Amb1Ch.Dispose();
        }
        if (Amb2 != null)
        {
            Amb2.Dispose();
        }
        if (Amb2Ch != null)
        {
            Amb2Ch.Dispose();
        }
        if (Amb3 != null)
        {
            Amb3.Dispose();
        }
        if (Amb3Ch != null)
        {
            Amb3Ch.Dispose();
        }
        if (Amb4 != null)
        {
            Amb4.Dispose();
        }
        if (Amb4Ch != null)
        {
            Amb4Ch.Dispose();
        }
        if (Amb5 != null)
        {
            Amb5.Dispose();
        }
        if (Amb5Ch != null)
        {
            Amb5Ch.Dispose();
        }
        if (Amb6 != null)
        {
            Amb6.Dispose();
        }
        if (Amb6Ch != null)
        {
            Amb6Ch.Dispose();
        }
        if (Amb7 != null)
        {
            Amb7.Dispose();
        }
        if (Amb7Ch != null)
        {
            Amb7Ch.Dispose();
        }
        if (Amb8 != null)
        {
            Amb8.Dispose();
        }
        if (Amb8Ch != null)
        {
            Amb8Ch.Dispose();
        }
    }

    /// <summary>
    /// Sets both the loop stream and its channel back to 0 for all eight layers so they restart
    /// together.
    /// </summary>
    public void RewindTracks()
    {
        Amb1.Position = 0;
        Amb1Ch.Position = 0;
        Amb2.Position = 0;
        Amb2Ch.Position = 0;
        Amb3.Position = 0;
        Amb3Ch.Position = 0;
        Amb4.Position = 0;
        Amb4Ch.Position = 0;
        Amb5.Position = 0;
        Amb5Ch.Position = 0;
        Amb6.Position = 0;
        Amb6Ch.Position = 0;
        Amb7.Position = 0;
        Amb7Ch.Position = 0;
        Amb8.Position = 0;
        Amb8Ch.Position = 0;
    }

    /// <summary>
    /// True if any track has the given type and, unless area is All, an area equal to it or All.
    /// </summary>
    public bool DoesTrackOfTypeExist(PlayType type, AreaType area)
    {
        CTrack[] tracks;

        if (area == AreaType.All)
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type).ToArray();

            if (tracks == null) { return false; }
            if (tracks.Count() < 1) { return false; }
        }
        else
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type && (item.PlayArea == area || item.PlayArea == AreaType.All)).ToArray();

            if (tracks == null) { return false; }
            if (tracks.Count() < 1) { return false; }
        }
        return true;
    }

    /// <summary>
    /// Replaces all eight layers with the files of the given track index and starts playback.
    /// </summary>
    public void LoadSpecificTrack(int track)
    {
        if (AllTracks.ElementAt(track) == null) { return; }

        Loading = true;

        // The output is stopped before disposal so it does not read from a disposed stream.
        StopTracks();
        DisposeTracks();

        ConsoleText = "Searching for audio files...";

        // The layer order follows the file names. The constructor kept only tracks whose folder
        // holds at least eight files, so every channel gets a new file here.
        List<string> files = Directory.GetFiles(AllTracks.ElementAt(track).Folder, "*.mp3", SearchOption.TopDirectoryOnly).OrderBy(x => x).ToList();
        int id = 1;

        // Folder ends in a separator, so GetDirectoryName drops it and GetFileName gives the last
        // folder name; for example ...\Ambiance\TrackA\ gives TrackA.
        ConsoleText = "Loading " + Path.GetFileName(Path.GetDirectoryName(AllTracks.ElementAt(track).Folder)) + "...";

        // Files go to the layers in sorted order, and a ninth or later file is ignored.
        foreach (string file in files)
        {
            switch (id)
            {
                case 1:
                    ConsoleText = "Loading Amb1 (" + file + ")...";
                    Amb1 = new LoopStream(new Mp3FileReader(file));
                    Amb1Ch = new WaveChannel32(Amb1);
                    break;
                case 2:
                    ConsoleText = "Loading Amb2 (" + file + ")...";
                    Amb2 = new LoopStream(new Mp3FileReader(file));
                    Amb2Ch = new WaveChannel32(Amb2);
                    break;
                case 3:
                    ConsoleText = "Loading Amb3 (" + file + ")...";
                    Amb3 = new LoopStream(new Mp3FileReader(file));
                    Amb3Ch = new WaveChannel32(Amb3);
                    break;
                case 4:
                    ConsoleText = "Loading Amb4 (" + file + ")...";
                    Amb4 = new LoopStream(new Mp3FileReader(file));
                    Amb4Ch = new WaveChannel32(Amb4);
                    break;
                case 5:
                    ConsoleText = "Loading Amb5 (" + file + ")...";
                    Amb5 = new LoopStream(new Mp3FileReader(file));
                    Amb5Ch = new WaveChannel32(Amb5);
                    break;
                case 6:
                    ConsoleText = "Loading Amb6 (" + file + ")...";
                    Amb6 = new LoopStream(new Mp3FileReader(file));
                    Amb6Ch = new WaveChannel32(Amb6);
                    break;
                case 7:
                    ConsoleText = "Loading Amb7 (" + file + ")...";
                    Amb7 = new LoopStream(new Mp3FileReader(file));
                    Amb7Ch = new WaveChannel32(Amb7);
                    break;
                case 8:
                    ConsoleText = "Loading Amb8 (" + file + ")...";
                    Amb8 = new LoopStream(new Mp3FileReader(file));
                    Amb8Ch = new WaveChannel32(Amb8);
                    break;
            }
            id++;

            if (id > 8)
            {
                break;
            }
        }

        Amb1Ch.Volume = 0.0F;
        Amb2Ch.Volume = 0.0F;
        Amb3Ch.Volume = 0.0F;
        Amb4Ch.Volume = 0.0F;
        Amb5Ch.Volume = 0.0F;
        Amb6Ch.Volume = 0.0F;
        Amb7Ch.Volume = 0.0F;
        Amb8Ch.Volume = 0.0F;
        // The mixer needs its eight inputs in one format, so every layer file of a track must
        // decode to the same sample rate.
        muxer = new MixingWaveProvider32(new IWaveProvider[] { Amb1Ch, Amb2Ch, Amb3Ch, Amb4Ch, Amb5Ch, Amb6Ch, Amb7Ch, Amb8Ch });
        
        ConsoleText = "Finished loading audio files. (" + Path.GetFileName(Path.GetDirectoryName(AllTracks.ElementAt(track).Folder)) + ")";

        // Set before StartTracks so the thread's checks read the new track once Loading clears.
        CurrentTrack = track;

        // If playback fails to start, the script stops.
        try
        {
            StartTracks();
        }
        catch
        {
			Game.Console.Print("[Ambiance V]: An unexpected error has occurred.");
			Abort();
        }

        // A fresh track has not been heard yet, so while it is silent the thread keeps it until it
        // has played.
        TrackHasPlayed = false;
        Loading = false;
    }

    /// <summary>
    /// Reuses the loaded files when the random pick is the current track. Only the played flag
    /// resets, and the thread's RewindTracks restarts the layers.
    /// </summary>
    public void RenewTrack(int track)
    {
        if (AllTracks.ElementAt(track) == null) { return; }

        Loading = true;

        CurrentTrack = track;
        TrackHasPlayed = false;

        Loading = false;
    }

    /// <summary>
    /// Picks uniformly among the tracks matching the type and area, maps the pick back to its
    /// AllTracks index, then renews or loads it. With no match it returns and nothing changes.
    /// </summary>
    public void LoadRandomTrack(PlayType type, AreaType area)
    {
        int track = -1;
        CTrack[] tracks;

        if (area == AreaType.All)
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type).ToArray();

            if (tracks == null) { return; }
            if (tracks.Count() < 1) { return; }

            // Example: three matches make Next(3) return 0, 1 or 2, and IndexOf then finds that
            // track's position in AllTracks.
            track = rand.Next(tracks.Count());
            track = AllTracks.IndexOf(tracks[track]);
        }
        else
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type && (item.PlayArea == area || item.PlayArea == AreaType.All)).ToArray();

            if (tracks == null) { return; }
            if (tracks.Count() < 1) { return; }

            track = rand.Next(tracks.Count());
            track = AllTracks.IndexOf(tracks[track]);
        }

        if (track < 0) { return; }

        // The same track keeps its open files; a different track reloads all eight.
        if (track == CurrentTrack)
        {
            RenewTrack(track);
        }
        else
        {
            LoadSpecificTrack(track);
        }
    }

    /// <summary>
    /// Moves to the track after the current one in the filtered list, wrapping at the end. Example:
    /// with matches [A, B, C], current B gives C, current C gives A, and a current track not in the
    /// list gives A.
    /// </summary>
    public void LoadNextTrack(PlayType type, AreaType area)
    {
        int track = -1;
        CTrack[] tracks;

        if (area == AreaType.All)
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type).ToArray();

            if (tracks == null) { return; }
            if (tracks.Count() < 1) { return; }

            if (tracks.Contains(AllTracks[CurrentTrack]))
            {
                // Position of the current track in the filtered array, plus one.
                track = Array.IndexOf(tracks, tracks.First(item => item == AllTracks[CurrentTrack])) + 1;
            }
            else
            {
                track = 0;
            }

            if (track > tracks.Count() - 1)
            {
                track = 0;
            }

            track = AllTracks.IndexOf(tracks[track]);
        }
        else
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type && (item.PlayArea == area || item.PlayArea == AreaType.All)).ToArray();

            if (tracks == null) { return; }
            if (tracks.Count() < 1) { return; }

            if (tracks.Contains(AllTracks[CurrentTrack]))
            {
                track = Array.IndexOf(tracks, tracks.First(item => item == AllTracks[CurrentTrack])) + 1;
            }
            else
            {
                track = 0;
            }

            if (track > tracks.Count()  - 1)
            {
                track = 0;
            }

            track = AllTracks.IndexOf(tracks[track]);
        }

        if (track < 0) { return; }

        LoadSpecificTrack(track);
    }

    /// <summary>
    /// Moves backwards through the filtered list, wrapping at the start. Example: with matches [A,
    /// B, C], current B gives A and current A gives C. A current track not in the list gives A at
    /// index 0, because 0 is not below zero.
    /// </summary>
    public void LoadPrevTrack(PlayType type, AreaType area)
    {
        int track = -1;
        CTrack[] tracks;

        if (area == AreaType.All)
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type).ToArray();

            if (tracks == null) { return; }
            if (tracks.Count() < 1) { return; }

            if (tracks.Contains(AllTracks[CurrentTrack]))
            {
                track = Array.IndexOf(tracks, tracks.First(item => item == AllTracks[CurrentTrack])) - 1;
            }
            else
            {
                track = 0;
            }

            if (track < 0)
            {
                track = tracks.Count() - 1;
            }

            track = AllTracks.IndexOf(tracks[track]);
        }
        else
        {
            tracks = AllTracks.FindAll(item => item.PlayScenario == type && (item.PlayArea == area || item.PlayArea == AreaType.All)).ToArray();

            if (tracks == null) { return; }
            if (tracks.Count() < 1) { return; }

            if (tracks.Contains(AllTracks[CurrentTrack]))
            {
                track = Array.IndexOf(tracks, tracks.First(item => item == AllTracks[CurrentTrack])) - 1;
            }
            else
            {
                track = 0;
            }

            if (track < 0)
            {
                track = tracks.Count() - 1;
            }

            track = AllTracks.IndexOf(tracks[track]);
        }

        if (track < 0) { return; }

        LoadSpecificTrack(track);
    }

    /// <summary>
    /// Parses the track list. Each track element needs a play child with a type attribute, stage
    /// children with level and vol1 to vol8, a displayname and a path. A track without a play
    /// element is skipped.
    /// </summary>
    public static List<CTrack> GetTracks(string filename)
    {
        XmlDocument Xml = new XmlDocument();
        // With no resolver, external resources referenced by the file are not resolved while
        // loading.
        Xml.XmlResolver = null;

        Xml.Load(filename);

        List<CTrack> AllTracks = new List<CTrack>();

        XmlNodeList nodeList = Xml.DocumentElement.SelectNodes("/trackinfo/track");
        string StrPlay = "";
        int Stage = 0;
        float[] Vol1 = new float[6];
        float[] Vol2 = new float[6];
        float[] Vol3 = new float[6];
        float[] Vol4 = new float[6];
        float[] Vol5 = new float[6];
        float[] Vol6 = new float[6];
        float[] Vol7 = new float[6];
        float[] Vol8 = new float[6];

        foreach (XmlNode node in nodeList)
        {
            // New arrays for each track, because each CTrack keeps references to these arrays
            // rather than copies.
            StrPlay = "";
            Stage = 0;
            Vol1 = new float[6];
            Vol2 = new float[6];
            Vol3 = new float[6];
            Vol4 = new float[6];
            Vol5 = new float[6];
            Vol6 = new float[6];
            Vol7 = new float[6];
            Vol8 = new float[6];

            foreach (XmlNode n in node.ChildNodes)
            {
                if (n.Name == "play")
                {
                    // When there are several play elements the last type wins, while the stages of
                    // all of them write into the same tables.
                    StrPlay = n.Attributes["type"].Value;

                    foreach (XmlNode y in n.ChildNodes)
                    {
                        if (y.Name == "stage")
                        {
                            // Level must be 1 to 6, since it indexes a six-entry table at level -
                            // 1; any other value throws, and the exception reaches the
                            // constructor.
                            Stage = Convert.ToInt32(y.Attributes["level"].Value);

                            // Convert.ToSingle parses with the current culture's decimal
                            // separator.
                            Vol1[Stage - 1] = Convert.ToSingle(y.Attributes["vol1"].Value);
                            Vol2[Stage - 1] = Convert.ToSingle(y.Attributes["vol2"].Value);
                            Vol3[Stage - 1] = Convert.ToSingle(y.Attributes["vol3"].Value);
                            Vol4[Stage - 1] = Convert.ToSingle(y.Attributes["vol4"].Value);
                            Vol5[Stage - 1] = Convert.ToSingle(y.Attributes["vol5"].Value);
                            Vol6[Stage - 1] = Convert.ToSingle(y.Attributes["vol6"].Value);
                            Vol7[Stage - 1] = Convert.ToSingle(y.Attributes["vol7"].Value);
                            Vol8[Stage - 1] = Convert.ToSingle(y.Attributes["vol8"].Value);
                        }
                    }
                }
            }

            if (StrPlay == "")
            {
                continue;
            }

            CTrack NewTrack = new CTrack();

            // displayname and path must be present, because SelectSingleNode returns null for a
            // missing element and reading InnerText on null throws.
            NewTrack.DisplayName = node.SelectSingleNode("displayname").InnerText;
            // The folder is SoundFolder, then the path, then a trailing backslash, which is the
            // form the constructor's filter and LoadSpecificTrack read.
            NewTrack.Folder = SoundFolder + node.SelectSingleNode("path").InnerText + "\\";

            NewTrack.PlayArea = GetAreaTypeFromString(StrPlay);
            NewTrack.PlayScenario = GetPlayTypeFromString(StrPlay);

            NewTrack.Vol1 = Vol1;
            NewTrack.Vol2 = Vol2;
            NewTrack.Vol3 = Vol3;
            NewTrack.Vol4 = Vol4;
            NewTrack.Vol5 = Vol5;
            NewTrack.Vol6 = Vol6;
            NewTrack.Vol7 = Vol7;
            NewTrack.Vol8 = Vol8;

            AllTracks.Add(NewTrack);
        }

        return AllTracks;
    }

    /// <summary>
    /// Default base folder. The constructor replaces it from the settings before GetTracks reads
    /// it.
    /// </summary>
    static string SoundFolder = Game.InstallFolder + "\\scripts\\Ambiance\\";
	/// <summary>
	/// CurrentTrack is static and starts at -1, no track, so the first LoadRandomTrack always
	/// loads the files of its pick.
	/// </summary>
	static int CurrentTrack = -1;
}
