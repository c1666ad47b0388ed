/*
 * Holds the add-in's configuration as static fields and moves it between a remote XML file, a
 * local copy of that file, and the application's persisted user settings. LoadDataFromXml
 * downloads the XML when the given path has no file, then overwrites only the fields whose element
 * is present, while LoadData and SaveData copy a fixed set of fields from and back to
 * Properties.Settings.Default. JournalFileNameFilePath, MaterialFilePath, RfaSubfolderIncluded and
 * ClearFamilyContent are written by both the XML loader and LoadData, so whichever runs last
 * decides their values. Several field defaults are computed from DataManagementUtils.baseDir when
 * the type's static fields initialize.
 */
using Autodesk.Revit.UI;
using System;
using System.IO;
using System.Windows.Media.Media3D;
using System.Xml;

namespace DataManagement
{
    public class ConfigueData
    {
        /// <summary>
        /// Remote source of the configuration XML, used by DownloadAndCheckConfigXML and as the
        /// fallback download in LoadDataFromXml.
        /// </summary>
        public const string s_configXMLURL = 
            "https://configfiles.example/Sytemex/configurator/Combi/01_ExtraFiles/SytemexResidentialConfig.xml";
        /// <summary>
        /// File name under baseDir that DownloadAndCheckConfigXML writes to; LoadDataFromXml takes
        /// a caller-supplied path instead.
        /// </summary>
        public const string ConfigXMLFileName = "SytemexResidentialConfig.xml";
        /// <summary>
        /// Downloads into baseDir under the file name the commands load, and returns true whenever a
        /// local copy exists, so a failed download still succeeds if an older file is on disk.
        /// </summary>
        public static bool DownloadAndCheckConfigXML()
        {
            var configFile = Path.Combine(DataManagementUtils.baseDir, ConfigXMLFileName);
            // The failure is logged and Flush is called at once; the method does not return here,
            // so the existence check below decides the result.
            if (!Utils.DownloadFile(s_configXMLURL, configFile))
            {
                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", "Downloading Config XML file: failed.");
                MessageManager.Flush();
            }

            return File.Exists(configFile);
        }

        /// <summary>
        /// Reads the configuration XML at path into the static fields, first downloading it to that
        /// path when no file exists there. Returns false if that download fails or the file cannot
        /// be loaded, and true otherwise. Elements missing from the XML leave the matching fields
        /// unchanged.
        /// </summary>
        public static bool LoadDataFromXml(string path)
        {
            if (!File.Exists(path))
            {
                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", 
                    "local Config XML file not found from " + path + ". downloading the config from " 
                    + s_configXMLURL);
                if(!Utils.DownloadFile(s_configXMLURL, path))
                {
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA",
                        "Downloading Config XML file failed from " + s_configXMLURL + " to " + path);
                    // Returns before any parsing, so every field keeps its previous value.
                    return false;
                }
            }

            try
            {
                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_ignoredStr, "NA",
                    "loading Config XML file from " + path);
                XmlDocument doc = new XmlDocument();
                // Setting the resolver to null stops XmlDocument from fetching external DTDs or
                // entities that the file refers to.
                doc.XmlResolver = null;
                doc.Load(path);
                // Each lookup is an absolute path under the Config root element; SelectSingleNode
                // returns null for an absent element, which the null checks below depend on.
                XmlNode journalFileNameFilePath = doc.SelectSingleNode("/Config/JournalFile");
                XmlNode familyLocation = doc.SelectSingleNode("/Config/FamilyLocation");
                XmlNode familyLocation_URL = doc.SelectSingleNode("/Config/FamilyLocation_URL");
                XmlNode rfaSubfolderIncluded = doc.SelectSingleNode("/Config/RfaSubfolderIncluded");
                XmlNode filterApp = doc.SelectSingleNode("/Config/FilterAppURL");
                XmlNode filterApp_VGP = doc.SelectSingleNode("/Config/FilterAppURL_VGP");
                XmlNode clearFamilyContent = doc.SelectSingleNode("/Config/ClearFamilyContent");
                XmlNode propertyValuesFile = doc.SelectSingleNode("/Config/PropertyValuesFile");

                if (journalFileNameFilePath != null)
                {
                    JournalFileNameFilePath = journalFileNameFilePath.InnerText.Trim();
                }
                if (familyLocation != null)
                {
                    MaterialFilePath = familyLocation.InnerText.Trim();
                }
                // MaterialFilePath falls back to the bare baseDir folder when the element is
                // blank, or when it is absent and the field was already empty. For example,
                // <FamilyLocation>   </FamilyLocation> trims to an empty string, so
                // MaterialFilePath becomes baseDir.
                if (string.IsNullOrEmpty(MaterialFilePath))
                {
                    MaterialFilePath = DataManagementUtils.baseDir;
                }
                if (familyLocation_URL != null)
                {
                    MaterialFilePath_URL = familyLocation_URL.InnerText.Trim();
                }
                if (rfaSubfolderIncluded != null)
                {
                    // The comparison ignores case after trimming, so "TRUE" or " True " give true,
                    // while any other text, such as "1" or "yes", gives false.
                    RfaSubfolderIncluded = String.Compare(rfaSubfolderIncluded.InnerText.Trim(), "true", true) == 0;
                }
                if (filterApp != null)
                {
                    FilterAppURL = filterApp.InnerText.Trim();
                }
                if (filterApp_VGP != null)
                {
                    FilterAppURL_VGP = filterApp_VGP.InnerText.Trim();
                }
                if (clearFamilyContent != null)
                {
                    ClearFamilyContent = String.Compare(clearFamilyContent.InnerText.Trim(), "true", true) == 0;
                }
                if (propertyValuesFile != null)
                {
                    PropertyValuesFile = propertyValuesFile.InnerText.Trim();
                }

            }
            catch (Exception e)
            {
                // Exceptions from Load, such as a malformed file, arrive here before any field has
                // been assigned. The full exception text is logged.
                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", string.Format("loading Config XML file failed {0}", e));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Copies persisted user settings into the static fields; the settings
        /// MaterialFileNameFilePath and templateSubfolderIncluded feed MaterialFilePath and
        /// TemplateSubfolderIncluded. Fields with no setting, such as MaterialFilePath_URL,
        /// FilterAppURL and PropertyValuesFile, keep the values the XML or their initializers gave
        /// them.
        /// </summary>
        public static void LoadData()
        {
            ProjectName = DataManagement.Properties.Settings.Default.ProjectName;
            DataFormatIndex = DataManagement.Properties.Settings.Default.DataFormatIndex;
            PropertiesFilePath = DataManagement.Properties.Settings.Default.PropertiesFilePath;
            JournalFileNameFilePath = DataManagement.Properties.Settings.Default.JournalFileNameFilePath;
            InputFilesLocation = DataManagement.Properties.Settings.Default.InputFilesLocation;
            OutputFilesLocation = DataManagement.Properties.Settings.Default.OutputFilesLocation;
            SkeletonOrDummyFile = DataManagement.Properties.Settings.Default.SkeletonOrDummyFile;
            MaterialFilePath = DataManagement.Properties.Settings.Default.MaterialFileNameFilePath;
            rvtPath = DataManagement.Properties.Settings.Default.rvtPath;
            SelectedPrinter = DataManagement.Properties.Settings.Default.SelectedPrinter;
            SelectedSetupName = DataManagement.Properties.Settings.Default.SelectedSetupName;
            TemplateSubfolderIncluded = DataManagement.Properties.Settings.Default.templateSubfolderIncluded;
            RfaSubfolderIncluded = DataManagement.Properties.Settings.Default.rfaSubfolderIncluded;
            ClearFamilyContent = DataManagement.Properties.Settings.Default.ClearFamilyContent;
        }

        /// <summary>
        /// Writes the same fourteen fields that LoadData reads back into the settings, then calls
        /// Save so they persist across sessions. The XML file is not touched.
        /// </summary>
        public static void SaveData()
        {
            DataManagement.Properties.Settings.Default.ProjectName = ProjectName;
            DataManagement.Properties.Settings.Default.DataFormatIndex = DataFormatIndex;
            DataManagement.Properties.Settings.Default.PropertiesFilePath = PropertiesFilePath;
            DataManagement.Properties.Settings.Default.JournalFileNameFilePath = JournalFileNameFilePath;
            DataManagement.Properties.Settings.Default.InputFilesLocation = InputFilesLocation;
            DataManagement.Properties.Settings.Default.OutputFilesLocation = OutputFilesLocation;
            DataManagement.Properties.Settings.Default.SkeletonOrDummyFile = SkeletonOrDummyFile;
            DataManagement.Properties.Settings.Default.rvtPath = rvtPath;
            DataManagement.Properties.Settings.Default.MaterialFileNameFilePath = MaterialFilePath;
            DataManagement.Properties.Settings.Default.SelectedPrinter = SelectedPrinter;
            DataManagement.Properties.Settings.Default.SelectedSetupName = SelectedSetupName;
            DataManagement.Properties.Settings.Default.rfaSubfolderIncluded = RfaSubfolderIncluded;
            DataManagement.Properties.Settings.Default.templateSubfolderIncluded = TemplateSubfolderIncluded;
            DataManagement.Properties.Settings.Default.ClearFamilyContent = ClearFamilyContent;

            DataManagement.Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Index into Settings.Instance.ProjectInfos, read by
        /// DataManagementUtils.DownloadPropertiesData; the initial -1 makes that method return -2
        /// until an index is set.
        /// </summary>
        public static int ProjectIndex = -1;

        public static string ProjectName = string.Empty;
        public static string PropertiesFilePath = string.Empty;
        public static string JournalFileNameFilePath = string.Empty;

        public static string MaterialFileNameNoExt = "GH_family_placement_origin";
        /// <summary>
        /// Built once from baseDir and MaterialFileNameNoExt when the type initializes; later
        /// changes to MaterialFileNameNoExt do not update it.
        /// </summary>
        public static string MaterialFilePath = DataManagementUtils.baseDir + @"\" + MaterialFileNameNoExt + ".rfa";
        public static string MaterialFilePath_URL = string.Empty;

        public static string InputFilesLocation = DataManagementUtils.baseDir;
        public static string OutputFilesLocation = DataManagementUtils.baseDir;
        public static bool CSVfromServer = false;

        public static string SelectedPrinter = string.Empty;
        public static string SelectedSetupName = string.Empty;

        public static bool TemplateSubfolderIncluded = false;
        public static bool RfaSubfolderIncluded = false;
        /// <summary>
        /// Stays -1 until LoadData reads a stored index.
        /// </summary>
        public static int DataFormatIndex = -1;
        public static bool SkeletonOrDummyFile = true;
        public static string rvtPath = string.Empty;
        public static string FilterAppURL = string.Empty;

        public static string FilterAppURL_VGP = string.Empty;

        public static Settings GHAPISettings = null;

        public static bool ClearFamilyContent = false;

        /// <summary>
        /// Default CSV path under baseDir; only a PropertyValuesFile element in the XML replaces
        /// it, since it is not part of the saved settings.
        /// </summary>
        public static string PropertyValuesFile = Path.Combine(DataManagementUtils.baseDir, "separate_file.csv");
    }
}
