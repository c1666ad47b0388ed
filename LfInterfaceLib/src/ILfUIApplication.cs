/*
 * Contract for running a Revit UI command with AddInConfigData, returning a Revit Result.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace LfInterfaceLib
{
    public interface ILfUIApplication
    {
        Result RunUIApplication(UIApplication uiApp, ref string message, ElementSet elements, AddInConfigData configData);
    }
}
