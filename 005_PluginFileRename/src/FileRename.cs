/*
 * Renames a finished recording according to a saved filename pattern. Info reports the plugin's
 * name and description, with the version taken from the running assembly, and Configure opens the
 * settings dialog. RecordingDone runs once a recording is complete. For a kept file that still
 * exists, it reads the pattern from Settings and expands it against the recording's path. It then
 * moves the file into the same directory under the new name and writes the new path back through
 * the ref parameter. An existing file at the target is replaced only when OverWrite is set.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using SnooperPlugin.Interface;
using Maintenance;

namespace Plugin.FileRename
{
    /// <summary>
    /// FileRename plugin
    /// </summary>
    public class FileRename : StandardPlugin
    {
        /// <summary>
        /// Return information about the plugin
        /// </summary>
        /// <returns>Information about the plugin</returns>
        public override ProgInfo Info()
        {
            return new ProgInfo
            {
                Description = "Renames a recording",
                Name = "File rename",
                Version = Assembly.GetExecutingAssembly().GetName().Version.ToString()
            };
        }

        /// <summary>
        /// Configure method to display configuration dialog
        /// </summary>
        public override void Configure()
        {
            frmConfigure frmConfigure = new frmConfigure();
            frmConfigure.ShowDialog();
        }

        /// <summary>
        /// Called from Snooper when the file is complete
        /// </summary>
        public override void RecordingDone(ref string finalFilename, bool discarded)
        {
            // The base handler runs first, while the file still has its original name.
            base.RecordingDone(ref finalFilename, discarded);
            if (discarded == false)
            {
                if (File.Exists(finalFilename))
                {
                    string dir = System.IO.Path.GetDirectoryName(finalFilename);

                    Settings settings = new Settings();
                    string newFilename = settings.NewFilename;
                    // The expanded name is joined to the recording's own directory, so the file
                    // stays in its folder unless the expansion yields a rooted path, which
                    // Path.Combine returns unchanged.
                    newFilename = Maintenance.ExpandVariable.Expand(newFilename, finalFilename);
                    // Without a pattern (none saved) the recording keeps its name.
                    if (newFilename == "") return;
                    // For example, dir "C:\rec" and an expanded name "show.mp3" give
                    // "C:\rec\show.mp3".
                    newFilename = Path.Combine(dir, newFilename);
                    if (File.Exists(newFilename))
                    {
                        // A target that is the recording itself is never deleted.
                        if (settings.OverWrite && newFilename != finalFilename)
                        {
                            // The old target is deleted first because File.Move fails when the
                            // destination already exists.
                            File.Delete(newFilename);
                            File.Move(finalFilename, newFilename);
                            LogManager.Instance.LogMessage("INFO", string.Format("[Plugin.FileRename] File {0} renamed to {1}", finalFilename, newFilename));
                            // Writing back through ref lets the caller go on with the renamed
                            // file.
                            finalFilename = newFilename;
                        }
                        else
                        {
                            // The recording keeps its old name here, and finalFilename is left
                            // unchanged.
                            LogManager.Instance.LogMessage("WARNING", string.Format("[Plugin.FileRename] File already exist {0}", newFilename));

                        }
                    }
                    else
                    {
                        File.Move(finalFilename, newFilename);
                        LogManager.Instance.LogMessage("INFO", string.Format("[Plugin.FileRename] File {0} renamed to {1}", finalFilename, newFilename));
                        finalFilename = newFilename;
                    }
                }
            }
        }
    }
}
