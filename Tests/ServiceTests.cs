using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Maintenance;
using ServiceExecuter;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Log = Path.Combine(Here, "snpr.log");

        static bool LogSays(string text)
        {
            return Until(() => File.Exists(Log) && File.ReadAllText(Log).Contains(text));
        }

        [Fact]
        public void ServiceStartsTheProgramAndClosesItThroughThePipe()
        {
            File.Delete(Log);
            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");
            Process.Start("mono-service", string.Format("-l:{0} {1}", lockFile, Path.Combine(Here, "ServiceExecuter.exe"))).WaitForExit();
            Assert.True(LogSays("[INFO] snpr listening on pipe SnooperProPipe"));

            StopService(lockFile);
            Assert.True(LogSays("[INFO] snpr read from pipe: close"));
            Assert.True(LogSays("[INFO] snpr closed"));
        }

        [Fact]
        public void ProgramIsEndedWhenItDoesNotListenOnThePipe()
        {
            // In place of snpr.exe, a program that never opens the pipe
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            File.Copy(Path.Combine(Here, "ServiceExecuter.exe"), Path.Combine(dir, "ServiceExecuter.exe"));
            string pidFile = Path.Combine(dir, "pid");
            File.WriteAllText(Path.Combine(dir, "snpr.exe"), "#!/bin/sh\necho $$ > " + pidFile + "\nexec sleep 60\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "snpr.exe")).WaitForExit();
            string lockFile = Path.Combine(dir, "service.lock");
            Process.Start("mono-service", string.Format("-l:{0} {1}", lockFile, Path.Combine(dir, "ServiceExecuter.exe"))).WaitForExit();
            Assert.True(Until(() => File.Exists(pidFile) && File.ReadAllText(pidFile).EndsWith("\n")));
            string stat = "/proc/" + File.ReadAllText(pidFile).Trim() + "/stat";

            StopService(lockFile);
            // Gone, or a zombie (state Z) not yet reaped
            Assert.True(Until(() => !File.Exists(stat) || File.ReadAllText(stat).Contains(") Z ")));
            Directory.Delete(dir, true);
        }

        // mono-service dies on SIGTERM without calling OnStop until its handler is in place
        static void StopService(string lockFile)
        {
            Assert.True(Until(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != ""));
            string pid = File.ReadAllText(lockFile).Trim();
            Assert.True(Until(() => (Convert.ToInt64(File.ReadLines("/proc/" + pid + "/status").First(l => l.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 1 << 14) != 0));
            Process.Start("kill", "-TERM " + pid).WaitForExit();
        }

        static bool Until(Func<bool> done)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(200))
                if (done()) return true;
            return false;
        }

        [Fact]
        public void InstallerAccountGetsLocalDomainWhenItHasNone()
        {
            var ini = new IniFile(Path.Combine(Here, "snpr.ini"));
            ini.Write("SERVICE", "Username", "recorder");
            ini.Write("SERVICE", "Password", "secret");
            var process = new MyServiceInstaller().Installers.OfType<ServiceProcessInstaller>().Single();
            Assert.Equal(@".\recorder", process.Username);
            Assert.Equal("secret", process.Password);

            ini.Write("SERVICE", "Username", @"OFFICE\recorder");
            Assert.Equal(@"OFFICE\recorder", new MyServiceInstaller().Installers.OfType<ServiceProcessInstaller>().Single().Username);
        }
    }
}
