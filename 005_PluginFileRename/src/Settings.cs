/*
 * Stores the plugin's two settings, the filename pattern and the overwrite flag, under the
 * "FILERENAME" ini section.
 */
using System.Windows.Forms;

using Maintenance;

namespace Plugin.FileRename
{
    class Settings : BaseSettings
    {
        public string NewFilename
        {
            get
            {
                // An unsaved pattern reads as empty, and RecordingDone then skips the rename.
                return IniFile.ReadString("FILERENAME", "NewFilename", @"");
            }
            set
            {
                IniFile.Write("FILERENAME", "NewFilename", value);
            }
        }

        public bool OverWrite
        {
            get
            {
                // Overwriting stays off until it is saved as true.
                return IniFile.ReadBoolean("FILERENAME", "OverWrite", false);
            }
            set
            {
                IniFile.Write("FILERENAME", "OverWrite", value);
            }
        }
    }
}
