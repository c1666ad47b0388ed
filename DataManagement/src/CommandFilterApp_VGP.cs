/*
 * Revit commands that open the VGP Filter App page in the default browser, tied to a fresh Pusher
 * channel and, when exactly one element is selected, to its GenerationID. After launching they
 * show a status form without blocking Revit. CommandFilterAppUtil reads the GenerationID from the
 * selected element or its family type.
 */
using System;
using System.Linq;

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
    class CommandFilterApp_VGP : IExternalCommand, IExternalCommandAvailability
    {
        public Result Execute(ExternalCommandData commandData,ref string message,ElementSet elements)
        {
            try
            {
                // A return of 1 cancels the command. An exception from the check is only shown,
                // and the launch then goes on.
                if(1== VersionCheckHandler.CheckVersion(false))
                {
                    return Result.Cancelled;
                }
            }catch(Exception e)
            {
                MessageBox.Show(e.Message);
            }
            ExternalEventFamilyPlacer externalEvent = new ExternalEventFamilyPlacer();
            // The event must exist before the subscription below, because the listener raises it
            // when a message arrives.
            ApplicationSharedInfo.s_exEvent?.Dispose();
            ApplicationSharedInfo.s_exEvent = Autodesk.Revit.UI.ExternalEvent.Create(externalEvent);

            // The log path is set only on the first launch in a session, so later launches append
            // to that file.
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

            // The channel name is appended with no separator, so the configured URL must end where
            // the name belongs. The result then reads as the URL followed by "filterapp-" and 32
            // hex digits.
            string url = ConfigueData.FilterAppURL_VGP + pusher.VTSubscribeToNewChannel();

            string generationId = CommandFilterAppUtil.GetSelectSingElementGUID(commandData);
            if(!String.IsNullOrEmpty(generationId))
            {
                url += "&generationid=" + Uri.EscapeDataString(generationId);
            }
            
            // UseShellExecute hands the URL to the shell, which opens the default browser.
            // Disposing the Process object does not close the browser.
            using (Process process = new Process())
            {
                process.StartInfo.FileName = url;
                process.StartInfo.UseShellExecute = true;
                process.Start();
            }
            // The form is kept in CommandFilterApp's static fields, so both commands share one
            // form slot and one running flag.
            CommandFilterApp.msgForm = new ConfigurationMessageForm();
            CommandFilterApp.S_configFormRunning = true;
            CommandFilterApp.msgForm.TopMost = false;
            ConfigurationMessageForm form = CommandFilterApp.msgForm;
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
    }
    public static class CommandFilterAppUtil
    {
        /// <summary>
        /// Returns the GenerationID text only when exactly one element is selected, and an empty
        /// string in every other case. For example, two selected elements or none give "".
        /// </summary>
        public static string GetSelectSingElementGUID(ExternalCommandData commandData)
        {
            string generationId = string.Empty;
            string parameterName = "GenerationID";
            if (commandData.Application.ActiveUIDocument != null && commandData.Application.ActiveUIDocument.Selection != null)
            {
               var  selectedElementIdList = commandData.Application.ActiveUIDocument.Selection.GetElementIds().ToList();
                if (selectedElementIdList.Count == 1)
                {
                    var parameter = (commandData.Application.ActiveUIDocument.Document.GetElement(selectedElementIdList[0]))?.LookupParameter(parameterName);
                    // When the instance has no such parameter and is a FamilyInstance, the
                    // type-level parameter on its symbol is tried next.
                    if (parameter == null)
                    {
                        var element = commandData.Application.ActiveUIDocument.Document.GetElement(selectedElementIdList[0]);
                        if (element != null)
                        {
                            var familyInstance = element as FamilyInstance;
                            if(familyInstance!=null)
                            {
                                var familySymbol = familyInstance.Symbol;
                                if (familySymbol != null)
                                {
                                    parameter = familySymbol.LookupParameter(parameterName);
                                }
                            }
                        }

                        
                    }
                    // AsString gives null for a parameter that is not text, and the ?? turns that
                    // into "".
                    generationId = parameter?.AsString() ?? string.Empty;
                }
                
            }
            return generationId;
        }
    }
}
