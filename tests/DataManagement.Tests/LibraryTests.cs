/*
 * Checks library helpers directly, without running any command: clearing .pcp output files,
 * recognising numbered family backups, and saving then reloading ConfigueData settings. The class
 * belongs to the "static state" collection because ConfigueData is static and other tests read it.
 */
using System;
using System.IO;
using Xunit;

namespace DataManagement.Tests
{
    [Collection("static state")]
    public class LibraryTests
    {
        [Fact]
        public void ClearOutputFilesDeletesOnlyTopLevelPcpFiles()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // Only a.pcp sits at the top level; b.txt has another extension and c.pcp is in a
            // subfolder.
            foreach (string name in new[] { "a.pcp", "b.txt", "sub/c.pcp" }) File.WriteAllText(Path.Combine(dir, name), "");

            Assert.Equal(0, Utils.ClearOutputFiles(dir));

            Assert.False(File.Exists(Path.Combine(dir, "a.pcp")));
            Assert.True(File.Exists(Path.Combine(dir, "b.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "sub", "c.pcp")));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void IsBackupFileMatchesFourDigitBackups()
        {
            // A backup needs exactly four digits before ".rfa"; three digits or ".Rfa" do not
            // match.
            Assert.True(FamilyUpdater.Utils.IsBackupFile("/models/Door.0003.rfa"));
            Assert.False(FamilyUpdater.Utils.IsBackupFile("Door.003.rfa"));
            Assert.False(FamilyUpdater.Utils.IsBackupFile("Door.0003.Rfa"));
        }

        [Fact]
        public void SavedSettingsComeBackWithLoadData()
        {
            // Current values are kept so finally can restore them and save again, leaving the
            // stored settings as they were.
            string project = ConfigueData.ProjectName;
            string journal = ConfigueData.JournalFileNameFilePath;
            bool subfolders = ConfigueData.RfaSubfolderIncluded;
            try
            {
                ConfigueData.ProjectName = "Saved project";
                ConfigueData.JournalFileNameFilePath = "/saved/journal.csv";
                ConfigueData.RfaSubfolderIncluded = true;
                ConfigueData.SaveData();
                // Cleared after saving so the assertions prove LoadData read the values back from
                // storage.
                ConfigueData.ProjectName = ConfigueData.JournalFileNameFilePath = string.Empty;
                ConfigueData.RfaSubfolderIncluded = false;

                ConfigueData.LoadData();

                Assert.Equal("Saved project", ConfigueData.ProjectName);
                Assert.Equal("/saved/journal.csv", ConfigueData.JournalFileNameFilePath);
                Assert.True(ConfigueData.RfaSubfolderIncluded);
            }
            finally
            {
                ConfigueData.ProjectName = project;
                ConfigueData.JournalFileNameFilePath = journal;
                ConfigueData.RfaSubfolderIncluded = subfolders;
                ConfigueData.SaveData();
            }
        }
    }
}
