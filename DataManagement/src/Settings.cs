using System.Collections.Generic;

namespace DataManagement
{
    /// <summary>
    /// The project's own settings of the GlassHouse service. Its caller fills it; nothing here loads it.
    /// </summary>
    public class Settings
    {
        public static Settings Instance { get; set; } = new Settings();

        /// <summary>Where the service is; the GlassHouse stand-in takes it as a folder.</summary>
        public string Server { get; set; }
        public string ApiKey { get; set; }
        public string ApiVersion { get; set; }
        public List<ProjectInfo> ProjectInfos { get; set; } = new List<ProjectInfo>();

        public class ProjectInfo
        {
            public int id { get; set; }
        }
    }
}
