// Stand-in for NAudio.WinMM's WaveOut, the sound device, which calls winmm.dll. From Init on, it
// reads its provider in real time on a thread of its own while playing, and records what it
// plays into deviceN.wav in the current folder (N in the order the devices are made), silence
// while stopped.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
	public class WaveOut : IDisposable
	{
		private static int Count;
		private readonly string FileName;
		private readonly object Lock = new object();
		private IWaveProvider Provider;
		private WaveFileWriter Writer;
		private bool Playing;

		public WaveOut()
		{
			FileName = "device" + Interlocked.Increment(ref Count) + ".wav";
		}

		public void Init(IWaveProvider waveProvider)
		{
			lock (Lock)
			{
				Provider = waveProvider;
				if (Writer != null)
					return;
				Writer = new WaveFileWriter(FileName, waveProvider.WaveFormat);
			}
			Thread thread = new Thread(Run);
			thread.IsBackground = true;
			thread.Start();
		}

		public void Play()
		{
			lock (Lock)
				Playing = true;
		}

		// Returns only once the device no longer reads its provider.
		public void Stop()
		{
			lock (Lock)
				Playing = false;
		}

		public void Dispose()
		{
			lock (Lock)
			{
				Playing = false;
				if (Writer != null)
					Writer.Dispose();
				Writer = null;
			}
		}

		private void Run()
		{
			Stopwatch clock = Stopwatch.StartNew();
			long framesDone = 0;
			while (true)
			{
				Thread.Sleep(10);
				lock (Lock)
				{
					if (Writer == null)
						return;
					int blockAlign = Writer.WaveFormat.BlockAlign;
					int frames = (int)(clock.Elapsed.TotalSeconds * Writer.WaveFormat.SampleRate - framesDone);
					byte[] buffer = new byte[frames * blockAlign];
					if (Playing)
						Provider.Read(buffer, 0, buffer.Length);
					Writer.Write(buffer, 0, buffer.Length);
					framesDone += frames;
				}
			}
		}
	}
}
