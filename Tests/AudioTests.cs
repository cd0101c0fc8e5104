using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AudioTools;
using AudioViewer;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class AudioTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static short[] Tone(int frames, int channels, int rate)
        {
            return Enumerable.Range(0, frames * channels).Select(i => (short)(12000 * Math.Sin(2 * Math.PI * 440 * (i / channels) / rate))).ToArray();
        }

        string Wav(string name, short[] pcm, int rate, int channels = 1)
        {
            string file = Path.Combine(dir, name);
            AudioHelper.SaveToWav(file, new WavAudioInfo { Samplerate = rate, Channels = channels }, pcm);
            return file;
        }

        string Mp3(string name, short[] pcm, int rate, int channels, int bitrate)
        {
            string file = Path.Combine(dir, name);
            AudioHelper.SaveToMp3(file, new Mp3AudioInfo { Samplerate = rate, Channels = channels, MP3BitRate = bitrate }, pcm);
            return file;
        }

        [Fact]
        public void LoadsWavAndMp3WithFormat()
        {
            short[] tone = Tone(22050, 2, 44100);
            var wav = new AudioHelper(Wav("a.wav", tone, 44100, 2));
            Assert.Equal(tone, wav.PcmData);
            Assert.Equal(44100, wav.SampleRate);
            Assert.False(wav.IsMono);
            Assert.False(wav.IsMp3);

            int rate, channels, bitrate;
            short[] mp3 = AudioHelper.GetPcmDataFromSoundFile(Mp3("a.mp3", tone, 44100, 2, 128000), out rate, out channels, out bitrate);
            Assert.Equal(new[] { 44100, 2, 128000 }, new[] { rate, channels, bitrate });
            // Decoded for real: the length of the tone plus the codec's delay, and as loud
            Assert.InRange(mp3.Length, tone.Length, tone.Length + 4 * 1152 * 2);
            var range = new MinMxPoint { Min = mp3.Min(), Max = mp3.Max() };
            Assert.InRange(range.Max, 11000, 13500);
            Assert.InRange(range.Min, -13500, -11000);

            // Other sample sizes are converted to 16 bit
            string wide = Path.Combine(dir, "24.wav");
            using (var writer = new WaveFileWriter(wide, new WaveFormat(8000, 24, 1)))
                writer.Write(new byte[] { 0x56, 0x34, 0x12, 0xAA, 0xCB, 0xED }, 0, 6);
            Assert.Equal(new short[] { 0x1234, -0x1234 }, AudioHelper.WavFileToPcm(wide));
        }

        static byte[] Id3Tag(byte fill)
        {
            // ID3v2.3 header with a 10-byte body of padding
            return new byte[] { (byte)'I', (byte)'D', (byte)'3', 3, 0, 0, 0, 0, 0, 10 }.Concat(Enumerable.Repeat(fill, 10)).ToArray();
        }

        [Fact]
        public void CombineCopiesFramesWithTheFirstTagOnly()
        {
            string first = Mp3("1.mp3", Tone(8000, 1, 16000), 16000, 1, 32000);
            string second = Mp3("2.mp3", Tone(16000, 1, 16000), 16000, 1, 32000);
            byte[] frames1 = File.ReadAllBytes(first), frames2 = File.ReadAllBytes(second);
            File.WriteAllBytes(first, Id3Tag(0).Concat(frames1).ToArray());
            File.WriteAllBytes(second, Id3Tag(0).Concat(frames2).ToArray());

            var output = new MemoryStream();
            AudioHelper.Combine(new[] { first, second }, output);
            Assert.Equal(Id3Tag(0).Concat(frames1).Concat(frames2).ToArray(), output.ToArray());
        }

        [Fact]
        public void EditsPcm()
        {
            short[] loud = Enumerable.Repeat((short)10000, 100).ToArray();
            short[] quiet = new short[300];
            var audio = new AudioHelper(Wav("e.wav", loud.Concat(quiet).Concat(loud).Concat(quiet).ToArray(), 1000));

            // Quiet runs of 250 ms or more at 1000 Hz are cut to 50 ms, the last one reaching the end too
            audio.TrimSilence(-40, 250, 50);
            Assert.Equal(loud.Concat(new short[50]).Concat(loud).Concat(new short[50]), audio.PcmData);

            audio.TrimEnd(150);
            Assert.Equal(loud.Concat(new short[50]), audio.PcmData);

            audio.PcmData = new short[] { 100, 300 };
            Assert.Equal(200, audio.RemoveDcOffset());
            Assert.Equal(new short[] { -100, 100 }, audio.PcmData);
            var doubles = new[] { 1.5, 2.5 };
            Assert.Equal(2.0, AudioHelper.RemoveDcOffset(doubles));
            Assert.Equal(new[] { -0.5, 0.5 }, doubles);

            audio.Normalize(0.5f);
            Assert.Equal(new short[] { -16384, 16384 }, audio.PcmData);

            // Stereo: durations count frames, and whole frames are cut so the channels stay apart
            Func<int, short[]> frames = n => Enumerable.Range(0, n).SelectMany(i => new short[] { 10000, -10000 }).ToArray();
            short[] first = frames(100);
            first[199] = 0;
            var stereo = new AudioHelper(Wav("st.wav", first.Concat(new short[600]).Concat(frames(100)).ToArray(), 1000, 2));
            stereo.TrimSilence(-40, 250, 50);
            Assert.Equal(first.Concat(new short[100]).Concat(frames(100)), stereo.PcmData);
            stereo.TrimEnd(50);
            Assert.Equal(first.Concat(new short[100]).Concat(frames(50)), stereo.PcmData);
        }

        [Fact]
        public void EditRulesAtTheEdges()
        {
            var audio = new AudioHelper(Wav("r.wav", new short[] { 5, -5, 7 }, 1000));
            audio.TrimEnd(10);
            Assert.Empty(audio.PcmData);

            var zeroMean = new short[] { 5, -5 };
            Assert.Equal(0, AudioHelper.RemoveDcOffset(zeroMean));
            Assert.Equal(new short[] { 5, -5 }, zeroMean);
            var nearFullScale = new short[] { -30000, -30000, 30000, -30000 };
            Assert.Equal(-15000, AudioHelper.RemoveDcOffset(nearFullScale));
            Assert.Equal(new short[] { -15000, -15000, 32767, -15000 }, nearFullScale);

            // A pause kept at least as long as the one that is cut ends the trimming
            audio.PcmData = Enumerable.Repeat((short)10000, 10).Concat(new short[40]).Concat(new short[] { 10000 }).ToArray();
            Assert.True(Task.Run(() => audio.TrimSilence(-40, 10, 20)).Wait(5000));
            Assert.Equal(Enumerable.Repeat((short)10000, 10).Concat(new short[20]).Concat(new short[] { 10000 }), audio.PcmData);

            audio.PcmData = new short[] { short.MinValue, 100 };
            audio.Normalize(1);
            Assert.Equal(new short[] { -32767, 100 }, audio.PcmData);
            audio.PcmData = new short[3];
            audio.Normalize(1);
            Assert.Equal(new short[3], audio.PcmData);

            int rate, channels, bitrate;
            Assert.Null(AudioHelper.GetPcmDataFromSoundFile("x.ogg", out rate, out channels, out bitrate));
            Assert.Equal(new[] { -1, -1, -1 }, new[] { rate, channels, bitrate });

            // An odd trailing byte of 16-bit data is ignored
            string odd = Path.Combine(dir, "odd.wav");
            using (var writer = new WaveFileWriter(odd, new WaveFormat(8000, 16, 1)))
                writer.Write(new byte[] { 0x34, 0x12, 0xFF, 0x7F, 0x01 }, 0, 5);
            Assert.Equal(new short[] { 0x1234, 0x7FFF }, AudioHelper.WavFileToPcm(odd));
        }

        [Fact]
        public void SavesBackToTheSource()
        {
            var wav = new AudioHelper(Wav("s.wav", Tone(1000, 2, 8000), 8000, 2));
            wav.Normalize(0.5f);
            wav.Save();
            Assert.Equal(wav.PcmData, new AudioHelper(wav.Filename).PcmData);

            var mp3 = new AudioHelper(Mp3("s.mp3", Tone(22050, 1, 22050), 22050, 1, 64000));
            mp3.TrimEnd(500);
            mp3.Save();
            Mp3AudioInfo info = AudioHelper.MP3Info(mp3.Filename);
            Assert.Equal(new[] { 22050, 1, 64000 }, new[] { info.Samplerate, info.Channels, info.MP3BitRate });
            Assert.InRange(AudioHelper.MP3FileToPcm(mp3.Filename).Length, 11025, 11025 + 4 * 1152);
        }

        [Fact]
        public async Task PlayerPlaysPausesAndStops()
        {
            // Made off the test's synchronization context, so WaveOut takes function callbacks
            // as the recording program does.
            var player = await Task.Run(() => new PcmPlayer(new short[16000], 16000, 1));
            var stopped = new ManualResetEventSlim();
            int positions = 0;
            player.OnCurrentPosition += position => Interlocked.Increment(ref positions);
            player.OnPlaybackStopped += () => stopped.Set();

            player.Play();
            Assert.Equal(PlaybackStatus.Playing, player.Status);
            Thread.Sleep(200);
            player.Pause();
            Assert.Equal(PlaybackStatus.Paused, player.Status);
            long paused = player.GetPosition();
            Assert.InRange(paused, 1000, 16000);
            Thread.Sleep(150);
            Assert.Equal(paused, player.GetPosition());
            player.Pause();
            Assert.Equal(PlaybackStatus.Playing, player.Status);
            Thread.Sleep(100);
            player.Stop();
            Assert.True(stopped.IsSet);
            Assert.Equal(PlaybackStatus.Stopped, player.Status);

            // Played again, it starts over and plays to its end, and again after the end
            for (int i = 0; i < 2; i++)
            {
                stopped.Reset();
                player.Play();
                Assert.Equal(PlaybackStatus.Playing, player.Status);
                Assert.True(stopped.Wait(5000));
                Assert.Equal(PlaybackStatus.Stopped, player.Status);
            }
            Assert.InRange(positions, 3, 80);
            player.Dispose();
        }
    }
}
