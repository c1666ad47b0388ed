/*
 * Keeps one static Pusher client, subscribes a new channel on each launch, and turns "message"
 * events into DataTables for the family placer. The listener flattens the event JSON into strings
 * and splits the first one into a main table and an optional property table through temporary CSV
 * files. It stores both in ApplicationSharedInfo, sets the action type and raises the shared
 * external event, so a command must create s_exEvent before any message arrives.
 */
using PusherClient;
using System;
using System.Windows.Forms;
using RestSharp;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Autodesk.Revit.DB;
using DataManagement.Util;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Text.Json;
using Autodesk.Revit.DB.Structure;

namespace DataManagement
{
    public class PusherControll : RestClient
    {
        private const string pusher_app_id = "<PUSHER_APP_ID>";
        private const string pusher_key = "<PUSHER_KEY>";
        private const string pusher_secret = "<PUSHER_SECRET>";
        private const string pusher_cluster = "eu";

        private const string pusher_app_id_m = "<PUSHER_APP_ID_M>";
        private const string pusher_key_m = "<PUSHER_KEY_M>";
        private const string pusher_secret_m = "<PUSHER_SECRET_M>";
        private const string pusher_cluster_m = "eu";
        public bool is_filterapp = false;
        /// <summary>
        /// Static, so every instance and every launch share one connection; DisconnectPusher
        /// unsubscribes all channels on it.
        /// </summary>
        public static Pusher VTpusher = new Pusher(pusher_key, new PusherOptions { Cluster = pusher_cluster });
        /// <summary>
        /// Runs on the Pusher client's thread, not in Revit's API context, so it only stores data
        /// and raises the external event.
        /// </summary>
        public void VTChannelListener(PusherEvent eventData)
        {
            List<String> stringlist = VTMessage(eventData);
            int status;
            // The loop body ends with break, so only the first string is parsed and any others are
            // ignored. A parse failure is shown but the event is still raised. An empty list
            // parses nothing, so the handler then works on tables left by an earlier message.
            for (int i=0;i<stringlist.Count;i++)
            {
               status= ConvertStringToDataTable(stringlist[i]);

                if (status != 0)
                {
                    MessageBox.Show("failed to parse the string to valid csv records:\n" + stringlist[i]);
                }
                break;
            }
                ApplicationSharedInfo.actiontype = ActionType.RunFamilyPlacerCmd;
            ApplicationSharedInfo.s_exEvent.Raise();
        }

        /// <summary>
        /// async void, so callers cannot await it. The method returns at its first await, and the
        /// unsubscribe, disconnect and optional message box finish later.
        /// </summary>
        public static async void DisconnectPusher(bool silent = false)
        {
            for (int i = 0; i < VTpusher.GetAllChannels().Count; i++)
            {
                await VTpusher.GetAllChannels()[i].UnsubscribeAsync();
            }
            await VTpusher.UnsubscribeAllAsync().ConfigureAwait(continueOnCapturedContext: false);
            await VTpusher.DisconnectAsync().ConfigureAwait(continueOnCapturedContext: false);
            VTpusher.GetAllChannels().Clear();

            if(!silent)
            MessageBox.Show("Pusher is now disconnected.");

        }

        /// <summary>
        /// Subscribes a new channel of a unique name and returns the name, which the commands
        /// append to the Filter App URL.
        /// </summary>
        public string VTSubscribeToNewChannel()
        {
            // Format "N" gives 32 hex digits without hyphens, so each launch gets its own channel
            // name.
            string channelName = "filterapp-" + Guid.NewGuid().ToString("N");
            VTSubscribe(channelName);
            return channelName;
        }

        /// <summary>
        /// async void, so VTSubscribeToNewChannel returns the name while ConnectAsync is still
        /// pending, and the browser page may open before the subscription exists. Failures are
        /// shown in a message box, not thrown.
        /// </summary>
        public async void VTSubscribe(string pusher_channel_name)
        {
            VTpusher.Error += ErrorHandler;
            try
            {
                // ConfigureAwait(false) lets Bind, and any error box, run on a pool thread rather
                // than Revit's UI thread.
                await VTpusher.ConnectAsync().ConfigureAwait(continueOnCapturedContext: false);
                PusherClient.Channel channel = await VTpusher.SubscribeAsync(pusher_channel_name)
                    .ConfigureAwait(continueOnCapturedContext: false);
                channel.Bind("message", VTChannelListener);
            }
            catch (Exception e)
            {
                MessageBox.Show("Error msg: "+e?.ToString());
            }
        }

        private List<String> VTMessage(PusherClient.PusherEvent eventData)
        {
            RestSharp.JsonObject jsonBody = SimpleJson.DeserializeObject<RestSharp.JsonObject>(eventData?.Data);
            List<String> stringlist = new List<string>();
            foreach (String key in jsonBody.Keys)
            {
                // Once any key is "msg", every value of the object is flattened, not only the one
                // under "msg". Array items and object values each become one string, and any other
                // value becomes its ToString text. With no "msg" key the list stays empty.
                if (key == "msg")
                {
                    foreach (object element in jsonBody.Values)
                    {
                        JsonArray jsarray = element as JsonArray;
                        if (jsarray != null) // For JsonArray in message
                        {
                            for (var i = 0; i < jsarray.Count; i++)
                            {
                                stringlist.Add(jsarray[i].ToString());
                            }
                        }
                        else
                        {
                            JsonObject jsonObj = element as JsonObject;
                            if (jsonObj != null)
                            {
                                for (var i = 0; i < jsonObj.Count; i++)
                                {
                                    stringlist.Add(jsonObj[i].ToString());
                                }
                            }
                            else
                            {
                                stringlist.Add(element.ToString());
                            }
                        }
                    }
                }
            }
            return stringlist;
        }
        /// <summary>
        /// Sets pusherMessageDatatype only when the text parses as a JSON object with a "datatype"
        /// property; a JSON null there gives "". Any exception, such as from malformed JSON or a
        /// non-object root, is swallowed and keeps the earlier value.
        /// </summary>
        void GetDataType(string stringFromPusher)
        {
            try
            {
                MessageManager.appendLogMessage("NA", "NA", "NA", "NA",
                        "msg from pusher:" + stringFromPusher);
                using (JsonDocument jsonDocument = JsonDocument.Parse(stringFromPusher))
                {
                    if (jsonDocument.RootElement.TryGetProperty("datatype", out JsonElement jsonElement))
                    {
                        ApplicationSharedInfo.pusherMessageDatatype = jsonElement.GetString() ?? string.Empty;

                        MessageManager.appendLogMessage("NA", "NA", "NA", "NA",
                        "msg from pusher:" + ApplicationSharedInfo.pusherMessageDatatype);
                    }
                }

            }

            catch
            {

            }
        }

        public const string taggedColumnName = @"GlassHouseJournalGUID";

        /// <summary>
        /// Returns 0 on success, -1 for empty input, -2 when the main part lacks the "," separator,
        /// and -3 when the main temp file is missing. It returns -12 or -13 for the same failures
        /// in the property part. The main table is stored before the property part is checked, so
        /// -12 and -13 still leave a new pusherJsonDatatable.
        /// </summary>
        private int ConvertStringToDataTable(string stringFromPusher)
        {
            GetDataType(stringFromPusher);
            string tokenForCsv = "\",\"";
            string tokenForPropertyData = @"],[";
            string stringForCsv = stringFromPusher;
            string stringForPropertyData = string.Empty;
            if(string.IsNullOrEmpty(stringFromPusher)) return -1;
            // The split is at the first "],[". For ["h","r1"],["p","v"], the main part keeps its
            // closing bracket as ["h","r1"], and the property part starts at its opening bracket
            // as ["p","v"].
            if(stringFromPusher.Contains(tokenForPropertyData))
            {
                int index = stringFromPusher.IndexOf(tokenForPropertyData);
                stringForCsv = stringFromPusher.Substring(0,index+ 1);
                stringForPropertyData = stringFromPusher.Substring(index + 2);
            }
            if(stringForCsv.Contains(tokenForCsv))
            {
                // Each "," between quoted items becomes a line break and the outer [" and "] are
                // dropped, so ["h","r1"] becomes the lines h and r1. A part holding a single item
                // has no separator and gives -2.
                string csv = stringForCsv.Replace(tokenForCsv, "\n").Replace("[\"", "").Replace("\"]", "") + "\n";
                string csvPath = Path.Combine(DataManagementUtils.baseDir, DataManagementUtils.TempCsvFileName);
                File.WriteAllText(csvPath, csv);
                // A failing write throws from WriteAllText and leaves this method, rather than
                // reaching the -3 branch.
                if (File.Exists(csvPath))
                {
                    ApplicationSharedInfo.pusherJsonDatatable = Utils.GetDataTabletFromCSVFile(csvPath, true);
                }
                else
                {
                    return -3;
                }

            }
            else
            {
                return -2;
            }
            // Without "],[" there is no property part, and the message succeeds with only the main
            // table.
            if (string.IsNullOrEmpty(stringForPropertyData))
            {
                return 0;
            }
            else if (stringForPropertyData.Contains(tokenForCsv))
            {
                string csv = stringForPropertyData.Replace(tokenForCsv, "\n").Replace("[\"", "").Replace("\"]", "") + "\n";
                string csvPath = Path.Combine(DataManagementUtils.baseDir, DataManagementUtils.TempPropertyCsvFileName);
                File.WriteAllText(csvPath, csv);
                if (File.Exists(csvPath))
                {
                    ApplicationSharedInfo.pusherJsonDatatable_propertyData = Utils.GetDataTabletFromCSVFile(csvPath, true);
                    return 0;
                }
                else
                {
                    return -13;
                }
            }
            else
            {
                return -12;
            }
        }

        
        /// <summary>
        /// Codes below 5000 are taken as server errors, and client exceptions are sorted by type.
        /// No branch logs, shows or rethrows anything, so every error stops here.
        /// </summary>
        private void ErrorHandler(object sender, PusherException error)
        {
            if ((int)error.PusherCode < 5000)
            {
                // Error received from the Pusher server; no further action is taken.
            }
            else
            {
                if (error is ChannelUnauthorizedException)
                {
                    // A private or sensitive pusher channel was attempted
                    // but failed to be authenticated by the authentication endpoint.
                }
                else if (error is ChannelAuthorizationFailureException)
                {
                    // The authentication endpoint is returning
                    // a status code other than 200 with the reason phrase in the response body.
                }
                else if (error is OperationTimeoutException)
                {
                    // A part of the action could not complete in a timely fashion and has timed out.
                }
                else if (error is ChannelDecryptionException)
                {
                    // The channel data could not be decrypted.
                }
            }

        }
    }
}
