using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DataManagement
{
    /// <summary>
    /// Finds a BuiltInParameterGroup by the name the host shows for it, e.g. "Materials and
    /// Finishes" gives PG_MATERIALS; a name it does not know gives INVALID.
    /// </summary>
    public class BuiltInParameterGroupLookup
    {
        private readonly Dictionary<string, BuiltInParameterGroup> m_groups =
            new Dictionary<string, BuiltInParameterGroup>(StringComparer.OrdinalIgnoreCase);

        public BuiltInParameterGroupLookup()
        {
            foreach (BuiltInParameterGroup group in Enum.GetValues(typeof(BuiltInParameterGroup)))
            {
                string label = LabelUtils.GetLabelFor(group);
                if (!m_groups.ContainsKey(label))
                {
                    m_groups.Add(label, group);
                }
            }
        }

        public BuiltInParameterGroup this[string groupName]
        {
            get
            {
                BuiltInParameterGroup group;
                return m_groups.TryGetValue(groupName, out group) ? group : BuiltInParameterGroup.INVALID;
            }
        }
    }
}
