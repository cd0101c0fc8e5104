using System;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using AudioTools;
using AudioViewer;
using Plugin.FileRename;
using SnooperPlugin.Interface;
using WcfProvider;

namespace Example
{
    /// <summary>
    /// The libraries' caller and the plug-in's host, one section each:
    ///   audio INPUT OUTPUT      load, clean up, save and play a .wav or .mp3
    ///   wcf PORT                host the remote service and talk to it as a client
    ///   plugin configure        show the FileRename dialog
    ///   plugin rename FILE      hand a finished recording to FileRename
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : "")
            {
                case "audio" when args.Length == 3: Audio(args[1], args[2]); return 0;
                case "wcf" when args.Length == 2: Wcf(int.Parse(args[1])); return 0;
                case "plugin" when args.Length >= 2: Plugin(args[1], args.Length > 2 ? args[2] : null); return 0;
            }
            Console.Error.WriteLine("usage: Example audio INPUT OUTPUT | wcf PORT | plugin configure | plugin rename FILE");
            return 2;
        }

        static void Audio(string input, string output)
        {
            var audio = new AudioHelper(input);
            int channels = audio.IsMono ? 1 : 2;
            var range = new MinMxPoint { Min = audio.PcmData.Min(), Max = audio.PcmData.Max() };
            Console.WriteLine("{0}: {1} Hz, {2} channel(s), samples {3} to {4}", input, audio.SampleRate, channels, range.Min, range.Max);

            Console.WriteLine("DC offset removed: {0}", audio.RemoveDcOffset());
            audio.TrimSilence(-40, 500, 100);
            audio.Normalize(0.9f);
            if (output.ToLower().EndsWith(".mp3"))
            {
                int bitrate = audio.IsMp3 ? AudioHelper.MP3Info(input).MP3BitRate : 128000;
                AudioHelper.SaveToMp3(output, new Mp3AudioInfo { Samplerate = audio.SampleRate, Channels = channels, MP3BitRate = bitrate }, audio.PcmData);
            }
            else
            {
                AudioHelper.SaveToWav(output, new WavAudioInfo { Samplerate = audio.SampleRate, Channels = channels }, audio.PcmData);
            }
            Console.WriteLine("saved {0}", output);

            var stopped = new ManualResetEvent(false);
            using (var player = new PcmPlayer(audio.PcmData, audio.SampleRate, channels))
            {
                player.OnCurrentPosition += position => Console.WriteLine("position {0} bytes", position);
                player.OnPlaybackStopped += () => stopped.Set();
                player.Play();
                stopped.WaitOne();
            }
            Console.WriteLine("playback stopped");
        }

        class ConsoleHost : ILogHandler, ICommandHandler
        {
            public void Log(string type, string message) { Console.WriteLine("[{0}] {1}", type, message); }
            public string Execute(string command) { return "done: " + command; }
        }

        class PrintingCallback : ICallback
        {
            public void SnooperEvent(string eventType, string eventInfo) { Console.WriteLine("client got event {0}: {1}", eventType, eventInfo); }
            public void PcmData(int[] data, int rms) { Console.WriteLine("client got {0} PCM values, rms {1}", data.Length, rms); }
        }

        static void Wcf(int port)
        {
            var host = new ConsoleHost();
            SnooperWcfHost.Instance.StartWcfService(port, false, host, 20, host);

            var binding = new NetTcpBinding(SecurityMode.None);
            var address = new EndpointAddress(string.Format("net.tcp://localhost:{0}/SnooperService", port));
            var factory = new DuplexChannelFactory<IProvider>(new InstanceContext(new PrintingCallback()), binding, address);
            IProvider client = factory.CreateChannel();
            client.Subscribe("all");
            Console.WriteLine("command answer: {0}", client.Command("status"));
            SnooperWcfHost.Instance.BrodcastEventInfo("RECORDING", "started");
            SnooperWcfHost.Instance.BrodcastPcmData(new[] { 1, -2, 3 }, 2);
            Thread.Sleep(500);
            client.UnSubscribe("all");
            // Mono: a duplex client's Close() hangs, so the client is aborted.
            ((ICommunicationObject)client).Abort();
            factory.Abort();
            SnooperWcfHost.Instance.StopWcfService();
        }

        static void Plugin(string action, string file)
        {
            StandardPlugin plugin = new FileRename();
            ProgInfo info = plugin.Info();
            Console.WriteLine("{0} {1}: {2}", info.Name, info.Version, info.Description);
            if (action == "configure")
            {
                plugin.Configure();
            }
            else if (action == "rename" && file != null)
            {
                plugin.RecordingDone(ref file, false);
                Console.WriteLine("final name: {0}", file);
            }
        }
    }
}
