/*
 * Plain data holders that pair a Revit built-in category with the shared parameters (group, name,
 * visibility) to attach to it.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
namespace DataManagement
{
    public class SharedParamsInfo
    {
        public BuiltInCategory Category { get; set; }
        public IList<ShareParameterData> Parameters { get; set; }
    }
    public class ShareParameterData
    {
        public string GroupName { get; set; }
        public string ParamName { get; set; }
        public bool Visible { get; set; }
    }
}
