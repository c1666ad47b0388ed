/*
 * Checks a remote XML feed for a newer build of this assembly and, if the user agrees, downloads
 * and launches its installer. CheckVersion drives the flow. It skips the check when a flag file is
 * absent, unless forced. Otherwise it calls DownloadVersionCheckXML to save the feed to disk,
 * reads the latest build number and its installer link, compares that build with the running
 * assembly version, and shows a choice dialog. The installer only runs after IsTrustedInstaller
 * confirms its signature through WinVerifyTrust. Failures are logged through MessageManager and
 * flushed right away.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Security;
using System.Runtime.InteropServices;

namespace DataManagement
{
    public class VersionCheckHandler
    {
        /// <summary>
        /// While this file exists under baseDir the automatic check runs; declining an update
        /// deletes it, so later unforced calls return 0 at once.
        /// </summary>
        public const string VersionCheckFlagFile = "VersionCheckFlag.dat";
        public static string VersionFileName = "VersionsTracking.xml";
        private static string s_versionFileURL = "https://updates.brightwork.example/Sytemex/Plugins/Residential/VersionsTracking.xml";
        /// <summary>
        /// Per-user local application data folder that holds the flag file; the XML feed itself is
        /// saved under DataManagementUtils.baseDir instead.
        /// </summary>
        public static string baseDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytemexResidential");
        /// <summary>
        /// Downloads the feed over any earlier copy and returns true on success; any exception is
        /// logged as two lines (context, then message), flushed and turned into false, so callers
        /// never see it.
        /// </summary>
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

        /// <summary>
        /// Returns 0 when nothing was done (check disabled, version unreadable, not newer, or
        /// dialog dismissed), 1 whenever the user chose Yes, and 2 when the user chose No.
        /// checkandShowAlways bypasses the flag file and also reports when the version is current.
        /// </summary>
        public static int CheckVersion(bool checkandShowAlways = false)
        {
            string versionCheckFlagPath = System.IO.Path.Combine(baseDir, VersionCheckFlagFile);
            if(!File.Exists(versionCheckFlagPath) && !checkandShowAlways)
            {
                return 0;
            }
              
            string versionFilePath = System.IO.Path.Combine(DataManagementUtils.baseDir, VersionFileName);

            // Stays "Unknown" if the download fails or the node is missing; TryParse then fails
            // and the method returns 0 with no message, even when forced.
            string versionString = "Unknown";
            string downloadLink = "";
            string releaseNote = "";

            bool success = DownloadVersionCheckXML();

            if (success)
            { 
                try
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    // A null resolver stops Load from fetching external DTDs or entities that the
                    // downloaded file refers to.
                    xmlDoc.XmlResolver = null;
                    xmlDoc.Load(versionFilePath);
                    XmlNode node = xmlDoc.SelectSingleNode("/Builds/LatestBuildNumber");
                    if(node != null)
                        versionString = node.InnerText;

                    versionString = versionString.Replace("\n", "").Replace("\r", "").Replace(" ", "");

                    // Only the first Build whose VersionNumber equals the latest number supplies
                    // the link and note; if none matches, downloadLink stays empty and choosing
                    // Yes reports an invalid URL.
                    foreach (XmlNode build in xmlDoc.SelectNodes("/Builds/Build"))
                    {
                        if (build.SelectSingleNode("VersionNumber").InnerText == versionString)
                        {
                            downloadLink = build.SelectSingleNode("Installer_URL").InnerText;
                            // The null-conditional lets a Build without ReleaseNote pass a null
                            // note to the dialog.
                            releaseNote = build.SelectSingleNode("ReleaseNote")?.InnerText;
                            break;
                        }
                    }                
                }
                catch (Exception ex)
                {
                    // Parse errors are only shown, not logged; execution continues with whatever
                    // versionString was read before the error.
                    MessageBox.Show(ex.Message);
                }
            }



            // The running version comes from this assembly's metadata, so the feed must use the
            // same dotted Version format.
            Version currentVersion = Assembly.GetAssembly(typeof(VersionCheckHandler)).GetName().Version;


            Version releasedVersion;
            if (!Version.TryParse(versionString, out releasedVersion))
                return 0;
            int iResult = releasedVersion.CompareTo(currentVersion);
            if (iResult > 0)//newer version is available
            {               
                string msg = "The latest version is " + versionString + System.Environment.NewLine + "The current version is " + currentVersion.ToString() + "." + System.Environment.NewLine + System.Environment.NewLine + "Please choose the option.";

                FamilyExporter.VersionCheckForm  versionCheckForm = new FamilyExporter.VersionCheckForm(msg, releaseNote);

                // The dialog result picks the branch: Yes installs, No opts out of later automatic
                // checks, and any other result returns 0 and leaves the flag in place.
                DialogResult dialogResult = versionCheckForm.ShowDialog();

                if (dialogResult == DialogResult.Yes)
                {
                    if (!String.IsNullOrEmpty(downloadLink))
                    {
                        // The file name embeds the version, so each release downloads to its own
                        // path in the internet cache folder instead of overwriting an earlier
                        // installer.
                        string installerFileName = "SYTEMEXCommercialSkylightsForRevit20212023_Setup_" + versionString + ".exe";
                        string downloadPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache), installerFileName);
                        using (System.Net.WebClient webClient = new System.Net.WebClient())
                        {
                            try
                            {
                                webClient.DownloadFile(downloadLink, downloadPath);
                                // Only an installer whose signature Windows trusts is run, wherever
                                // the link pointed.
                                if (File.Exists(downloadPath) && new FileInfo(downloadPath).Length > 0 && IsTrustedInstaller(downloadPath))
                                {
                                    // The installer starts without being waited on; the method
                                    // returns 1 right after telling the user that Revit must close
                                    // for it to finish.
                                    System.Diagnostics.Process.Start(downloadPath);
                                    string text = "The latest version of the Brightwork plug-in is being installed (" + versionString + ") \n \n As a part of this process you will need to close Revit, for the installer to finish.\r\nIf closing revit now does not suit you, then wait with finishing the installation process until you have closed Revit.";
                                    System.Windows.Forms.MessageBox.Show(text, "VersionsCheck");
                                    return 1;
                                }
                                else
                                {
                                    // Reached when the download left no file, an empty file, or a
                                    // file whose signature fails the check; that file is not
                                    // deleted here.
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
                    // Returned after every Yes path, including failed or skipped downloads, so 1
                    // means the user accepted, not that an installer started.
                    return 1;
                }
                else if (dialogResult == DialogResult.No)
                {
                    if (File.Exists(versionCheckFlagPath))
                    {
                        // Deleting the flag turns off the automatic check; only a call with
                        // checkandShowAlways checks again until the file exists once more.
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

        /// <summary>
        /// True when Windows trusts the file's Authenticode signature (WinVerifyTrust, generic
        /// verify action, no UI); an unsigned or altered file is not trusted.
        /// </summary>
        private static bool IsTrustedInstaller(string filePath)
        {
            // cbStruct carries the marshaled size, which WinVerifyTrust reads to recognise the
            // structure; hFile stays zero, so the file is opened by its path.
            WinTrustFileInfo fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = filePath };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            // StructureToPtr copies the path string into unmanaged memory that the block points
            // to; DestroyStructure in finally frees that copy and must run before FreeHGlobal
            // releases the block.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                // Fields left unset stay zero, which means no revocation checking and no state
                // action, so no verification state handle is left open afterwards.
                WinTrustData data = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = pFile };
                // WinVerifyTrust returns 0 only when the signature verifies under the given
                // action; any other status, including the one for an unsigned file, yields false.
                return WinVerifyTrust(IntPtr.Zero, s_genericVerifyV2, ref data) == 0;
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        private const int WTD_UI_NONE = 2;
        private const int WTD_CHOICE_FILE = 1;
        private static readonly Guid s_genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FD8D4EE");

        /// <summary>
        /// LPStruct marshals the Guid as a pointer to a GUID, matching the native parameter; the
        /// int result is the native status code.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Field order and sizes must match the native file-info structure, because the Sequential
        /// layout is copied as-is into the unmanaged block.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Mirrors the native trust-data structure; the trailing fields must stay so that the
        /// marshaled size in cbStruct matches what the API expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
        }
    }
}
