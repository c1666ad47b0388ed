/*
 * Loads families named by a data table and places one instance of each type. The three public
 * entry points differ only in how they reach a document, and all of them end in PlaceFamilies.
 * Execute reads the UI selection, Execute_ExternalAppCommand can first open and activate a model,
 * and Execute_App takes the first open project document with no selection. PlaceFamilies sets up
 * logging and configuration, stores the journal GUIDs of the selected elements in
 * ApplicationSharedInfo, picks the rows, and runs PlaceRow for each row inside one transaction.
 * PlaceRow loads the family, finds or makes the row's type, binds and sets a shared parameter for
 * each column, and places that type once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace DataManagement
{
    /// <summary>
    /// The Family Placer: loads the families that the journal CSV (or a Filter App message) names,
    /// gives each row its type and type parameter values, and places one instance of each type.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class DataManagement_PlacerCmd : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            // With no active UI document or no selection the list stays empty, so the rows are
            // read as if nothing was selected.
            ICollection<ElementId> selected = new List<ElementId>();
            if (uiApp.ActiveUIDocument != null && uiApp.ActiveUIDocument.Selection != null)
            {
                selected = uiApp.ActiveUIDocument.Selection.GetElementIds();
            }
            return Execute_UISelection(uiApp, selected, ref message, elements);
        }

        public static Result Execute_UISelection(UIApplication uiApp, ICollection<ElementId> selected, ref string message, ElementSet elements)
        {
            // Every path ends here, so a missing active document fails before any configuration or
            // log work is done.
            if (uiApp.ActiveUIDocument == null)
            {
                message = "Family Placer: no active document.";
                return Result.Failed;
            }
            return PlaceFamilies(uiApp.ActiveUIDocument.Document, selected, ref message);
        }

        public static Result Execute_ExternalAppCommand(UIApplication uiApp, ICollection<ElementId> selected, ref string message, ElementSet elements, string modelFilePath)
        {
            // An empty or null path keeps the current document; otherwise the opened model becomes
            // the active document that Execute_UISelection then uses.
            if (!String.IsNullOrEmpty(modelFilePath))
            {
                uiApp.OpenAndActivateDocument(modelFilePath);
            }
            return Execute_UISelection(uiApp, selected, ref message, elements);
        }

        public static Result Execute_App(Application app, ref string message, ElementSet elementSet, string elements)
        {
            // Family documents are skipped, so with only family editors open the command fails
            // with a message.
            Document doc = app.Documents.Cast<Document>().FirstOrDefault(d => !d.IsFamilyDocument);
            if (doc == null)
            {
                message = "Family Placer: no open project document.";
                return Result.Failed;
            }
            return PlaceFamilies(doc, new List<ElementId>(), ref message);
        }

        private static Result PlaceFamilies(Document doc, ICollection<ElementId> selected, ref string message)
        {
            // The log page is set only once, while no path is set; its name carries a minute stamp
            // in the form log yyyy-MM-dd-HH-mm .txt under baseDir.
            if (String.IsNullOrEmpty(MessageManager.s_logpath))
            {
                MessageManager.SetLogPage(Path.Combine(DataManagementUtils.baseDir, "log" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm") + ".txt"));
            }
            ConfigueData.LoadData();
            // LoadData runs first and the XML is read after it; on failure the log is flushed so
            // the lines gathered so far still reach the file.
            if (!ConfigueData.LoadDataFromXml(Path.Combine(DataManagementUtils.baseDir, ConfigueData.ConfigXMLFileName)))
            {
                message = "Family Placer: loading the config XML failed.";
                MessageManager.Flush();
                return Result.Failed;
            }
            // Only the first listed shared parameter file is used; an empty list leaves the
            // application's current setting as it is.
            if (DataManagementUtils.S_SPFileList.Count > 0)
            {
                doc.Application.SharedParametersFilename = DataManagementUtils.S_SPFileList[0];
            }

            // Selected elements without a GUID, or whose parameter is empty, are dropped, so an
            // empty selection gives an empty list.
            ApplicationSharedInfo.parameterValueList = selected
                .Select(id => GetJournalGUID(doc.GetElement(id)))
                .Where(guid => !String.IsNullOrEmpty(guid))
                .ToList();
            // Rows that arrived in a message take precedence over the journal CSV; the second
            // argument is true only when no GUID was collected.
            DataTable rows = ApplicationSharedInfo.pusherJsonDatatable
                ?? Utils.GetDataTabletFromCSVFile(ConfigueData.JournalFileNameFilePath, ApplicationSharedInfo.parameterValueList.Count == 0);
            DataTable propertyRows = ApplicationSharedInfo.pusherJsonDatatable_propertyData;
            // Property rows also come from the message first; the CSV is read only if the file
            // exists, and otherwise propertyRows stays null.
            if (propertyRows == null && File.Exists(ConfigueData.PropertyValuesFile))
            {
                propertyRows = Utils.GetDataTabletFromCSVFile(ConfigueData.PropertyValuesFile);
            }

            if (ConfigueData.ClearFamilyContent)
            {
                Utils.ClearFamilyContent(doc);
            }

            // FamilyLocation names either the families' folder or a file in it.
            string familyFolder = Directory.Exists(ConfigueData.MaterialFilePath)
                ? ConfigueData.MaterialFilePath
                : Path.GetDirectoryName(ConfigueData.MaterialFilePath);
            string failedParams = string.Empty;
            // One transaction covers every row, and it is handed down so that parameter binding in
            // PlaceRow can work inside it.
            Transaction tran = new Transaction(doc, "Family Placer");
            tran.Start();
            foreach (DataRow row in rows.Rows)
            {
                // A throwing row is logged and its family name is added to failedParams, and the
                // loop goes on with the next row.
                try
                {
                    failedParams += PlaceRow(doc, row, propertyRows, familyFolder, tran);
                }
                catch (Exception ex)
                {
                    MessageManager.appendLogMessage(DataManagementUtils.S_currentVersion, row[DataManagementUtils.SkeletonFileName].ToString(),
                        MessageManager.s_failedStr, row[0].ToString(), "Placing failed: " + ex.Message);
                    failedParams += row[DataManagementUtils.SkeletonFileName] + ", ";
                }
            }
            // The transaction commits even when some rows failed, so the rows that did work are
            // kept.
            tran.Commit();

            if (!String.IsNullOrEmpty(failedParams))
            {
                message += "Family Placer: not set: " + failedParams;
            }
            MessageManager.Flush();
            // The result is Succeeded even with failures; these show only in message and in the
            // log.
            return Result.Succeeded;
        }

        /// <summary>
        /// Returns the names of the parameters that were not set, each followed by ", ". A family
        /// file that is not found is logged but returns an empty string.
        /// </summary>
        private static string PlaceRow(Document doc, DataRow row, DataTable propertyRows, string familyFolder, Transaction tran)
        {
            // Column 0 holds the row's GUID, which also matches the property rows.
            string guid = row[0].ToString();
            string familyName = row[DataManagementUtils.SkeletonFileName].ToString();
            string typeName = row[DataManagementUtils.TypeHeader].ToString();

            // Only an exact familyName.rfa matches; with subfolders searched, the first file found
            // wins.
            string familyPath = Directory.GetFiles(familyFolder, familyName + ".rfa",
                ConfigueData.RfaSubfolderIncluded ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).FirstOrDefault();
            Family family;
            if (familyPath == null || !doc.LoadFamily(familyPath, new RevitDBApp.NewFamilyLoadOption(), out family))
            {
                MessageManager.appendLogMessage(DataManagementUtils.S_currentVersion, familyName, MessageManager.s_failedStr, guid,
                    "Family file not found: " + familyName + ".rfa in " + familyFolder);
                return string.Empty;
            }

            List<FamilySymbol> symbols = family.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id)).ToList();
            // An existing type with the row's name is used; otherwise the skeleton type, or if it
            // is missing the first type, is duplicated under that name. For example, types
            // {ToBeDeleted, Default} and row type W600 give a copy of ToBeDeleted named W600. A
            // family with no types throws here, and the row is then logged as failed.
            FamilySymbol symbol = symbols.FirstOrDefault(s => s.Name == typeName)
                ?? (FamilySymbol)(symbols.FirstOrDefault(s => s.Name == DataManagementUtils.FamilyType_ToBeDeleted) ?? symbols[0]).Duplicate(typeName);
            if (!symbol.IsActive)
            {
                // Revit needs an active symbol before NewFamilyInstance can place it.
                symbol.Activate();
            }

            string failedParams = string.Empty;
            // Shared parameters are bound only to the family's own category.
            IList<BuiltInCategory> categories = new List<BuiltInCategory> { (BuiltInCategory)family.FamilyCategory.Id.IntegerValue };
            IEnumerable<DataRow> valueRows = new[] { row };
            if (propertyRows != null)
            {
                // The row itself comes first, then every property row whose first column equals
                // its GUID, so a later value for the same column is set after an earlier one.
                valueRows = valueRows.Concat(propertyRows.Rows.Cast<DataRow>().Where(r => r[0].ToString() == guid));
            }
            foreach (DataRow valueRow in valueRows)
            {
                foreach (DataColumn column in valueRow.Table.Columns)
                {
                    string name = column.ColumnName;
                    // Only the family-name and type columns are skipped; every other column, the
                    // first included, is taken as a parameter name.
                    if (name == DataManagementUtils.SkeletonFileName || name == DataManagementUtils.TypeHeader)
                    {
                        continue;
                    }
                    ShareParameterData parameterData = new ShareParameterData { GroupName = Utils.CommonGroup, ParamName = name, Visible = true };
                    // The type is searched for the parameter only after binding succeeds; a failed
                    // binding or a missing parameter adds the name to the failures.
                    Parameter parameter = Utils.CreateRebindingSharedParameter(doc, categories, Utils.CommonGroup, parameterData, tran)
                        ? symbol.LookupParameter(name)
                        : null;
                    if (parameter == null)
                    {
                        failedParams += name + ", ";
                        continue;
                    }
                    failedParams += Utils.SetParameterValue(doc, parameter, valueRow[column].ToString(), tran);
                }
            }

            // The list was read before Duplicate, so the skeleton is found here and deleted. It is
            // kept when it is itself the chosen type, that is, when the row's type has the
            // skeleton's name.
            FamilySymbol skeleton = symbols.FirstOrDefault(s => s.Name == DataManagementUtils.FamilyType_ToBeDeleted);
            if (skeleton != null && skeleton.Id != symbol.Id)
            {
                doc.Delete(skeleton.Id);
            }

            // An instance is placed only when none of this type exists yet, so running again adds
            // none; it goes at the origin as non-structural.
            bool placed = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Any(instance => instance.Symbol.Id == symbol.Id);
            if (!placed)
            {
                doc.Create.NewFamilyInstance(XYZ.Zero, symbol, StructuralType.NonStructural);
            }
            MessageManager.appendLogMessage(DataManagementUtils.S_currentVersion, familyName + ":" + typeName,
                String.IsNullOrEmpty(failedParams) ? MessageManager.s_succeededStr : MessageManager.s_failedStr, guid,
                String.IsNullOrEmpty(failedParams) ? "Placed" : "Placed; not set: " + failedParams);
            return failedParams;
        }

        /// <summary>
        /// The element's own GlassHouseJournalGUID, else its type's.
        /// </summary>
        private static string GetJournalGUID(Element element)
        {
            // A null element gives null. Otherwise the element's own parameter is tried first, and
            // for a family instance the parameter of its type is the fallback.
            Parameter parameter = element?.LookupParameter(DataManagementUtils.GlasshouseGUID)
                ?? (element as FamilyInstance)?.Symbol?.LookupParameter(DataManagementUtils.GlasshouseGUID);
            return parameter?.AsString();
        }
    }
}
