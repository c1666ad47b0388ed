/*
 * Adapts the host's ILfUIApplication entry point to the placer command. It forwards the UI
 * application, message, element set and the config's model file path to
 * DataManagement_PlacerCmd.Execute_ExternalAppCommand and returns that command's result unchanged.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.ApplicationServices;
using LfInterfaceLib;


namespace DataManagement
{
    public class DataManagement_PlacerCommand : ILfUIApplication
    {
        public Result RunUIApplication(UIApplication uiApp, ref string message,
            ElementSet elements, AddInConfigData configData)
        {
            // The collection is handed over empty, so this entry point supplies no element ids of
            // its own.
            System.Collections.Generic.ICollection<ElementId> selElementSet =new System.Collections.Generic.List<ElementId>();
            return DataManagement_PlacerCmd.Execute_ExternalAppCommand(uiApp, selElementSet, ref message, elements, configData.ModelFilePath);
        }

    }
}
