// Stand-in for the BIM host's API, not the real thing: selection, event arguments and the
// smaller namespaces.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs { }
}

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4 }
}

// Namespaces the project only opens with `using`: one small type each.
namespace Autodesk.Revit.DB.Architecture { public enum StairsRunJustification { Left, Center, Right } }
namespace Autodesk.Revit.DB.Electrical { public enum ElectricalSystemType { UndefinedSystemType } }
namespace Autodesk.Revit.DB.Mechanical { public enum DuctSystemType { UndefinedSystemType } }
namespace Autodesk.Revit.DB.Plumbing { public enum PipeSystemType { UndefinedSystemType } }
namespace Autodesk.Revit.DB.ExtensibleStorage { public enum AccessLevel { Public = 1, Vendor = 2, Application = 3 } }

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        readonly Document document;
        internal Selection(Document document) { this.document = document; }

        public ICollection<ElementId> GetElementIds() => document.SelectedIds.ToList();

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            document.SelectedIds.Clear();
            document.SelectedIds.AddRange(elementIds);
        }
    }
}

namespace Autodesk.Revit.Exceptions
{
    // What the host throws for an argument it refuses.
    public class ArgumentException : Exception
    {
        public ArgumentException(string message) : base(message) { }
    }
}

// A namespace the project only opens with `using`.
namespace Autodesk.Revit.UI.Events
{
    public class IdlingEventArgs : EventArgs { }
}
