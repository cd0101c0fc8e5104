// Stand-in for snpr.exe, the recording program that ServiceExecuter starts; that program is not
// part of this project. Started with --service it listens on the pipe SnooperProPipe, logs each
// message it reads through Maintenance.LogManager, and exits when it reads "close".
using System.IO;
using System.IO.Pipes;
using Maintenance;

namespace snpr
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "--service")
                return 2;
            LogManager.Instance.LogMessage("INFO", "snpr started as a service");
            string message;
            do
            {
                using (var pipe = new NamedPipeServerStream("SnooperProPipe", PipeDirection.In))
                {
                    LogManager.Instance.LogMessage("INFO", "snpr listening on pipe SnooperProPipe");
                    pipe.WaitForConnection();
                    // A message ends when the client closes its end of the pipe.
                    message = new StreamReader(pipe).ReadToEnd();
                }
                LogManager.Instance.LogMessage("INFO", "snpr read from pipe: " + message);
            } while (message != "close");
            LogManager.Instance.LogMessage("INFO", "snpr closed");
            return 0;
        }
    }
}
