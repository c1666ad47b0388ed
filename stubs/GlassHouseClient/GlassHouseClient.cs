// Stand-in for the GlassHouse service client: instead of calling the service over the network it
// reads the service's data from a folder, <Server>/<ApiVersion>/<ProjectId>/ (see DESIGN.md).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace GlassHouseClient
{
    public class ServiceParam
    {
        public string Server { get; }
        public string ApiVersion { get; }

        public ServiceParam(string server, string apiVersion)
        {
            Server = server;
            ApiVersion = apiVersion;
        }
    }

    public static class Token
    {
        public class ProjectToken
        {
            public string Token { get; set; }
            public int ProjectId { get; set; }
        }
    }

    /// <summary>What property_sets.json holds: {"property_sets": [...]}, kept as plain JSON.</summary>
    public class Property_setsWrapper
    {
        public JsonElement property_sets { get; set; }
    }

    public class CreationTask
    {
        public int id { get; set; }
        public string name { get; set; }
        public List<List<CreationTaskVersionPart>> versions { get; set; } = new List<List<CreationTaskVersionPart>>();
    }

    public class CreationTaskVersionPart
    {
        public string name { get; set; }
        public string lang { get; set; }
    }

    public class GlassHouseClientServiceClient
    {
        readonly ServiceParam param;

        public List<CreationTask> creationTasks { get; private set; } = new List<CreationTask>();

        /// <param name="_">A flag of the service client; it means nothing for a folder.</param>
        public GlassHouseClientServiceClient(ServiceParam param, bool _)
        {
            this.param = param;
        }

        string ProjectDir(Token.ProjectToken pt) =>
            Path.Combine(param.Server, param.ApiVersion, pt.ProjectId.ToString());

        string TaskFile(CreationTask task, Token.ProjectToken pt, string file) =>
            Path.Combine(ProjectDir(pt), "tasks", task.id.ToString(), file);

        public string GetPropertySets(Token.ProjectToken pt) =>
            File.ReadAllText(Path.Combine(ProjectDir(pt), "property_sets.json"));

        public Property_setsWrapper GetPropertySetsObject(Token.ProjectToken pt) =>
            JsonSerializer.Deserialize<Property_setsWrapper>(GetPropertySets(pt));

        public string GetEntryInfos(Token.ProjectToken pt) =>
            File.ReadAllText(Path.Combine(ProjectDir(pt), "entry_infos.csv"));

        /// <summary>Reads creation_tasks.json into creationTasks; returns how many it read (0 without the file).</summary>
        public int getCreationTasks(Token.ProjectToken pt)
        {
            string path = Path.Combine(ProjectDir(pt), "creation_tasks.json");
            creationTasks = File.Exists(path)
                ? JsonSerializer.Deserialize<List<CreationTask>>(File.ReadAllText(path)) ?? new List<CreationTask>()
                : new List<CreationTask>();
            return creationTasks.Count;
        }

        /// <summary>Writes the task's journal as dir/prefix---id_name.csv; none when the task has no journal.</summary>
        public List<string> downloadCsvByCreationTask(CreationTask task, string dir, string prefix, Token.ProjectToken pt)
        {
            string safeName = string.Join("_", (task.name ?? "").Split(Path.GetInvalidFileNameChars()));
            return Copy(TaskFile(task, pt, "journal.csv"), dir, $"{prefix}---{task.id}_{safeName}.csv");
        }

        /// <summary>Writes the task's shared parameter file as dir/id_shared_parameters.txt; none without one.</summary>
        public List<string> downloadSharedParametersFileByCreationTask(CreationTask task, string dir, Token.ProjectToken pt) =>
            Copy(TaskFile(task, pt, "shared_parameters.txt"), dir, $"{task.id}_shared_parameters.txt");

        static List<string> Copy(string source, string dir, string fileName)
        {
            if(!File.Exists(source))
            {
                return new List<string>();
            }
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, fileName);
            File.Copy(source, target, true);
            return new List<string> { target };
        }
    }
}
