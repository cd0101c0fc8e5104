using ServiceHandler;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace ServiceExecuter
{
    public class SnooperProService : ServiceBase
    {
        static Process process;
        private IContainer components;
        public SnooperProService()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Directory of this assembly, read from CodeBase as a URI and unescaped so that a path
        /// containing "%20" comes back with plain spaces.
        /// </summary>
        static string AssemblyDirectory
        {
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }
        protected override void OnStart(string[] args)
        {
            // snpr.exe must sit beside this service's own executable; a service's working
            // directory is not used to find it.
            string programPath = Path.Combine(AssemblyDirectory, "snpr.exe");
            ExecuteProgram(programPath, "--service");
        }
        protected override void OnStop()
        {
            try
            {
                CloseProgram();
            }
            catch
            { }
        }

        /// <summary>
        /// Asks the program to close over the pipe first, gives it 4 seconds to finish, then ends
        /// the process either way, also when the pipe can't be reached.
        /// </summary>
        private void CloseProgram()
        {
            try
            {
                CloseSnooper();
                Thread.Sleep(4000);
            }
            finally
            {
                process.Kill();
            }
        }

        private void CloseSnooper()
        {
            SendMessageToPipe("close");
        }
        static void SendMessageToPipe(string msg)
        {
            // Pipe on the local machine, write-only; Connect waits up to 2000 ms for the program's
            // end of the pipe before throwing.
            using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", "SnooperProPipe", PipeDirection.Out))
            {
                pipeClient.Connect(2000);
                // Sent as ASCII bytes with no terminator or length prefix; closing the stream marks
                // the end of the message.
                byte[] message = Encoding.ASCII.GetBytes(msg);
                pipeClient.Write(message, 0, message.Length);
                pipeClient.Close();
            }
        }
        private void ExecuteProgram(string filename, string args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = filename;
            startInfo.Arguments = args;
            startInfo.CreateNoWindow = false;
            // With UseShellExecute false the file is started directly, so FileName must be a full
            // path.
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardOutput = false;
            // Held in a static field so that OnStop can end the same process.
            process = new Process();
            process.StartInfo = startInfo;
            process.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "Snooper service";
        }
    }
}
