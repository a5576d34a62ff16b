// Stand-in for NAudio.WinMM's Mp3FileReader, which decodes through Windows' ACM: this one decodes
// in managed code with NLayer, giving 32-bit float samples.
using NLayer;

namespace NAudio.Wave
{
	public class Mp3FileReader : WaveStream
	{
		private readonly MpegFile Decoder;
		private readonly WaveFormat Format;

		public Mp3FileReader(string mp3FileName)
		{
			Decoder = new MpegFile(mp3FileName);
			Format = WaveFormat.CreateIeeeFloatWaveFormat(Decoder.SampleRate, Decoder.Channels);
		}

		public override WaveFormat WaveFormat
		{
			get { return Format; }
		}

		public override long Length
		{
			get { return Decoder.Length; }
		}

		public override long Position
		{
			get { return Decoder.Position; }
			set { Decoder.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return Decoder.ReadSamples(buffer, offset, count);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Decoder.Dispose();
			base.Dispose(disposing);
		}
	}
}
