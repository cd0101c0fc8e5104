namespace SnooperPlugin.Interface
{
    /// <summary>
    /// Information a plugin gives about itself
    /// </summary>
    public class ProgInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
    }
}
