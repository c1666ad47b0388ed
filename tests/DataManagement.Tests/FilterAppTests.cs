/*
 * Runs the filter app command against a separate Pusher-compatible server process and checks what
 * it does to the model, the log and shared static state. PusherServerFixture starts that server
 * once per test class on a free loopback port and publishes its address through PUSHER_HOST. It
 * also reads the open channels and posts events through the server's HTTP endpoints. Each test
 * finds the channel the command subscribed by comparing the channel list before and after the run,
 * then drives it with the example event. WaitFor polls these asynchronous effects for about ten
 * seconds before asserting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DataManagement.Tests
{
    /// <summary>The Pusher service stand-in on a free loopback port, named by PUSHER_HOST.</summary>
    public class PusherServerFixture : IDisposable
    {
        public readonly string Address;
        private readonly Process m_server;

        public PusherServerFixture()
        {
            int port = FreePort();
            // Searches every subfolder of bin, so any build output layout is found; First throws
            // when no built PusherServer.dll exists.
            string dll = Directory.GetFiles(Path.Combine(HostFixture.RepoRoot, "stubs", "PusherServer", "bin"), "PusherServer.dll", SearchOption.AllDirectories).First();
            m_server = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the server writes its first output line, so no request is sent before
            // the process has produced output.
            m_server.StandardOutput.ReadLine();
            Address = "127.0.0.1:" + port;
            // Process-wide variable, so the add-in code running in this process connects to this
            // server.
            Environment.SetEnvironmentVariable("PUSHER_HOST", Address);
        }

        /// <summary>A loopback port that nothing listens on.</summary>
        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped so the port is free
            // again when returned.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public string[] Channels()
        {
            using (WebClient client = new WebClient())
            {
                string json = client.DownloadString("http://" + Address + "/apps/1/channels");
                // A reply without a "channels" object gives an empty array instead of failing.
                return RestSharp.SimpleJson.DeserializeObject<RestSharp.JsonObject>(json)["channels"] is RestSharp.JsonObject channels
                    ? channels.Keys.ToArray() : new string[0];
            }
        }

        /// <summary>Posts the example Filter App message to the channel.</summary>
        public void PostExampleMessage(string channel)
        {
            using (WebClient client = new WebClient())
            {
                // The example event file carries the placeholder CHANNEL, replaced with the target
                // channel name.
                client.UploadString("http://" + Address + "/apps/1/events",
                    File.ReadAllText(HostFixture.Example("filterapp_event.json")).Replace("CHANNEL", channel));
            }
        }

        public void Dispose()
        {
            m_server.Kill();
        }
    }

    public class FilterAppTests : HostTestBase, IClassFixture<PusherServerFixture>
    {
        private readonly PusherServerFixture m_pusher;

        public FilterAppTests(HostFixture fixture, PusherServerFixture pusher) : base(fixture)
        {
            m_pusher = pusher;
        }

        /// <summary>
        /// Up to 100 checks 100 ms apart, about 10 s; the final Assert evaluates the condition
        /// again so a timeout fails the test.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition());
        }

        /// <summary>Runs the command and returns the channel it subscribed at the server.</summary>
        private string RunFilterApp()
        {
            // Snapshot taken first so channels left open by earlier tests are not mistaken for the
            // new one.
            string[] before = m_pusher.Channels();
            Host.Execute("run DataManagement.CommandFilterApp");
            string channel = null;
            // The lambda stores its match in channel, which becomes the return value once WaitFor
            // passes.
            WaitFor(() => (channel = m_pusher.Channels().Except(before).FirstOrDefault()) != null);
            return channel;
        }

        [Fact]
        public void CommandLoadsTheConfigSubscribesAChannelAndWritesTheLog()
        {
            // Cleared so the assertion below shows the command itself set a log path under
            // Dir/log.
            MessageManager.s_logpath = string.Empty;
            string channel = RunFilterApp();

            Assert.StartsWith("filterapp-", channel);
            Assert.Equal("https://filterapp.example/index.html?channel=", ConfigueData.FilterAppURL);
            Assert.StartsWith(Path.Combine(Dir, "log"), MessageManager.s_logpath);
            // Flush before reading, so entries still held in memory reach the file.
            MessageManager.Flush();
            Assert.Contains("loading Config XML file from " + Path.Combine(Dir, ConfigueData.ConfigXMLFileName), File.ReadAllText(MessageManager.s_logpath));
        }

        [Fact]
        public void MessagePlacesItsRowsAndClosesTheChannel()
        {
            string channel = RunFilterApp();
            // Set beforehand so the final assertion shows that handling the message reset it.
            CommandFilterApp.S_configFormRunning = true;

            m_pusher.PostExampleMessage(channel);
            // The channel disappearing marks the end of message handling; WaitIdle then lets the
            // host finish its pending work before the model is read.
            WaitFor(() => !m_pusher.Channels().Contains(channel));
            Host.WaitIdle();

            Assert.Equal(700, Type("W-7").LookupParameter("GH_Width").AsDouble());
            Assert.Equal("East Glass", Type("W-7").LookupParameter("GH_Supplier").AsString());
            Assert.Equal(1, Instances(Type("W-7")));
            Assert.Null(Type("W-90"));
            Assert.Equal(ActionType.Unknown, ApplicationSharedInfo.actiontype);
            Assert.False(CommandFilterApp.S_configFormRunning);
        }

        [Fact]
        public void MessageThatIsNotTwoArraysIsRefused()
        {
            // Reflection reaches the private instance method so conversion can be tested without a
            // server.
            MethodInfo convert = typeof(PusherControll).GetMethod("ConvertStringToDataTable", BindingFlags.NonPublic | BindingFlags.Instance);
            PusherControll pusher = new PusherControll();

            // Input that is not an array returns -2 and leaves the table null.
            Assert.Equal(-2, convert.Invoke(pusher, new object[] { "not an array" }));
            Assert.Null(ApplicationSharedInfo.pusherJsonDatatable);
            // Header "a;b" and row "1;2" build the first table, so Rows[0]["b"] is "2"; the
            // unparsable second array returns -12 and leaves the property table null.
            Assert.Equal(-12, convert.Invoke(pusher, new object[] { "[\"a;b\",\"1;2\"],[x]" }));
            Assert.Equal("2", ApplicationSharedInfo.pusherJsonDatatable.Rows[0]["b"]);
            Assert.Null(ApplicationSharedInfo.pusherJsonDatatable_propertyData);
        }

        [Fact]
        public async System.Threading.Tasks.Task SubscribingWithNoServerShowsTheError()
        {
            // The shared client is disconnected first so the subscribe below opens a new
            // connection with the changed PUSHER_HOST.
            await PusherControll.VTpusher.DisconnectAsync();
            // A port from FreePort has no listener, so the connection attempt fails.
            Environment.SetEnvironmentVariable("PUSHER_HOST", "127.0.0.1:" + PusherServerFixture.FreePort());
            try
            {
                new PusherControll().VTSubscribe("filterapp-offline");

                // The failed connect is shown in the error box, not thrown out of the async void.
                Form box = null;
                // Any open form except ConfigurationMessageForm is taken as the error box; it is
                // closed on its own thread through Invoke.
                WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f is not Util.ConfigurationMessageForm)) != null);
                box.Invoke(new Action(box.Close));
            }
            finally
            {
                // Restored so later tests in this class reach the running server again.
                Environment.SetEnvironmentVariable("PUSHER_HOST", m_pusher.Address);
            }
        }

        [Fact]
        public void VersionCheckRunsOnlyWithTheFlagFileAndSurvivesNoServer()
        {
            string oldBaseDir = VersionCheckHandler.baseDir;
            // baseDir is static, so it is swapped for the test directory and restored in finally.
            VersionCheckHandler.baseDir = Dir;
            try
            {
                // Without the flag file the check returns 0 and writes nothing, so no log file
                // exists.
                Assert.Equal(0, VersionCheckHandler.CheckVersion(false));
                Assert.False(File.Exists(MessageManager.s_logpath));

                // An empty flag file enables the check; with no server the download fails, gets
                // logged, and the result is still 0.
                File.WriteAllText(Path.Combine(Dir, VersionCheckHandler.VersionCheckFlagFile), "");
                Assert.Equal(0, VersionCheckHandler.CheckVersion(false));
                Assert.Contains("Downloading version check file: failed.", File.ReadAllText(MessageManager.s_logpath));
            }
            finally
            {
                VersionCheckHandler.baseDir = oldBaseDir;
            }
        }
    }
}
