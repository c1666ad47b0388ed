/*
 * Answers Revit's prompts when a loaded family already exists, so the load always goes ahead while
 * the project's current parameter values are kept.
 */
using Autodesk.Revit.DB;

namespace RevitDBApp
{
    public class NewFamilyLoadOption : IFamilyLoadOptions
    {
        public virtual bool OnFamilyFound(bool familyInUse, out bool overwriteParameterValues)
        {
            overwriteParameterValues = false;
            return true;
        }


        public virtual bool OnSharedFamilyFound(
            Family sharedFamily,
            bool familyInUse,
            out FamilySource source,
            out bool overwriteParameterValues)
        {
            overwriteParameterValues = false;
            // For a shared nested family, the version inside the family being loaded is used.
            source = FamilySource.Family;
            return true;
        }
    }
}
