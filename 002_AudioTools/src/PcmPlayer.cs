/*
 * Plays an in-memory array of 16-bit samples on a wave output device and reports progress through
 * events. The constructor turns the samples into little-endian bytes, wraps them in a stream and
 * initializes WaveOut. A 50 ms timer runs only while playback runs and raises OnCurrentPosition.
 * Play, Pause, Resume and Stop change the device state and the timer together. OnPlaybackStopped
 * is forwarded from WaveOut's PlaybackStopped event.
 */
using System;
using NAudio.Wave;
using System.IO;
using System.Timers;
using NAudio.Wave.SampleProviders;
using System.Threading;

namespace AudioTools
{
    public enum PlaybackStatus
    {
        Playing,
        Paused,
        Stopped
    }

    public enum StoppedCause
    {
        Manual,
        EndOfWav
    }


    public class PcmPlayer : IDisposable
    {
        public PcmPlayer(short[] data, int sampleRate, int channels)
        {
            if (waveOut != null) waveOut.Stop();
            // This constructor gives 16-bit PCM, matching the bytes from GetBytesFromShort.
            WaveFormat format = new WaveFormat(sampleRate, channels);
            byte[] bytes = AudioHelper.GetBytesFromShort(data);

            provider = new RawSourceWaveStream(new MemoryStream(bytes), format);
            waveOut = new WaveOut();
            waveOut.PlaybackStopped += waveOut_PlaybackStopped;
            waveOut.Init(provider);
            timer = new System.Timers.Timer() { Interval = 50 };
            timer.Elapsed += timer_Elapsed;
        }

        /// <summary>
        /// System.Timers raises Elapsed on a thread-pool thread, so OnCurrentPosition handlers do
        /// not run on the UI thread.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (OnCurrentPosition != null) OnCurrentPosition(GetPosition());
        }

        private void waveOut_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            // This fires both for Stop() and for reaching the end of the data. It also fires after
            // an error, which arrives in e.Exception. Position updates end with it.
            timer.Enabled = false;
            if (OnPlaybackStopped != null) OnPlaybackStopped();
        }


        public PlaybackStatus Status
        {
            get
            {
                // Maps NAudio's state one-to-one; the default branch treats any other value as
                // stopped.
                switch (waveOut.PlaybackState)
                {
                    case PlaybackState.Paused:
                        return PlaybackStatus.Paused;
                    case PlaybackState.Playing:
                        return PlaybackStatus.Playing;
                    case PlaybackState.Stopped:
                        return PlaybackStatus.Stopped;
                    default:
                        return PlaybackStatus.Stopped;
                }
            }
        }

        public void Play()
        {
            // A paused player continues from where it paused; a playing one is left alone.
            if (waveOut.PlaybackState == PlaybackState.Paused)
            {
                Resume();
                return;
            }
            if (waveOut.PlaybackState == PlaybackState.Stopped)
            {
                // A stopped player, by Stop or at the end of the data, plays again from the start.
                provider.Position = 0;
                waveOut.Play();
                timer.Enabled = true;
            }
        }

        /// <summary>
        /// Acts as a toggle: called while paused, it resumes.
        /// </summary>
        public void Pause()
        {
            if (waveOut.PlaybackState == PlaybackState.Playing)
            {
                waveOut.Pause();
                timer.Enabled = false;
                return;
            }
            if (waveOut.PlaybackState == PlaybackState.Paused)
            {
                Resume();
            }
        }

        public void Resume()
        {
            waveOut.Play();
            timer.Enabled = true;
        }

        public void Stop()
        {
            // The timer stops first, so no position report follows the stop.
            timer.Enabled = false;
            waveOut.Stop();
        }

        public long GetPosition()
        {
            // WaveOut.GetPosition counts bytes, so divide by 2 × channels to get frames.
            return waveOut.GetPosition();
        }

        /// <summary>
        /// Releases the timer, stream and device; the player cannot be used afterwards.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
            provider.Dispose();
            waveOut.Dispose();
        }

        private RawSourceWaveStream provider;

        private WaveOut waveOut { get; set; }

        public event PlayerStopDelegate OnPlaybackStopped;

        public event CurrentPositionDelegate OnCurrentPosition;

        public delegate void CurrentPositionDelegate(long position);

        public delegate void PlayerStopDelegate();

        private System.Timers.Timer timer;
    }
}
