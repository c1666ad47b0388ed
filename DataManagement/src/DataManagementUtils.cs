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
        /// Expects a name such as "x---42_y.csv" and returns the name of task 42; returns empty
        /// before any tasks are loaded and null when there is no "---" or no match.
        /// </summary>
        public static string GetCreationTaskNameByCsvFile(string csvFile)
        {
            if(creationTask_set == null)
            {
                return String.Empty;
            }
            string name_ret = null;
            int i1 = csvFile.IndexOf("---");
            if(i1 != -1)
            {
                string s1 = csvFile.Substring(i1 + 3);
                // A name with "---" but no later underscore makes Substring throw, and non-numeric
                // text before it makes Convert.ToInt32 throw.
                int i2 = s1.IndexOf('_');
                s1 = s1.Substring(0, i2);
                int id = Convert.ToInt32(s1);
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

        public static List<string> S_JournalFileList = new List<string>();
        public static List<string> S_VersionNameList = new List<string>();
        public static List<string> S_SPFileList = new List<string>();

        public static string S_currentVersion = String.Empty;
        public static Property_setsWrapper property_sets = null;
        private static List<CreationTask> creationTask_set = null;
        /// <summary>
        /// Returns -2 for an out-of-range project index and 0 on success; any service or file error
        /// is rethrown to the caller.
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
                var pi = Settings.Instance.ProjectInfos[ConfigueData.ProjectIndex];
                var pt = new Token.ProjectToken()
                {
                    Token = Settings.Instance.ApiKey,
                    ProjectId = pi.id,
                };
                GlassHouseClientServiceClient cl = new GlassHouseClientServiceClient(
                    new ServiceParam(Settings.Instance.Server, Settings.Instance.ApiVersion),
                    true);

                property_sets = cl.GetPropertySetsObject(pt);

                var propertiesInfos = cl.GetPropertySets(pt);
                // The properties file name comes from ProjectName, so two projects with the same
                // name overwrite each other's file.
                ConfigueData.PropertiesFilePath = Path.Combine(baseDir, $"{ConfigueData.ProjectName}_properties.dat");
                File.WriteAllText(ConfigueData.PropertiesFilePath, propertiesInfos, Encoding.UTF8);

                int ret1 = cl.getCreationTasks(pt);
                // A failed task fetch is only logged; processing goes on with whatever
                // creationTasks the client holds.
                if(ret1 <= 0)
                {
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA",
                        "getCreationTasks: failed.");
                }
                creationTask_set = cl.creationTasks;
                string s1 = "task_journal";

                // The three lists are rebuilt on each call, so they only describe the tasks named
                // in the current request.
                S_JournalFileList.Clear();
                S_VersionNameList.Clear();
                S_SPFileList.Clear();
                foreach(var r1 in cl.creationTasks)
                {
                    string outPath1;
                    // Only tasks whose name is a key in the dictionary are downloaded; the mapped
                    // value itself is not used here.
                    if(!tasks.TryGetValue(r1.name, out outPath1))
                    {
                        continue;
                    }
                    else
                    {
                        foreach(var r2 in r1.versions)
                        {
                            string versionStr1 = string.Empty;
                            foreach(var p1 in r2)
                            {
                                if(!string.IsNullOrEmpty(p1.lang))
                                {
                                    versionStr1 += p1.name + "_" + p1.lang + "-";
                                }
                                else
                                {
                                    versionStr1 += p1.name + "-";
                                }
                            }
                            // Drops the trailing "-"; a version with no entries leaves an empty
                            // string, and Substring then throws.
                            versionStr1 = versionStr1.Substring(0, versionStr1.Length - 1);
                            S_VersionNameList.Add(versionStr1);
                        }

                        S_JournalFileList.AddRange(cl.downloadCsvByCreationTask(r1, baseDir, s1, pt));
                        S_SPFileList.AddRange(cl.downloadSharedParametersFileByCreationTask(r1, baseDir, pt));
                        
                    }
                   
                }
                // The first downloaded journal becomes the active one; with none, the project's
                // entry info is written as a fallback journal CSV.
                if(S_JournalFileList != null && S_JournalFileList.Count > 0)
                {
                    ConfigueData.JournalFileNameFilePath = S_JournalFileList[0];
                }
                else
                {
                    var entryInfo = cl.GetEntryInfos(pt);
                    ConfigueData.JournalFileNameFilePath = Path.Combine(baseDir, $"{ConfigueData.ProjectName}_journal.csv");
                    File.WriteAllText(ConfigueData.JournalFileNameFilePath, entryInfo, Encoding.UTF8);
                }
                ret = 0;
            }
            catch (Exception ex)
            {                
                // Rethrowing this way resets the stack trace to this method.
                throw ex;
            }
            return ret;
        }

    }
}
