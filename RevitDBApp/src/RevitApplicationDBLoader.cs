using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace RevitDBApp
{
    public class RevitApplicationDBLoader : IExternalDBApplication
    {
        public static Family familyOut;
        public static ConcurrentQueue<string> requestQueue = new ConcurrentQueue<string>();
        public static ConcurrentQueue<string> responseQueue = new ConcurrentQueue<string>();
        public static ExternalEvent s_extEvt4FamilyUpdater;

        public static List<string> familySymbolNames = new List<string>();


        private static Autodesk.Revit.ApplicationServices.Application _app = null;

        public ExternalDBApplicationResult OnShutdown(ControlledApplication application)
        {
            return ExternalDBApplicationResult.Succeeded;
        }


        public ExternalDBApplicationResult OnStartup(Autodesk.Revit.ApplicationServices.ControlledApplication application)
        {
            // The external event cannot be created during startup, so setup waits until the
            // application is initialized.
            application.ApplicationInitialized += application_ApplicationInitialized;

            return ExternalDBApplicationResult.Succeeded;
        }


        private void application_ApplicationInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            _app = sender as Autodesk.Revit.ApplicationServices.Application;

            ExtEvtHandler4FamilyUpdater exEvtHandler = new ExtEvtHandler4FamilyUpdater();
            // Must exist before StartProcessing, since the listener thread calls Raise on it.
            s_extEvt4FamilyUpdater = ExternalEvent.Create(exEvtHandler);

            StartProcessing();
        }

        private async void StartProcessing()
        {
            // Moves the blocking accept loop off Revit's thread so the application stays
            // responsive. A listener that cannot start, e.g. on a port already in use, is only
            // logged, since nothing can catch what escapes an async void.
            try
            {
                await Task.Run(() =>
                {
                    ReceiveAndRespondRequests();

                });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine(ex.ToString());
            }
        }

        


        NetworkStream networkStream = null;
        private void ReceiveAndRespondRequests()
        {
            int server_port = 13000;

            string local_addr = "127.0.0.1";

            IPAddress ip_address = IPAddress.Parse(local_addr);


            // Bound to loopback only, so only processes on this machine can connect.
            TcpListener tcp_listener = new TcpListener(ip_address, server_port);
            int request_count = 0;
            TcpClient tcp_client = null;

            tcp_listener.Start();

            System.Console.WriteLine(" >> Server Started");

            while (true)
            {
                try
                {



                    tcp_client = tcp_listener.AcceptTcpClient();
                    System.Console.WriteLine(" >> Accept connection from client");
                    // One request is read per connection; a client reconnects for each request.
                    request_count = 0;

                    {
                        request_count = request_count + 1;


                        networkStream = tcp_client.GetStream();
                        byte[] bytes_from_client = new byte[tcp_client.ReceiveBufferSize];

                        // A single Read; a message split across packets is read as only its first
                        // part.
                        int bytes_read = networkStream.Read(bytes_from_client, 0, tcp_client.ReceiveBufferSize);

                        // A client that closes without sending has no request.
                        if (bytes_read == 0)
                            continue;

                        string msg_from_client = Encoding.ASCII.GetString(bytes_from_client);

                        // Trims the unused zero-filled tail of the buffer.
                        msg_from_client = msg_from_client.Substring(0, bytes_read);

                        // Exact match only; "quit" with a trailing newline is queued as a normal
                        // request.
                        if (msg_from_client != "quit")
                        {

                            System.Console.WriteLine(" >> Data from client - " + msg_from_client);

                            requestQueue.Enqueue(msg_from_client); //schedules the updater to run within Revit api

                            // Raise only schedules the handler; Revit runs it when idle, so the
                            // reply is polled for below.
                            s_extEvt4FamilyUpdater.Raise();//the updater then runs within Revit api and places results (result message) into response queue

                            //now need to dequeue response queue in order to get result message that will be used to reply and that is sent to client
                            while (responseQueue.Count() == 0) Thread.Sleep(1000);

                            string response; //the response obtained from dequeueing the response queue

                            // The wait is unbounded: if the handler never runs, this connection
                            // blocks forever.
                            responseQueue.TryDequeue(out response);

                            //using the response (result message) send info to client
                            Reply2Client(msg_from_client, response);
                        }
                        else
                        {
                            string response = ("exit socket loop ");
                            Reply2Client(msg_from_client, response);
                            tcp_client.Close();
                            // Leaves the loop and stops the listener; no further connections are
                            // accepted until restart.
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.ToString());
                }
                finally
                {
                    // One request per connection: it is closed once answered, empty or failed.
                    tcp_client?.Close();
                }
            }

            tcp_listener.Stop();
            System.Console.WriteLine(" >> exit");
        }


        /// <summary>
        /// Writes to the stream of the most recently accepted client, so it must be called on the
        /// listener thread before the next accept.
        /// </summary>
        public void Reply2Client(string path, string message)
        {
            string serverResponse = string.Format("Request for '{0}' processed, result is {1} ", path, message);

            // Convert the reply string to bytes array.
            byte[] bytes = Encoding.ASCII.GetBytes(serverResponse);

            // Send back a response.
            networkStream.Write(bytes, 0, bytes.Length);
            networkStream.Flush();

            System.Console.WriteLine(" >> " + serverResponse);
        }




        public static string RunUpdater()
        {
            string resultStr = "FamilyUpdater ran successful.";

            try
            {
                string message = string.Empty;
                string elements = string.Empty;
                ElementSet elementSet = new ElementSet();

                // Runs inside the external event, where Revit allows model changes.
                Autodesk.Revit.UI.Result status = DataManagement.DataManagement_PlacerCmd.Execute_App(_app, ref message, elementSet, elements);

                if (status != Autodesk.Revit.UI.Result.Succeeded)
                {
                    resultStr = "FamilyUpdater did not run successful.";
                    resultStr = resultStr + Environment.NewLine + message;
                }

            }
            catch (Exception ex)
            {
                // Exceptions are turned into the reply text so the waiting client always gets a
                // response.
                Console.WriteLine(ex.Message);
                resultStr = "exception: " + ex.Message;
            }

            return resultStr;

        }



    }
}
