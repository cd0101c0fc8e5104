using System.Configuration.Install;
using System;
using System.ServiceProcess;

namespace ServiceExecuter
{
    static class Program
    {
        static void Main(string[] args)
        {
            // Started from a console, the arguments install or uninstall; started by the service
            // control manager, the service runs.
            if (Environment.UserInteractive)
            {
                // Arguments are joined with no separator, so only a lone "--install" or
                // "--uninstall" matches; anything else exits with 0.
                string parameter = string.Concat(args);
                try
                {
                    switch (parameter)
                    {
                        case "--install":

                            ManagedInstallerClass.InstallHelper(new string[] { System.Reflection.Assembly.GetExecutingAssembly().Location });

                            break;
                        case "--uninstall":
                            try
                            {
                                ManagedInstallerClass.InstallHelper(new string[] { "/u", System.Reflection.Assembly.GetExecutingAssembly().Location });
                            }
                            catch
                            {
                                // Exit codes: 0 done or nothing to do, 1 install failed, 2
                                // uninstall failed.
                                Environment.Exit(2);
                            }
                            break;
                    }

                    Environment.Exit(0);
                }
                catch
                {
                    Environment.Exit(1);
                }
            }
            else
            {
                // Otherwise load the service normally.
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new SnooperProService() };
                ServiceBase.Run(ServicesToRun);
            }
        }
        
    }
}
