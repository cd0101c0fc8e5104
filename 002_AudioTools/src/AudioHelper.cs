/*
 * Loads an MP3 or WAV file into an array of interleaved 16-bit samples, edits that array in place
 * (DC offset removal, trimming the end or long quiet runs, peak normalizing), and writes it back
 * in the file's own format. The constructor decodes through GetPcmDataFromSoundFile, which picks a
 * decoder by file extension. Sample rate and channel count are read again from the file at
 * Filename whenever GetSampleRate, GetChannels or Save need them, so that file must still be there
 * and unchanged in format. MP3 output goes through a temporary WAV file and is then encoded with
 * LAME at the bitrate of the source's first frame. Combine joins MP3 files frame by frame without
 * decoding them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.Mixer;
using NAudio.Wave;
using NAudio.Lame;
using NAudio.Wave.SampleProviders;
using System.IO;

namespace AudioTools
{
    /// <summary>
    /// Format details read by MP3Info; MP3BitRate is in bits per second and SaveToMp3 divides it by
    /// 1000 for the encoder.
    /// </summary>
    public class Mp3AudioInfo
    {
        public int Samplerate { get; set; }
        public int Channels { get; set; }
        public int MP3BitRate { get; set; }
    }
    /// <summary>
    /// WAV format details without a bit depth, since SaveToWav always writes 16-bit samples.
    /// </summary>
    public class WavAudioInfo
    {
        public int Samplerate { get; set; }
        public int Channels { get; set; }
    }
    public class AudioHelper
    {
        /// <summary>
        /// Interleaved samples, so in stereo even indices hold one channel and odd indices the
        /// other; null when the constructor got a file that is neither .mp3 nor .wav.
        /// </summary>
        public short[] PcmData { get; set; }

        public bool IsMp3 { get; set; }

        public string Filename { get; set; }

        public bool IsMono { get; set; }

        /// <summary>
        /// Set once by the constructor; -1 for an unsupported extension.
        /// </summary>
        public int SampleRate { get; set; }

        public AudioHelper(string filename)
        {
            Filename = filename;

            int sampleRate;
            int channels;
            int bitrate;

            PcmData = GetPcmDataFromSoundFile(filename, out sampleRate, out channels, out bitrate);
            IsMono = channels == 1;
            SampleRate = sampleRate;

            // The check ignores case through ToLower. Any other extension leaves IsMp3 false, so
            // later calls treat the file as WAV.
            if (Path.GetExtension(filename).ToLower() == ".mp3")
            {
                IsMp3 = true;
            }
            else if (Path.GetExtension(filename).ToLower() == ".wav")
            {
                IsMp3 = false;
            }
        }

        /// <summary>
        /// Copies MP3 frames unchanged into output. An ID3v2 tag is written only while output is
        /// still at position 0, so at most the first file's tag is kept.
        /// </summary>
        public static void Combine(string[] inputFiles, Stream output)
        {
            foreach (string file in inputFiles)
            {
                using (Mp3FileReader reader = new Mp3FileReader(file))
                {
                    if (output.Position == 0 && reader.Id3v2Tag != null) 
                    {
                        output.Write(reader.Id3v2Tag.RawData, 0, reader.Id3v2Tag.RawData.Length); 
                    }
                    Mp3Frame frame;
                    while ((frame = reader.ReadNextFrame()) != null) 
                        output.Write(frame.RawData, 0, frame.RawData.Length);
                }
            }
        }

        /// <summary>
        /// Opens each file twice, once for its format and once for its samples. For other
        /// extensions the result is null and every out value stays -1; bitrate is filled only for
        /// MP3.
        /// </summary>
        public static short[] GetPcmDataFromSoundFile(string filename, out int sampleRate, out int channels, out int bitrate)
        {
            sampleRate = -1;
            channels = -1;
            bitrate = -1;

            if (Path.GetExtension(filename).ToLower() == ".mp3")
            {
                var info = MP3Info(filename);
                channels = info.Channels;
                sampleRate = info.Samplerate;
                bitrate = info.MP3BitRate;
                return MP3FileToPcm(filename);
            }
            if (Path.GetExtension(filename).ToLower() == ".wav")
            {
                var info = WavInfo(filename);

                channels = info.Channels;
                sampleRate = info.Samplerate;

                return WavFileToPcm(filename);
            }
            return null;
        }

        /// <summary>
        /// Converts little-endian 16-bit pcm bytes to a short[]
        /// </summary>
        internal static short[] GetShortFromBytes(byte[] data)
        {
            // An odd trailing byte is dropped: 5 bytes give 2 shorts and byte 4 is ignored.
            var sdata = new short[data.Length / 2];
            int i = 0;
            for (int p = 0; p + 1 < data.Length; p += 2)
            {
                // Low byte first, and the cast makes the high bit the sign: bytes 0x34, 0x12 give
                // 0x1234, and 0xFF, 0xFF give -1.
                sdata[i++] = (short)((data[p + 1] << 8) | data[p]);
            }
            return sdata;
        }

        /// <summary>
        /// Inverse of GetShortFromBytes, writing the low byte first.
        /// </summary>
        internal static byte[] GetBytesFromShort(short[] data)
        {
            var output = new byte[data.Length * 2];
            int i = 0;
            foreach (var element in data)
            {
                output[i++] = (byte)element;
                // The shift keeps the sign bits, and & 255 keeps only the high byte: -2 (0xFFFE)
                // becomes 0xFE then 0xFF.
                output[i++] = (byte)((element >> 8) & 255);
            }
            return output;
        }

        /// <summary>
        /// Changes PcmData in place.
        /// </summary>
        public short RemoveDcOffset()
        {
            return RemoveDcOffset(PcmData);
        }

        /// <summary>
        /// An empty array throws, as Enumerable.Average does on an empty sequence.
        /// </summary>
        public static short RemoveDcOffset(short[] data)
        {
            // The mean is truncated toward zero by the cast. The return value is the offset that
            // was subtracted, and 0 means the data was left untouched. Results beyond the 16-bit
            // range are clipped rather than wrapped.
            var avg = (short)data.Average(element => (double)element);
            if (avg == 0) return avg;
            for (int i = 0; i < data.Length; i++)
            {
                // The subtraction runs in int, so it cannot wrap before clamping: 32767 - (-100) =
                // 32867 becomes 32767.
                data[i] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, data[i] - avg));
            }
            return avg;
        }

        /// <summary>
        /// Same as the short version, but with the exact mean and no clipping.
        /// </summary>
        public static double RemoveDcOffset(double[] data)
        {
            var avg = data.Average();
            if (avg == 0) return avg;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = data[i] - avg;
            }
            return avg;
        }

        /// <summary>
        /// Reads the sample rate and channel count from the file rather than from the SampleRate
        /// property.
        /// </summary>
        public void TrimEnd(double durationMs)
        {
            var samplerate = GetSampleRate();

            // For example, 44100 Hz and 250 ms give 11025 samples per channel, 22050 in stereo. If
            // this exceeds the length, limit goes negative and the result is empty.
            int samplesToTrim = (int)Math.Round(samplerate * (durationMs / 1000d)) * GetChannels();

            var limit = PcmData.Length - samplesToTrim;

            // Builds a new array, so PcmData is replaced rather than shortened in place.
            PcmData = PcmData.Where((element, i) => i < limit).ToArray();
        }

        /// <summary>
        /// noiseLevel is in dB relative to full scale, so useful values are negative, such as -50.
        /// Quiet runs lasting at least durationMs are cut down to shortenTo ms.
        /// </summary>
        public void TrimSilence(int noiseLevel, double durationMs, double shortenTo = 0)
        {
            var sampleRate = GetSampleRate();
            var channels = GetChannels();
            // The minimum length of a quiet run, in samples of all channels, before it is cut.
            var minQuietSamples = (int)Math.Round(sampleRate * (durationMs / 1000d)) * channels;
            // For example, 44100 Hz stereo with shortenTo 100 gives 4410 * 2 = 8820 samples kept
            // per run.
            var shortenToSampleCount = (int)Math.Round(sampleRate * (shortenTo / 1000d)) * channels;
            // A run must be longer than what is kept, even once cut to whole frames, or it would
            // be found and cut again forever.
            minQuietSamples = Math.Max(minQuietSamples, shortenToSampleCount + 2 * channels - 1);

            bool isTrimmed = true;
            // Each pass rescans from the start and cuts at most one run. The loop ends once no run
            // of at least minQuietSamples quiet samples remains.
            while (isTrimmed)
            {
                int sampleCounter = 0; // Counting sampels while being below noise level
                int startvalue = -1;
                int stopvalue = -1;

                isTrimmed = false;

                for (int i = 0; i < PcmData.Length; i++)
                {
                    var val = Math.Abs(PcmData[i]);
                    // A zero sample gives log10(0), negative infinity, so digital silence is
                    // always quiet. 328 out of 32767 is about -40 dB.
                    var dB = 20 * Math.Log10(val / (double)short.MaxValue);
                    if (dB < noiseLevel)
                    {
                        // startvalue marks the first sample of the current quiet run; a loud
                        // sample resets the count below.
                        if (sampleCounter == 0) startvalue = i;
                        sampleCounter++;
                    }
                    else
                    {
                        // Only a run ended by a loud sample is tested here, and the first run long
                        // enough stops the scan.
                        if (sampleCounter >= minQuietSamples)
                        {
                            stopvalue = i - 1; // We need to go back 1 sample to get the correct value
                            break;
                        }

                        sampleCounter = 0;
                    }
                }

                // Here sampleCounter holds either the run that stopped the scan or a run reaching
                // the end of the data.
                if (sampleCounter >= minQuietSamples)
                {
                    if (stopvalue == -1) stopvalue = PcmData.Length - 1;
                    // Whole frames only, so the channels keep their places after the cut.
                    startvalue = (startvalue + channels - 1) / channels * channels;
                    // Stereo example: startvalue 5 rounds up to 6, and stopvalue 10 rounds down to
                    // 9, so indices 6 to 9 make two whole frames.
                    stopvalue = (stopvalue + 1) / channels * channels - 1;
                    // Removes indices from startvalue through stopvalue - shortenToSampleCount, so
                    // the run's last shortenToSampleCount samples stay just before the loud part.
                    PcmData = PcmData.Where((element, i) => i < startvalue || i > stopvalue - shortenToSampleCount).ToArray();
                    isTrimmed = true;
                }
            }
        }

        /// <summary>
        /// Opens the file at Filename on every call.
        /// </summary>
        private int GetSampleRate()
        {
            int samplerate;
            if (IsMp3)
            {
                samplerate = MP3Info(Filename).Samplerate;
            }
            else
            {
                samplerate = WavInfo(Filename).Samplerate;
            }
            return samplerate;
        }

        private int GetChannels()
        {
            return IsMp3 ? MP3Info(Filename).Channels : WavInfo(Filename).Channels;
        }

        /// <summary>
        /// Scales every sample so the largest magnitude becomes short.MaxValue * scale. With a peak
        /// of 16384 and scale 1, the factor is about 2 and the peak becomes 32767.
        /// </summary>
        public void Normalize(float scale)
        {
            if (PcmData.Length == 0) return;
            // Casting to int before Abs lets -32768 give 32768. Empty or all-zero data is left
            // unchanged.
            float currentMax = PcmData.Max(element => Math.Abs((int)element));
            if (currentMax == 0) return;
            float maximizeTo = short.MaxValue * scale;
            float scaleFactor = maximizeTo / currentMax;

            for (int i = 0; i < PcmData.Length; i++)
            {
                PcmData[i] = (short)Math.Round(PcmData[i] * scaleFactor);
            }
        }


        /// <summary>
        /// Decodes an MP3 file to 16-bit pcm samples
        /// </summary>
        public static short[] MP3FileToPcm(string filename)
        {
            // Mp3FileReader.Read yields decoded 16-bit PCM, copied in 4096-byte chunks until Read
            // returns 0.
            using (Mp3FileReader reader = new Mp3FileReader(filename))
            {
                byte[] bytes = new byte[4096];
                using (MemoryStream convertedMediaStream = new MemoryStream())
                {
                    while (true)
                    {
                        int bytesRead = reader.Read(bytes, 0, bytes.Length);
                        if (bytesRead == 0) break; // end of the data
                        convertedMediaStream.Write(bytes, 0, bytesRead);
                    }
                    return GetShortFromBytes(convertedMediaStream.ToArray());
                }
            }
        }

        /// <summary>
        /// Reads a WAV file as 16-bit pcm samples; 8, 24 and 32-bit and float files are converted
        /// </summary>
        public static short[] WavFileToPcm(string filename)
        {
            using (WaveFileReader reader = new WaveFileReader(filename))
            {
                IWaveProvider source = reader;
                WaveFormat format = reader.WaveFormat;
                if (format.BitsPerSample != 16)
                {
                    // Anything but float, extensible files included, is read as plain PCM
                    if (format.Encoding != WaveFormatEncoding.IeeeFloat) format = new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
                    // RawSourceWaveStream reads the same bytes under format, and the sample
                    // provider chain converts them to 16 bits through floats.
                    source = new SampleToWaveProvider16(new RawSourceWaveStream(reader, format).ToSampleProvider());
                }
                byte[] bytes = new byte[4096];
                using (MemoryStream convertedMediaStream = new MemoryStream())
                {
                    while (true)
                    {
                        int bytesRead = source.Read(bytes, 0, bytes.Length);
                        if (bytesRead == 0) break; // end of the data
                        convertedMediaStream.Write(bytes, 0, bytesRead);
                    }
                    return GetShortFromBytes(convertedMediaStream.ToArray());
                }
            }
        }


        /// <summary>
        /// The bitrate comes only from the first frame, while sample rate and channels come from
        /// Mp3WaveFormat.
        /// </summary>
        public static Mp3AudioInfo MP3Info(string filename)
        {
            using (var reader = new Mp3FileReader(filename))
            {
                var frame = reader.ReadNextFrame();
                return new Mp3AudioInfo
                {
                    Channels = reader.Mp3WaveFormat.Channels,
                    MP3BitRate = frame.BitRate,
                    Samplerate = reader.Mp3WaveFormat.SampleRate
                };
            }
        }

        /// <summary>
        /// Overwrites Filename. Its format is read and the reader closed before writing begins.
        /// </summary>
        public void Save()
        {
            if (IsMp3)
            {
                AudioHelper.SaveToMp3(Filename, MP3Info(Filename), PcmData);
            }
            else
            {
                AudioHelper.SaveToWav(Filename, WavInfo(Filename), PcmData);
            }
        }

        /// <summary>
        /// Writes tmp01.wav in the current directory, encodes it to savetofilename, and deletes it
        /// before and after the attempt, even when that attempt fails.
        /// </summary>
        public static void SaveToMp3(string savetofilename, Mp3AudioInfo audioinfo, short[] pcmdata)
        {
            string wavfilename = "tmp01.wav";
            if (File.Exists(wavfilename)) File.Delete(wavfilename);
            try
            {
                SaveToWav(wavfilename, new WavAudioInfo { Channels = audioinfo.Channels, Samplerate = audioinfo.Samplerate }, pcmdata);

                using (var reader = new WaveFileReader(wavfilename))
                {
                    // LameMP3FileWriter takes kilobits per second, so 128000 becomes 128.
                    using (var writer = new LameMP3FileWriter(savetofilename, reader.WaveFormat, audioinfo.MP3BitRate / 1000))
                    {
                        reader.CopyTo(writer);
                    }
                }

            }
            finally
            {
                if (File.Exists(wavfilename))
                {
                    File.Delete(wavfilename);
                }
            }

        }

        /// <summary>
        /// Always writes 16-bit PCM and replaces any existing file.
        /// </summary>
        public static void SaveToWav(string filename, WavAudioInfo info, short[] pcmData)
        {
            var bytes = GetBytesFromShort(pcmData);
            using (var writer = new WaveFileWriter(filename, new WaveFormat(info.Samplerate, 16, info.Channels)))
            {
                writer.Write(bytes, 0, bytes.Length);
            }
        }

        public static WavAudioInfo WavInfo(string filename)
        {
            using (var reader = new WaveFileReader(filename))
            {
                return new WavAudioInfo
                {
                    Samplerate = reader.WaveFormat.SampleRate,
                    Channels = reader.WaveFormat.Channels
                };
            }
        }
    }
}
