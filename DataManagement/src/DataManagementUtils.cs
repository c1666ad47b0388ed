/*
 * Holds shared folder, column and file names, along with the results of fetching a project's data
 * from the server. DownloadPropertiesData builds a project token from ConfigueData.ProjectIndex
 * and Settings.Instance, then saves property sets to a file. It downloads journal CSVs and shared
 * parameter files for the requested creation tasks, filling the static S_ lists and ConfigueData's
 * paths. It also keeps the creation task list, which GetCreationTaskNameByCsvFile later uses to
 * map a file name back to its task name. That method therefore returns an empty string until a
 * download has run.
 */
using GlassHouseClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DataManagement
{
    public class DataManagementUtils
    {
        /// <summary>
        /// Root folder for downloads and defaults under the user's local application data;
        /// ConfigueData's field initializers read it, so changing it later does not move those
        /// defaults.
        /// </summary>
        public static string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytemexResidential");

        public static readonly string TypeHeader = "TypeName";
        public static readonly string SkeletonFileName = "SkeletonFileName";
        public static string BIMObjectName = "BimObjectName";
        public static readonly string BIMObjectName_new = "GH_PRODUCTION_BimObjectName";

        public static readonly string MaterialSetName = "GH_LayeredStructure";       

        public static readonly string GlasshouseGUID = "GlassHouseJournalGUID";

        public static readonly string TypedataCsvFileName = "typedata.csv";
        public static readonly string TempCsvFileName = "tempData.csv";
        public static readonly string TempPropertyCsvFileName = "tempPropertyData.csv";
        public static readonly string TempZipFileName = "tempzip.zip";
        public static readonly string TempZipFolderName = "tempzipFolder";

        public static readonly string FamilyType_ToBeDeleted = "GH_skeleton_default";
        /// <summary>
        /// Takes the text between "---" and the next underscore as a task id and returns the name
        /// of the matching task. For example, "task_journal---42_a.csv" yields id 42. Returns an
        /// empty string when no tasks are loaded, but null when the marker is absent or no task has
        /// that id.
        /// </summary>
        public static string GetCreationTaskNameByCsvFile(string csvFile)
        {
            if(creationTask_set == null)
            {
                return String.Empty;
            }
            string name_ret = null;
            int markerIndex = csvFile.IndexOf("---");
            if(markerIndex != -1)
            {
                // Adding 3 skips past the marker itself.
                string idText = csvFile.Substring(markerIndex + 3);
                int underscoreIndex = idText.IndexOf('_');
                idText = idText.Substring(0, underscoreIndex);
                // Text that is not a whole number makes Convert.ToInt32 throw a FormatException,
                // which the method does not catch.
                int id = Convert.ToInt32(idText);
                foreach(var t in creationTask_set)
                {
                    if(t.id == id)
                    {
                        name_ret = t.name;
                        break;
                    }
                }
            }
            return name_ret;
        }

        /// <summary>
        /// Filled by DownloadPropertiesData in task order. S_VersionNameList gets one entry per
        /// version, so its indices need not line up with the journal or shared parameter lists.
        /// </summary>
        public static List<string> S_JournalFileList = new List<string>();
        public static List<string> S_VersionNameList = new List<string>();
        public static List<string> S_SPFileList = new List<string>();

        public static string S_currentVersion = String.Empty;
        public static Property_setsWrapper property_sets = null;
        /// <summary>
        /// Set from client.creationTasks during DownloadPropertiesData and read by
        /// GetCreationTaskNameByCsvFile.
        /// </summary>
        private static List<CreationTask> creationTask_set = null;
        /// <summary>
        /// Only creation tasks whose name is a key in tasks are processed. Returns -2 when
        /// ProjectIndex is out of range and 0 on success; any exception propagates to the caller.
        /// </summary>
        public static int DownloadPropertiesData(Dictionary<string, string> tasks)
        {
            int ret = -1;
            if(ConfigueData.ProjectIndex < 0 || ConfigueData.ProjectIndex >= Settings.Instance.ProjectInfos.Count)
            {
                return -2;
            }
            try
            {
                var projectInfo = Settings.Instance.ProjectInfos[ConfigueData.ProjectIndex];
                var projectToken = new Token.ProjectToken()
                {
                    Token = Settings.Instance.ApiKey,
                    ProjectId = projectInfo.id,
                };
                GlassHouseClientServiceClient client = new GlassHouseClientServiceClient(
                    new ServiceParam(Settings.Instance.Server, Settings.Instance.ApiVersion),
                    true);

                property_sets = client.GetPropertySetsObject(projectToken);

                var propertiesInfos = client.GetPropertySets(projectToken);
                // The property sets text is saved in baseDir as <ProjectName>_properties.dat, and
                // PropertiesFilePath is pointed at that file.
                ConfigueData.PropertiesFilePath = Path.Combine(baseDir, $"{ConfigueData.ProjectName}_properties.dat");
                File.WriteAllText(ConfigueData.PropertiesFilePath, propertiesInfos, Encoding.UTF8);

                int taskCount = client.getCreationTasks(projectToken);
                // A zero or negative count is only logged; processing continues with whatever
                // client.creationTasks holds.
                if(taskCount <= 0)
                {
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA",
                        "getCreationTasks: failed.");
                }
                creationTask_set = client.creationTasks;
                string journalPrefix = "task_journal";

                // The lists are cleared on each call, so entries from an earlier project do not
                // carry over.
                S_JournalFileList.Clear();
                S_VersionNameList.Clear();
                S_SPFileList.Clear();
                foreach(var task in client.creationTasks)
                {
                    string outPath;
                    if(!tasks.TryGetValue(task.name, out outPath))
                    {
                        continue;
                    }
                    else
                    {
                        foreach(var version in task.versions)
                        {
                            string versionName = string.Empty;
                            // Parts are joined as name_lang, or just name when lang is empty, each
                            // followed by '-'. For example, parts (Wall, en) and (Door, no lang)
                            // give "Wall_en-Door-", which becomes "Wall_en-Door" after the
                            // trailing dash is trimmed.
                            foreach(var versionPart in version)
                            {
                                if(!string.IsNullOrEmpty(versionPart.lang))
                                {
                                    versionName += versionPart.name + "_" + versionPart.lang + "-";
                                }
                                else
                                {
                                    versionName += versionPart.name + "-";
                                }
                            }
                            versionName = versionName.Substring(0, versionName.Length - 1);
                            S_VersionNameList.Add(versionName);
                        }

                        S_JournalFileList.AddRange(client.downloadCsvByCreationTask(task, baseDir, journalPrefix, projectToken));
                        S_SPFileList.AddRange(client.downloadSharedParametersFileByCreationTask(task, baseDir, projectToken));
                        
                    }
                   
                }
                // The first downloaded journal becomes the active journal path; when none were
                // downloaded, the project's entry infos are written to <ProjectName>_journal.csv
                // and used instead.
                if(S_JournalFileList != null && S_JournalFileList.Count > 0)
                {
                    ConfigueData.JournalFileNameFilePath = S_JournalFileList[0];
                }
                else
                {
                    var entryInfo = client.GetEntryInfos(projectToken);
                    ConfigueData.JournalFileNameFilePath = Path.Combine(baseDir, $"{ConfigueData.ProjectName}_journal.csv");
                    File.WriteAllText(ConfigueData.JournalFileNameFilePath, entryInfo, Encoding.UTF8);
                }
                ret = 0;
            }
            catch (Exception ex)
            {                
                // Callers receive the exception rather than a return code, and the S_ lists may be
                // partly filled at that point.
                throw ex;
            }
            return ret;
        }

    }
}
