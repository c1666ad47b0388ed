/*
 * Tests DataManagementUtils.DownloadPropertiesData against a server that is only a temp folder.
 * The constructor writes the project's server files, then points the static Settings,
 * DataManagementUtils.baseDir and ConfigueData at them. Each test checks which files land in the
 * base folder and what the static lists and paths hold afterwards. Because all of this is static
 * state, the class joins the "static state" collection, whose tests xUnit runs one at a time, and
 * Dispose restores baseDir and deletes the whole temp tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace DataManagement.Tests
{
    [Collection("static state")]
    public class DownloadPropertiesDataTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder under the
        /// temp path.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "gh-" + Guid.NewGuid().ToString("N"));
        readonly string project;
        /// <summary>
        /// Kept so that Dispose can put the static base folder back for the other tests.
        /// </summary>
        readonly string oldBaseDir = DataManagementUtils.baseDir;

        public DownloadPropertiesDataTests()
        {
            // Server root/server, ApiVersion v1 and project id 7 make up this folder, which is
            // where the download finds the project's files.
            project = Path.Combine(root, "server", "v1", "7");
            Directory.CreateDirectory(project);
            // The base folder sits inside root, so the recursive delete in Dispose also removes
            // everything that was downloaded.
            Directory.CreateDirectory(DataManagementUtils.baseDir = Path.Combine(root, "base"));
            File.WriteAllText(Path.Combine(project, "property_sets.json"),
                "{\"property_sets\":[{\"name\":\"Dimensions\",\"properties\":[\"Width\"]}]}");
            // Task 42 has one version made of two parts, {v1, en} and {std, ""}. The first test
            // expects "v1_en-std": each part becomes name_lang, an empty lang drops the
            // underscore, and the parts are joined with "-".
            File.WriteAllText(Path.Combine(project, "creation_tasks.json"),
                "[{\"id\":42,\"name\":\"Windows\",\"versions\":[[{\"name\":\"v1\",\"lang\":\"en\"},{\"name\":\"std\",\"lang\":\"\"}]]}," +
                "{\"id\":43,\"name\":\"Doors\",\"versions\":[[{\"name\":\"v2\",\"lang\":\"fi\"}]]}]");
            // The second test expects this file to be copied as P_journal.csv for a task that has
            // no journal of its own.
            File.WriteAllText(Path.Combine(project, "entry_infos.csv"), "GlassHouseJournalGUID;SkeletonFileName;TypeName\ng-0;Window;W-0\n");
            Settings.Instance = new Settings { Server = Path.Combine(root, "server"), ApiVersion = "v1", ApiKey = "key" };
            Settings.Instance.ProjectInfos.Add(new Settings.ProjectInfo { id = 7 });
            // Index 0 selects the only ProjectInfo, the one with id 7; ProjectName "P" names
            // P_properties.dat and P_journal.csv.
            ConfigueData.ProjectIndex = 0;
            ConfigueData.ProjectName = "P";
        }

        public void Dispose()
        {
            DataManagementUtils.baseDir = oldBaseDir;
            Directory.Delete(root, true);
        }

        void WriteTask(int id, string file, string text)
        {
            Directory.CreateDirectory(Path.Combine(project, "tasks", id.ToString()));
            File.WriteAllText(Path.Combine(project, "tasks", id.ToString(), file), text);
        }

        /// <summary>
        /// The download reads the requested task names from the keys; the values are left empty.
        /// </summary>
        static Dictionary<string, string> Ask(string name) => new Dictionary<string, string> { { name, "" } };

        [Fact]
        public void AskedTaskIsDownloadedIntoBaseDir()
        {
            // Both tasks get a journal and a shared parameter file, but only Windows is asked for,
            // so none of the files for 43 may turn up in the base folder.
            foreach(int id in new[] { 42, 43 })
            {
                WriteTask(id, "journal.csv", $"GlassHouseJournalGUID;SkeletonFileName;TypeName\ng-{id};Window;W-{id}\n");
                WriteTask(id, "shared_parameters.txt", $"# params {id}\n");
            }

            Assert.Equal(0, DataManagementUtils.DownloadPropertiesData(Ask("Windows")));

            string journal = Path.Combine(DataManagementUtils.baseDir, "task_journal---42_Windows.csv");
            string sp = Path.Combine(DataManagementUtils.baseDir, "42_shared_parameters.txt");
            Assert.Equal(new[] { journal }, DataManagementUtils.S_JournalFileList);
            Assert.Equal(journal, ConfigueData.JournalFileNameFilePath);
            Assert.Contains("g-42", File.ReadAllText(journal));
            Assert.Equal(new[] { sp }, DataManagementUtils.S_SPFileList);
            Assert.Equal("# params 42\n", File.ReadAllText(sp));
            Assert.Equal(new[] { "v1_en-std" }, DataManagementUtils.S_VersionNameList);
            Assert.Equal(Path.Combine(DataManagementUtils.baseDir, "P_properties.dat"), ConfigueData.PropertiesFilePath);
            Assert.Contains("Dimensions", File.ReadAllText(ConfigueData.PropertiesFilePath));
            // Three files: the task journal, the shared parameter file and the properties file.
            Assert.Equal(3, Directory.GetFiles(DataManagementUtils.baseDir).Length);
            // The task name is read back from the downloaded journal's file name,
            // task_journal---42_Windows.csv.
            Assert.Equal("Windows", DataManagementUtils.GetCreationTaskNameByCsvFile(journal));
        }

        [Fact]
        public void TaskWithoutJournalGetsTheEntryInfos()
        {
            // No tasks/43 folder exists in this test, so Doors has no journal and no shared
            // parameters to download.
            Assert.Equal(0, DataManagementUtils.DownloadPropertiesData(Ask("Doors")));

            Assert.Empty(DataManagementUtils.S_JournalFileList);
            Assert.Empty(DataManagementUtils.S_SPFileList);
            Assert.Equal(Path.Combine(DataManagementUtils.baseDir, "P_journal.csv"), ConfigueData.JournalFileNameFilePath);
            Assert.Equal(File.ReadAllText(Path.Combine(project, "entry_infos.csv")),
                File.ReadAllText(ConfigueData.JournalFileNameFilePath));
        }

        [Fact]
        public void ProjectIndexOutOfRangeGivesMinusTwo()
        {
            // Settings holds a single ProjectInfo, so index 1 is out of range, which the method
            // reports as -2.
            ConfigueData.ProjectIndex = 1;
            Assert.Equal(-2, DataManagementUtils.DownloadPropertiesData(Ask("Windows")));
        }
    }
}
