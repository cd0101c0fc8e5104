namespace SnooperPlugin.Interface
{
    /// <summary>
    /// Base class the recording program loads its plug-ins through
    /// </summary>
    public abstract class StandardPlugin
    {
        /// <summary>
        /// Return information about the plugin
        /// </summary>
        public abstract ProgInfo Info();

        /// <summary>
        /// Show the plugin's configuration; a plugin without settings shows nothing
        /// </summary>
        public virtual void Configure()
        {
        }

        /// <summary>
        /// Called when a recording is complete; a plugin may hand a new name back through finalFilename
        /// </summary>
        public virtual void RecordingDone(ref string finalFilename, bool discarded)
        {
        }
    }
}
