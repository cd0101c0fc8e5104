// Stand-in for the NAudio.Lame package, which no registry here serves: only what AudioHelper
// uses. The encoding is done for real by Debian's LAME library (libmp3lame0).
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>
    /// Write-only stream that encodes the 16-bit PCM written to it into an MP3 file
    /// </summary>
    public class LameMP3FileWriter : Stream
    {
        const string Lame = "libmp3lame.so.0";

        [DllImport(Lame)] static extern IntPtr lame_init();
        [DllImport(Lame)] static extern int lame_set_in_samplerate(IntPtr gf, int rate);
        [DllImport(Lame)] static extern int lame_set_out_samplerate(IntPtr gf, int rate);
        [DllImport(Lame)] static extern int lame_set_num_channels(IntPtr gf, int channels);
        [DllImport(Lame)] static extern int lame_set_brate(IntPtr gf, int kbps);
        [DllImport(Lame)] static extern int lame_set_bWriteVbrTag(IntPtr gf, int write);
        [DllImport(Lame)] static extern int lame_init_params(IntPtr gf);
        [DllImport(Lame)] static extern int lame_encode_buffer(IntPtr gf, short[] left, short[] right, int samples, byte[] mp3, int size);
        [DllImport(Lame)] static extern int lame_encode_buffer_interleaved(IntPtr gf, short[] pcm, int samples, byte[] mp3, int size);
        [DllImport(Lame)] static extern int lame_encode_flush(IntPtr gf, byte[] mp3, int size);
        [DllImport(Lame)] static extern int lame_close(IntPtr gf);

        readonly Stream output;
        readonly WaveFormat format;
        IntPtr gf;
        byte[] pending = new byte[0];
        byte[] mp3 = new byte[7200];

        /// <param name="bitRate">Bitrate in kbps</param>
        public LameMP3FileWriter(string filename, WaveFormat format, int bitRate)
        {
            this.format = format;
            gf = lame_init();
            lame_set_in_samplerate(gf, format.SampleRate);
            lame_set_out_samplerate(gf, format.SampleRate);
            lame_set_num_channels(gf, format.Channels);
            lame_set_brate(gf, bitRate);
            lame_set_bWriteVbrTag(gf, 0);
            if (lame_init_params(gf) < 0)
            {
                lame_close(gf);
                throw new ArgumentException("LAME can't encode this format at " + bitRate + " kbps");
            }
            output = File.Create(filename);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Whole sample frames are encoded; a partial one waits for the next write.
            byte[] data = new byte[pending.Length + count];
            Buffer.BlockCopy(pending, 0, data, 0, pending.Length);
            Buffer.BlockCopy(buffer, offset, data, pending.Length, count);
            int usable = data.Length - data.Length % format.BlockAlign;
            pending = new byte[data.Length - usable];
            Buffer.BlockCopy(data, usable, pending, 0, pending.Length);

            // The stub never checks the format's encoding or bit depth and reads every two bytes
            // as one 16-bit sample. NAudio.Lame also accepts 32-bit IEEE float input and throws
            // for formats it cannot encode.
            short[] pcm = new short[usable / 2];
            Buffer.BlockCopy(data, 0, pcm, 0, usable);
            int samples = pcm.Length / format.Channels;
            int size = samples * 5 / 4 + 7200;
            if (mp3.Length < size) mp3 = new byte[size];
            int written = format.Channels == 1
                ? lame_encode_buffer(gf, pcm, pcm, samples, mp3, mp3.Length)
                : lame_encode_buffer_interleaved(gf, pcm, samples, mp3, mp3.Length);
            if (written < 0) throw new IOException("LAME encoding failed: " + written);
            output.Write(mp3, 0, written);
        }

        protected override void Dispose(bool disposing)
        {
            if (gf != IntPtr.Zero)
            {
                int written = lame_encode_flush(gf, mp3, mp3.Length);
                if (written > 0) output.Write(mp3, 0, written);
                lame_close(gf);
                gf = IntPtr.Zero;
                output.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return output.Length; } }
        public override long Position { get { return output.Position; } set { throw new NotSupportedException(); } }
        public override void Flush() { output.Flush(); }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
