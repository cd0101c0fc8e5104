using System;
using System.IO;

namespace Maintenance
{
    /// <summary>
    /// Base for settings classes: the program's settings file, snpr.ini beside the running program
    /// </summary>
    public class BaseSettings
    {
        protected IniFile IniFile { get; private set; }

        public BaseSettings()
        {
            IniFile = new IniFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snpr.ini"));
        }
    }
}
