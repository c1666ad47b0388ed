/*
 * Static fields shared between the Revit commands, the Pusher listener and the external-event
 * handler. The listener stores parsed tables and the action type here, then raises s_exEvent so
 * the handler can read them inside Revit's API context.
 */
using Autodesk.Revit.UI;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace DataManagement
{
    public class ApplicationSharedInfo
    {
        public static ExternalEvent s_exEvent;

        public static string parameterName;
        public static string parameterValue;
        public static string familyName;
        public static string familyType;
        public static string columnHeader;
        public static int rowIndex;
        public static int targetedColIndex = 0;
        public static ActionType actiontype;
        public static List<string> parameterValueList= new List<string>();
        public static Hashtable IndexVersionInfo;
        public static DataTable pusherJsonDatatable;

        /// <summary>
        /// Filled only when a message carries a property part; otherwise it keeps the table from an
        /// earlier message.
        /// </summary>
        public static DataTable pusherJsonDatatable_propertyData;
        public static string pusherJsonDatatable_propertyData_familyName;
        public static string pusherMessageDatatype = "";
        public static string message = string.Empty;
    }
}
