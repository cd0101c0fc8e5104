using System.IO;

namespace Maintenance
{
    /// <summary>
    /// Fills the variables of a name pattern from a recording's full path
    /// </summary>
    public static class ExpandVariable
    {
        /// <summary>
        /// %FILENAME% (name without extension), %EXTENSION% (with its dot), and %DATE% (yyyy-MM-dd)
        /// and %TIME% (HHmmss) of the file's last write time
        /// </summary>
        public static string Expand(string pattern, string filename)
        {
            var written = File.GetLastWriteTime(filename);
            return pattern
                .Replace("%FILENAME%", Path.GetFileNameWithoutExtension(filename))
                .Replace("%EXTENSION%", Path.GetExtension(filename))
                .Replace("%DATE%", written.ToString("yyyy-MM-dd"))
                .Replace("%TIME%", written.ToString("HHmmss"));
        }
    }
}
