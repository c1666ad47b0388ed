using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Xunit;

namespace DataManagement.Tests
{
    public class FamilyPlacerTests : HostTestBase
    {
        public FamilyPlacerTests(HostFixture fixture) : base(fixture) { }

        /// <summary>
        /// Host.Command prints "Result: Succeeded" when the command returns Succeeded, so any other
        /// result, or an exception it prints, fails the test here.
        /// </summary>
        private string RunPlacer()
        {
            string output = Host.Execute("run DataManagement.DataManagement_PlacerCmd");
            Assert.Contains("Succeeded", output);
            return output;
        }

        [Fact]
        public void ButtonPlacesTheExampleFamilies()
        {
            // Uses the example journal, whose rows include the types W-90 and W-120.
            RunPlacer();

            FamilySymbol w90 = Type("W-90");
            Assert.Equal("Window ninety", w90.LookupParameter("GH_Description").AsString());
            Assert.Equal(900, w90.LookupParameter("GH_Width").AsDouble());
            Assert.Equal("North Glass", w90.LookupParameter("GH_Supplier").AsString());
            Material glass = new FilteredElementCollector(Doc).OfClass(typeof(Material)).Cast<Material>().Single(m => m.Name == "Glass");
            Assert.Equal(glass.Id, Type("W-120").LookupParameter("GH_FrameMaterial").AsElementId());
            Assert.Equal(BuiltInParameterGroup.PG_MATERIALS, Type("W-120").LookupParameter("GH_FrameMaterial").Definition.ParameterGroup);
            Assert.Equal(1, Instances(w90));
            Assert.Equal(1, Instances(Type("W-120")));
            // The placeholder type FamilyType_ToBeDeleted must be gone after placing.
            Assert.Null(Type(DataManagementUtils.FamilyType_ToBeDeleted));
            // The log gets one line per type, family:type, then a tab, then the success text.
            Assert.Contains("Window:W-120\t" + MessageManager.s_succeededStr, File.ReadAllText(MessageManager.s_logpath));
        }

        [Fact]
        public void SecondRunReloadsWithoutASecondInstance()
        {
            RunPlacer();
            WriteJournal("g-1;Window;W-90;Changed;950;Oak");
            // The second run finds W-90 already in the model: its values change, but no second
            // instance may be placed.
            RunPlacer();

            Assert.Equal("Changed", Type("W-90").LookupParameter("GH_Description").AsString());
            Assert.Equal(1, Instances(Type("W-90")));
            Assert.Null(Type(DataManagementUtils.FamilyType_ToBeDeleted));
        }

        [Fact]
        public void SelectionNarrowsTheJournalToItsGUIDs()
        {
            WriteJournal("g-1;Window;W-1;a;100;Oak", "g-2;Window;W-2;a;200;Oak", "g-3;Window;W-3;a;300;Oak");
            RunPlacer();
            FamilyInstance third = new FilteredElementCollector(Doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Single(i => i.Symbol.Name == "W-3");
            WriteJournal("g-1;Window;W-1;b;100;Oak", "g-2;Window;W-2;b;200;Oak", "g-3;Window;W-3;b;300;Oak");

            // The host parses the id as an integer ElementId; running "select" again with no ids
            // sets an empty selection.
            Host.Execute("select " + third.Id.IntegerValue);
            RunPlacer();
            Host.Execute("select");

            // With W-3's instance selected, the placer keeps only the journal row whose GUID
            // belongs to it.
            Assert.Equal(new[] { "g-3" }, ApplicationSharedInfo.parameterValueList);
            Assert.Equal("b", Type("W-1").LookupParameter("GH_Description").AsString());
            Assert.Equal("a", Type("W-2").LookupParameter("GH_Description").AsString());
            Assert.Equal("b", Type("W-3").LookupParameter("GH_Description").AsString());
        }

        [Fact]
        public void MissingFamilyFileIsLoggedAndSkipped()
        {
            // Door.rfa does not exist, so that row is logged and skipped while the Window row is
            // still placed.
            WriteJournal("g-1;Door;D-1;a;100;Oak", "g-2;Window;W-2;a;200;Oak");
            RunPlacer();

            Assert.Null(Type("D-1"));
            Assert.Equal(1, Instances(Type("W-2")));
            Assert.Contains("Family file not found: Door.rfa", File.ReadAllText(MessageManager.s_logpath));
        }

        [Fact]
        public void AssociateValueTakesTheGlobalParameter()
        {
            // ASSOCIATE:name takes the value of the model's global parameter of that name;
            // FrameDepth gives 120. The unknown name leaves GH_Width at 0, and the output names
            // the parameter.
            WriteJournal("g-1;Window;W-1;a;ASSOCIATE:FrameDepth;Oak", "g-2;Window;W-2;a;ASSOCIATE:NoSuchGlobal;Oak");
            string output = RunPlacer();

            Assert.Equal(120, Type("W-1").LookupParameter("GH_Width").AsDouble());
            Assert.Equal(0, Type("W-2").LookupParameter("GH_Width").AsDouble());
            Assert.Contains("GH_Width", output);
        }

        [Fact]
        public void TextThatIsNoNumberLeavesTheValueAndIsReported()
        {
            RunPlacer();
            // "wide" cannot be read as a number, so GH_Width keeps the 900 from the first run and
            // the output reports it.
            WriteJournal("g-1;Window;W-90;a;wide;Oak");
            string output = RunPlacer();

            Assert.Equal(900, Type("W-90").LookupParameter("GH_Width").AsDouble());
            Assert.Contains("GH_Width", output);
        }

        [Fact]
        public void RowWithMoreFieldsThanTheHeaderIsRead()
        {
            // The trailing semicolon gives the row a seventh, empty field that the header has no
            // column for.
            WriteJournal("g-1;Window;W-1;a;100;Oak;");
            RunPlacer();

            Assert.Equal(100, Type("W-1").LookupParameter("GH_Width").AsDouble());
        }

        [Fact]
        public void JournalGivenAsFileUrl()
        {
            string journal = WriteJournal("g-5;Window;W-5;url;500;Oak");
            WriteConfig(new Uri(journal).AbsoluteUri);
            RunPlacer();

            Assert.Equal("url", Type("W-5").LookupParameter("GH_Description").AsString());
        }

        [Fact]
        public void HostFrameworkEntryOpensTheModelAndPlaces()
        {
            // A copy gets a path other than the model that is already open, so the check on
            // PathName proves that the lf entry opened it.
            string model = Path.Combine(Dir, "other.rvt");
            File.Copy(HostFixture.Example("model.rvt"), model);
            Assert.Contains("Succeeded", Host.Execute("lf DataManagement.DataManagement_PlacerCommand " + model));

            // The lf entry activates the model it opens, so Doc has to follow the new active
            // document.
            Doc = Host.UIApplication.ActiveUIDocument.Document;
            Assert.Equal(model, Doc.PathName);
            Assert.Equal(1, Instances(Type("W-90")));
        }

        [Fact]
        public void TcpRequestRunsThePlacerAndQuitEndsTheListener()
        {
            // Taken before the request, so the checks afterwards look at this document.
            Document first = Host.UIApplication.Application.Documents.Cast<Document>().First();

            Assert.Contains("result is FamilyUpdater ran successful.", Request("update"));
            Doc = first;
            Assert.Equal(1, Instances(Type("W-90")));

            // A second loader finds the port taken; its failed start is logged and must not escape.
            // Its listener starts on a pool thread: wait for the log before quitting, or it may
            // take the port that the quit frees.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                ControlledApplication controlled = new ControlledApplication(Host.UIApplication.Application);
                new RevitDBApp.RevitApplicationDBLoader().OnStartup(controlled);
                controlled.RaiseApplicationInitialized();
                // This polls up to 100 times with 100 ms sleeps, about 10 s in all.
                for (int i = 0; i < 100 && !log.ToString().Contains("SocketException"); i++) Thread.Sleep(100);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("SocketException", log.ToString());

            Assert.Contains("exit socket loop", Request("quit"));
            Thread.Sleep(500);
            // After the quit, the listener must have let go of the port, so a new connection is
            // refused.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 13000));
        }

        private static string Request(string text)
        {
            using (TcpClient client = Connect())
            {
                NetworkStream stream = client.GetStream();
                // ASCII bytes with no terminator: the request is just these bytes.
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                stream.Write(bytes, 0, bytes.Length);
                // The listener closes the connection after its reply.
                stream.ReadTimeout = 10000;
                // ReadToEnd returns once the listener closes the connection, and the timeout caps
                // each read at 10 s.
                return new StreamReader(stream, Encoding.ASCII).ReadToEnd();
            }
        }

        /// <summary>The listener starts on its own thread after the host is up.</summary>
        private static TcpClient Connect()
        {
            // The filter lets failures with i from 0 to 49 sleep and retry; the failure at i = 50
            // is thrown, so 51 attempts over about 5 s.
            for (int i = 0; ; i++)
            {
                try
                {
                    return new TcpClient("127.0.0.1", 13000);
                }
                catch (SocketException) when (i < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
