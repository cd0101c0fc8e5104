using System.Configuration.Install;

namespace ServiceExecuter
{
    /// <summary>
    /// RunInstaller(true) lets InstallHelper find and run this installer.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class MyServiceInstaller : Installer
    {
        System.ServiceProcess.ServiceInstaller serviceInstaller;
        System.ServiceProcess.ServiceProcessInstaller processInstaller;

        public MyServiceInstaller()
        {
            var settings = new ServiceHandler.Settings();
            string username = settings.Username;
            string password = settings.Password;
            // A name with no domain gets ".\" so it is taken as an account on the local machine.
            if(!username.Contains("\\"))
            {
                username = ".\\" + username;
            }

            processInstaller = new System.ServiceProcess.ServiceProcessInstaller();

            // Runs under the configured user, so the password must be valid when installing.
            processInstaller.Account = System.ServiceProcess.ServiceAccount.User;
            processInstaller.Username = username;
            processInstaller.Password = password;
            
            serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            serviceInstaller.ServiceName = "SnooperProService";
            serviceInstaller.DisplayName = "Snooper Professional";
            serviceInstaller.Description = "Snooper Professional";
            // Starts with Windows without anyone logging on.
            serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            Installers.Add(processInstaller);
            Installers.Add(serviceInstaller);
        }

        void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        void processInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }



    }



}
