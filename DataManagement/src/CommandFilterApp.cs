using System;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using DataManagement.Util;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Events;
using RestSharp;

namespace DataManagement
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    class CommandFilterApp : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData,ref string message,ElementSet elements)
        {
            try
            {
                // A return value of 1 cancels the command. An exception from the check is only
                // shown, and launching then continues.
                if(1== VersionCheckHandler.CheckVersion(false))
                {
                    return Result.Cancelled;
                }
            }catch(Exception e)
            {
                MessageBox.Show(e.Message);
            }
            ExternalEventFamilyPlacer externalEvent = new ExternalEventFamilyPlacer();
            // ExternalEvent.Create needs a valid Revit API context, so the event is created here
            // and the Pusher listener only raises it. Each run replaces the shared event and
            // releases the one before.
            ApplicationSharedInfo.s_exEvent?.Dispose();
            ApplicationSharedInfo.s_exEvent = Autodesk.Revit.UI.ExternalEvent.Create(externalEvent);

            // The log path is set once per session, with the launch minute in its name, as "log" +
            // yyyy-MM-dd-HH-mm + ".txt".
            if (String.IsNullOrEmpty(MessageManager.s_logpath))
            {
                MessageManager.SetLogPage(Path.Combine(DataManagementUtils.baseDir, "log" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm") + ".txt"));
            }
            if (!ConfigueData.LoadDataFromXml(Path.Combine(DataManagementUtils.baseDir, ConfigueData.ConfigXMLFileName)))
            {
                
                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA",
                        "Launching Filter-app page: failed.");
                MessageManager.Flush();
                return Result.Failed;
            }

            
            PusherControll pusher = new PusherControll();

            // The channel name subscribed here is appended to the configured base URL. The
            // "&generationid" part below expects the result to already hold a query string.
            string url = ConfigueData.FilterAppURL + pusher.VTSubscribeToNewChannel();

            string generationId = CommandFilterAppUtil.GetSelectSingElementGUID(commandData);
            if(!String.IsNullOrEmpty(generationId))
            {
                url += "&generationid=" + Uri.EscapeDataString(generationId);
            }
            
            using (Process process = new Process())
            {
                // UseShellExecute hands the URL to the shell, so it opens in the default browser.
                // Disposing the Process leaves the browser running.
                process.StartInfo.FileName = url;
                process.StartInfo.UseShellExecute = true;
                process.Start();
            }
            msgForm = new ConfigurationMessageForm();
            S_configFormRunning = true;
            msgForm.TopMost = false;
            // The dialog runs on a pool thread so that Execute returns at once instead of waiting
            // for it to close. It shows the form made here, even if a later launch has replaced
            // msgForm by then, and disposes it once closed.
            ConfigurationMessageForm form = msgForm;
            System.Threading.Tasks.Task.Run(() =>
            {
                form.ShowDialog(form.Owner);
                form.Dispose();
            });
            MessageManager.appendLogMessage("NA", "NA", MessageManager.s_succeededStr, "NA",
                    "Filter-app page is launched");

            return Result.Succeeded;
        }

        public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories)
        {
            return true;
        }
        /// <summary>
        /// CommandFilterApp_VGP sets these same fields, so both commands share one form.
        /// </summary>
        public static bool S_configFormRunning = false;
        public static ConfigurationMessageForm msgForm = null;
    }
}
