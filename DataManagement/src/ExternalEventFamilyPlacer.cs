/*
 * Runs the family placer inside Revit's API context when a shared action flag asks for it. Execute
 * reads ApplicationSharedInfo.actiontype, and for either placer action closes the message form,
 * passes element ids to DataManagement_PlacerCmd.Execute_UISelection, flushes MessageManager and
 * shows the result text on failure. Placement only happens while
 * CommandFilterApp.S_configFormRunning is true. Otherwise the request is dropped. Either way the
 * shared request state is reset and the Pusher connection is closed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace DataManagement
{
    public class ExternalEventFamilyPlacer : IExternalEventHandler
    {
        public void Execute(UIApplication uiApp)
        {
            try
            {
                Autodesk.Revit.UI.UIDocument uiDoc = uiApp.ActiveUIDocument;

                #region Familie Platzieren
                // Any other action type falls through both branches and leaves the shared state
                // untouched.
                if (ApplicationSharedInfo.actiontype == ActionType.RunFamilyPlacerCmd)
                //Pusher - Platzierungswunsch für Familie
                {
                    try
                    {

                        // The flag is cleared before placement, so a second raise of this event
                        // does not place again.
                        if (CommandFilterApp.S_configFormRunning)
                        {
                            CommandFilterApp.msgForm?.Close();
                            CommandFilterApp.S_configFormRunning = false;

                            string resultMessage = string.Empty;
                            ElementSet elements = new ElementSet();

                            // Nimmt, sofern vorhanden, die ids aus der UI-Seitigen Selektion
                            // Empty Set bei null-Seitiger Selektion
                            ICollection<ElementId> newIds = new List<ElementId>();
                            // When there is no active document or selection, an empty id list is
                            // passed.
                            if (uiDoc != null && uiDoc.Selection != null)
                            {
                                newIds = uiDoc.Selection.GetElementIds();
                            }
                            // resultMessage is passed by ref, so text the placer adds is kept and
                            // extended below before it is shown.
                            Autodesk.Revit.UI.Result result = DataManagement_PlacerCmd.Execute_UISelection(uiApp, newIds, ref resultMessage, elements);

                            MessageManager.Flush();

                            if (result != Autodesk.Revit.UI.Result.Succeeded)
                            {
                                resultMessage += "\nFamilyPlacer did not run successful.";
                                MessageBox.Show(resultMessage);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        // Because this is a finally block, the reset and disconnect happen after
                        // success, after a skipped request (flag false) and after an exception, so
                        // the next event starts from ActionType.Unknown.
                        ApplicationSharedInfo.actiontype = ActionType.Unknown;
                        ApplicationSharedInfo.pusherJsonDatatable = null;
                        ApplicationSharedInfo.pusherJsonDatatable_propertyData = null;
                        ApplicationSharedInfo.pusherMessageDatatype = "";
                        PusherControll.DisconnectPusher(true);
                    }
                }
                else if (ApplicationSharedInfo.actiontype == ActionType.RunFamilyPlacerCmd_SingleFamily)
                    //Pusher - Platzierungswunsch für Familie
                {
                    try
                    {

                        if (CommandFilterApp.S_configFormRunning)
                        {
                            CommandFilterApp.msgForm?.Close();
                            CommandFilterApp.S_configFormRunning = false;

                            string resultMessage = string.Empty;
                            ElementSet elements = new ElementSet();

                            // The single-family request always passes an empty id list and never
                            // reads the current UI selection.
                            ICollection<ElementId> newIds = new List<ElementId>();
                            Autodesk.Revit.UI.Result result = DataManagement_PlacerCmd.Execute_UISelection(uiApp, newIds, ref resultMessage, elements);

                            MessageManager.Flush();

                            if (result != Autodesk.Revit.UI.Result.Succeeded)
                            {
                                resultMessage += "\nFamilyPlacer did not run successful.";
                                MessageBox.Show(resultMessage);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    finally
                    {
                        // Unlike the first branch, this reset leaves pusherMessageDatatype as it
                        // is.
                        ApplicationSharedInfo.actiontype = ActionType.Unknown;
                        ApplicationSharedInfo.pusherJsonDatatable = null;
                        ApplicationSharedInfo.pusherJsonDatatable_propertyData = null;
                        PusherControll.DisconnectPusher(true);
                    }
                }
                #endregion
            }
            catch (Exception exe)
            {
                // The outer catch covers errors outside the inner try blocks, for example reading
                // ActiveUIDocument. It shows the full exception text rather than only the message.
                MessageBox.Show(exe.ToString());
            }
        }
        /// <summary>
        /// Revit uses this string to identify the handler.
        /// </summary>
        public string GetName()
        {
            return "ExternalEventSharedElement";
        }
    }
}
