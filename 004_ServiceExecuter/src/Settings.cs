using Maintenance;

namespace ServiceHandler
{
    /// <summary>
    /// The account the service is installed to run under
    /// </summary>
    class Settings : BaseSettings
    {
        public string Username
        {
            get
            {
                return IniFile.ReadString("SERVICE", "Username", @"");
            }
        }

        public string Password
        {
            get
            {
                return IniFile.ReadString("SERVICE", "Password", @"");
            }
        }
    }
}
