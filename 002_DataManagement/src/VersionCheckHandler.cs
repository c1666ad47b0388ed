using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Security;

namespace DataManagement
{
    public class VersionCheckHandler
    {
        public const string VersionCheckFlagFile = "VersionCheckFlag.dat";
        public static string VersionFileName = "VersionsTracking.xml";
        private static string s_versionFileURL = "https://updates.brightwork.example/Sytemex/Plugins/Residential/VersionsTracking.xml";
        public static string baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytemexResidential");
        public static bool DownloadVersionCheckXML()
        {
            string versionFilePath = System.IO.Path.Combine(DataManagementUtils.baseDir, VersionFileName);
            using (System.Net.WebClient webClient = new System.Net.WebClient())
            {
                try
                {
                    webClient.DownloadFile(s_versionFileURL, versionFilePath);
                    
                    return true;
                }
                catch (Exception ex)
                {
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", "Downloading version check file: failed.");
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", ex.Message);
                    MessageManager.Flush();
                    return false;
                }
            }
        }

        public static int CheckVersion(bool checkandShowAlways = false)
        {
            string versionCheckFlagPath = System.IO.Path.Combine(baseDir, VersionCheckFlagFile);
            if(!File.Exists(versionCheckFlagPath) && !checkandShowAlways)
            {
                return 0;
            }
              
            string versionFilePath = System.IO.Path.Combine(DataManagementUtils.baseDir, VersionFileName);

            string versionString = "Unknown";
            string downloadLink = "";
            string releaseNote = "";

            bool success = DownloadVersionCheckXML();

            if (success)
            { 
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(versionFilePath);
                    XmlNode node = xmlDoc.SelectSingleNode("/Builds/LatestBuildNumber");
                    if(node != null)
                        versionString = node.InnerText.ToString();

                    versionString = versionString.Replace("\n", "").Replace("\r", "").Replace(" ", "");

                    foreach (XmlNode build in xmlDoc.SelectNodes("/Builds/Build"))
                    {
                        if (build.SelectSingleNode("VersionNumber").InnerText == versionString)
                        {
                            downloadLink = build.SelectSingleNode("Installer_URL").InnerText;
                            releaseNote = build.SelectSingleNode("ReleaseNote")?.InnerText;
                            break;
                        }
                    }                
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }



            Version currentVersion = Assembly.GetAssembly(typeof(VersionCheckHandler)).GetName().Version;


            Version releashedVersion;
            if (!Version.TryParse(versionString, out releashedVersion))
                return 0;
            int iResult = releashedVersion.CompareTo(currentVersion);
            if (iResult > 0)//newer version is available
            {               
                string msg = "The latest version is " + versionString + System.Environment.NewLine + "The current version is " + currentVersion.ToString() + "." + System.Environment.NewLine + System.Environment.NewLine + "Please choose the option.";

                FamilyExporter.VersionCheckForm  versionCheckForm = new FamilyExporter.VersionCheckForm(msg, releaseNote);

                DialogResult dialogResult = versionCheckForm.ShowDialog();

                if (dialogResult == DialogResult.Yes)
                {
                    if (!String.IsNullOrEmpty(downloadLink))
                    {
                        string strMSI = "SYTEMEXCommercialSkylightsForRevit20212023_Setup_" + versionString + ".exe";
                        string downloadPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache), strMSI);
                        using (System.Net.WebClient webClient = new System.Net.WebClient())
                        {
                            try
                            {
                                webClient.DownloadFile(downloadLink, downloadPath);
                                if (File.Exists(downloadPath) && new FileInfo(downloadPath).Length > 0)
                                {
                                    System.Diagnostics.Process.Start(downloadPath);
                                    string text = "The latest version of the Brightwork plug-in is being installed (" + versionString + ") \n \n As a part of this process you will need to close Revit, for the installer to finish.\r\nIf closing revit now does not suit you, then wait with finishing the installation process until you have closed Revit.";
                                    System.Windows.Forms.MessageBox.Show(text, "VersionsCheck");
                                    return 1;
                                }
                                else
                                {
                                    string textdwFailed = "Downloading the latest version " + versionString + " failed.";
                                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", textdwFailed);
                                    MessageManager.Flush();
                                    System.Windows.Forms.MessageBox.Show(textdwFailed, "VersionsCheck");
                                }
                                
                            }
                            catch (Exception ex)
                            {
                                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", "Downloading latest build: failed.");
                                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", ex.Message);
                                MessageManager.Flush();
                                System.Windows.Forms.MessageBox.Show("Downloading the latest version " + versionString + " failed.", "VersionsCheck");

                            }
                        }
                    }
                    else
                    {
                        string textdwFailed = "Downloading the latest version " + versionString + " failed because of invalid latestBuildUrl";
                        MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", textdwFailed);
                        MessageManager.Flush();
                        System.Windows.Forms.MessageBox.Show(textdwFailed, "VersionsCheck");
                    }
                    return 1;
                }
                else if (dialogResult == DialogResult.No)
                {
                    if (File.Exists(versionCheckFlagPath))
                    {
                        File.Delete(versionCheckFlagPath);
                    }
                    return 2;
                }
                else
                {
                    return 0;
                }               
            }
            else
            {
                if (checkandShowAlways)
                    System.Windows.Forms.MessageBox.Show("Your version is up to date. Latest version is: " + versionString);
                return 0;
            }
        }   
    }
}
