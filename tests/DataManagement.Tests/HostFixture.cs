/*
 * Sets up the shared environment for the add-in tests. HostFixture starts one Host for the whole
 * "static state" collection, loaded with the add-in manifest, the example model and the shared
 * parameter file. HostTestBase gives each test a fresh temporary directory, clears the add-in's
 * static state, writes a config XML whose example paths are absolute, and opens a private copy of
 * the model as the active document. Its helpers write a journal CSV and look up family types and
 * instances in that document, and Dispose removes the directory.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using RevitHost;
using Xunit;

namespace DataManagement.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so every class tagged "static state"
    /// takes turns with the shared static fields and the one Host.
    /// </summary>
    [CollectionDefinition("static state")]
    public class StaticStateCollection : ICollectionFixture<HostFixture> { }

    /// <summary>
    /// The host stand-in started once with the add-in's own manifest, the example model and its
    /// shared parameter file, as the README starts it.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// Computed once when the type is first used, walking up from the test binaries.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly Host Host;

        public HostFixture()
        {
            Host = new Host(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataManagement.addin"),
                Example("model.rvt"), Example("shared_parameters.txt"));
        }

        public static string Example(string name)
        {
            return Path.Combine(RepoRoot, "example", name);
        }

        public void Dispose()
        {
            Host.Dispose();
        }

        /// <summary>
        /// The separator is trimmed because GetDirectoryName of "a/b/" gives "a/b"; trimmed, "a/b"
        /// steps up to "a".
        /// </summary>
        private static string FindRepoRoot(string dir)
        {
            while (!Directory.Exists(Path.Combine(dir, "example")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }

    /// <summary>
    /// Each test gets its own baseDir with the config XML, and its own copy of the example model as
    /// the active document.
    /// </summary>
    [Collection("static state")]
    public abstract class HostTestBase : IDisposable
    {
        protected readonly Host Host;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named
        /// directory.
        /// </summary>
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "dm-" + Guid.NewGuid().ToString("N"));
        protected Document Doc;

        protected HostTestBase(HostFixture fixture)
        {
            Host = fixture.Host;
            Directory.CreateDirectory(Dir);
            // Static state is reset here because earlier tests in the collection may have left
            // values behind.
            DataManagementUtils.baseDir = Dir;
            MessageManager.SetLogPage(Path.Combine(Dir, "log.txt"));
            DataManagementUtils.S_SPFileList.Clear();
            ApplicationSharedInfo.pusherJsonDatatable = null;
            ApplicationSharedInfo.pusherJsonDatatable_propertyData = null;
            WriteConfig(HostFixture.Example("journal.csv"));
            string model = Path.Combine(Dir, "model.rvt");
            File.Copy(HostFixture.Example("model.rvt"), model);
            Doc = Host.UIApplication.OpenAndActivateDocument(model).Document;
        }

        protected void WriteConfig(string journal)
        {
            // Relative ">example/" paths in element text become absolute under RepoRoot; then the
            // example journal path is swapped for the requested journal.
            File.WriteAllText(Path.Combine(Dir, ConfigueData.ConfigXMLFileName),
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigueData.ConfigXMLFileName))
                    .Replace(">example/", ">" + HostFixture.RepoRoot + "/example/")
                    .Replace(HostFixture.Example("journal.csv"), journal));
        }

        protected string WriteJournal(params string[] rows)
        {
            string path = Path.Combine(Dir, "journal.csv");
            // Header columns are separated by semicolons; the given rows follow unchanged.
            File.WriteAllLines(path, new[] { "GlassHouseJournalGUID;SkeletonFileName;TypeName;GH_Description;GH_Width;GH_FrameMaterial" }.Concat(rows));
            WriteConfig(path);
            return path;
        }

        protected FamilySymbol Type(string name)
        {
            // Null when no type has the name; throws if two types share it.
            return new FilteredElementCollector(Doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().SingleOrDefault(s => s.Name == name);
        }

        protected int Instances(FamilySymbol type)
        {
            return new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Count(i => i.Symbol.Id == type.Id);
        }

        public void Dispose()
        {
            // Recursive delete removes the model copy, config, journal and log.
            Directory.Delete(Dir, true);
        }
    }
}
