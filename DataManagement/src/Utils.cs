/*
 * Loads table rows from a semicolon-separated CSV file or URL and writes values into a Revit
 * document: it binds shared parameters to categories, sets or associates parameter values, and
 * deletes family instances. GetDataTabletFromCSVFile keeps the first data row and, when filtering,
 * only rows whose first field is in ApplicationSharedInfo.parameterValueList. It also records the
 * skeleton family name in ApplicationSharedInfo. CreateRebindingSharedParameter relies on
 * DocHasShareParameter, which searches document bindings and then the shared parameter file, and
 * on HasShareParameter for each category. The methods that take a transaction open their own only
 * when none is passed, so a caller that passes one must already have started it. Problems go to
 * MessageManager, which writes them out only on Flush.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using System.Data;
using Autodesk.Revit.ApplicationServices;
namespace DataManagement
{
    public class Utils
    {
        public static readonly string CommonGroup = "Standard parameters";
        /// <summary>
        /// Any exception from the download is caught, logged with the URL and its message, and
        /// flushed at once, and the result is false. A target folder that does not exist therefore
        /// ends here too. On success the file at downloadedFilePath is overwritten.
        /// </summary>
        public static bool DownloadFile(string url, string downloadedFilePath)
        {
            using (System.Net.WebClient webClient = new System.Net.WebClient())
            {
                try
                {
                    webClient.DownloadFile(url, downloadedFilePath);                    
                    return true;
                }
                catch (Exception ex)
                {
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", "Downloading file from " + url + ": failed.");
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", ex.Message);
                    MessageManager.Flush();
                    return false;
                }
            }
        }
        /// <summary>
        /// The first line is the header. Every later line becomes a row, trimmed to the column
        /// count, and is added only if it passes the filter. The table is returned with its rows in
        /// file order.
        /// </summary>
        public static System.Data.DataTable GetDataTabletFromCSVFile(string filePath, bool noFilter = true)
        {
            System.Data.DataTable csvData = new System.Data.DataTable();
            try
            {               
                //This block of if condition of code is to support to get csv from URL:
                if (!File.Exists(filePath) && Uri.IsWellFormedUriString(filePath, UriKind.Absolute))
                {
                    filePath = DownloadURL(filePath);
                }
                using (TextFieldParser csvReader = new TextFieldParser(filePath))
                {
                    // Only ';' separates fields. Quoted fields may hold semicolons or commas
                    // without being split.
                    csvReader.SetDelimiters(new string[] { ";" });
                    csvReader.HasFieldsEnclosedInQuotes = true;
                    //Read columns from CSV file
                    string[] columns = csvReader.ReadFields();
                    foreach (string column in columns)
                    {
                        // Leading and trailing '*' are stripped from headers, e.g. "*GUID*"
                        // becomes "GUID". Two headers that trim to the same name make Columns.Add
                        // throw.
                        DataColumn datacolumn = new DataColumn(column.Trim('*'));
                        datacolumn.AllowDBNull = true;
                        csvData.Columns.Add(datacolumn);
                    }
                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_ignoredStr, "NA", String.Format("Applying filtering by the selected GUIDs: {0}", ApplicationSharedInfo.parameterValueList.ToSingleString(';')));
                    //Read rest of the data             
                    int index = 0;
                    while (!csvReader.EndOfData)
                    {
                        string[] fieldData = csvReader.ReadFields();
                        DataRow row = csvData.NewRow();
                        // Fields past the last column, e.g. after a trailing separator, have no cell.
                        for (int i = 0; i < fieldData.Length && i < csvData.Columns.Count; i++)
                        {
                            if (fieldData[i] == null)
                                fieldData[i] = string.Empty;
                            
                            row[i] = fieldData[i];
                        }
                        // index counts rows read, not rows kept, so 0 is the first line after the
                        // header and always passes. Example with noFilter false and
                        // parameterValueList holding only "A": rows starting "X", "A" and "B" keep
                        // X (first row) and A, and drop B.
                        if (index == 0 || noFilter || ApplicationSharedInfo.parameterValueList.Contains(fieldData[0]))
                        {
                            csvData.Rows.Add(row);
                            try
                            {
                                // Each kept row overwrites the stored family name, so the value
                                // from the last kept row is the one left. A failed lookup is
                                // logged and does not stop the reading.
                                if (columns.Contains(DataManagementUtils.SkeletonFileName))
                                    ApplicationSharedInfo.pusherJsonDatatable_propertyData_familyName = row[DataManagementUtils.SkeletonFileName].ToString();
                            }
                            catch
                            {
                                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_failedStr, "NA", String.Format("SkeletonFileName is not found from the received pusher message"));
                            }
                            if (!noFilter)
                            {
                                if (index == 0)
                                {
                                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_succeededStr, "NA", String.Format("CSV record passed the filter because it is the first row(basic family): {0}", fieldData[0]));
                                }
                                else
                                {
                                    MessageManager.appendLogMessage("NA", "NA", MessageManager.s_succeededStr, "NA", String.Format("CSV record passed the filter by matching GUID: {0}", fieldData[0]));
                                }
                            }
                        }                            

                        index++;
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure reaches the caller, and no partial table is returned.
                throw ex;
            }
            return csvData;
        }
        /// <summary>
        /// Every download goes to the same file under LocalApplicationData\FamilyUpdater, and each
        /// call overwrites the last one. The folder is created if it is missing. Download errors
        /// are not caught here and reach GetDataTabletFromCSVFile's caller.
        /// </summary>
        public static string DownloadURL(string url)
        {
            string path = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FamilyUpdater");
            string downloadPath = Path.Combine(path, "downloadedCSV.csv");
            Directory.CreateDirectory(path);
            using (System.Net.WebClient webClient = new System.Net.WebClient())
            {
                webClient.DownloadFile(url, downloadPath);
            }
            if (File.Exists(downloadPath))
            {
                return downloadPath;
            }
            else
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Only .pcp files directly in the folder are deleted, not those in subfolders. The return
        /// value is always 0.
        /// </summary>
        public static int ClearOutputFiles(string outputLocation)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(outputLocation);
            foreach (var file in dirInfo.GetFiles("*.pcp", System.IO.SearchOption.TopDirectoryOnly))
            {
                File.Delete(file.FullName);
            }
            return 0;
        }
        /// <summary>
        /// Deletes every FamilyInstance in the document except the ids in idsExclud. doc.Delete
        /// changes the document, so a transaction must already be open. The return value is always
        /// 0.
        /// </summary>
        private static int DeleteFamilyInstances(Document doc, List<ElementId> idsExclud = null)
        {
            int iRtn = 0;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(FamilyInstance));

            if (idsExclud != null)
            {
                collector.Excluding(idsExclud);
            }

            doc.Delete(collector.ToElementIds());

            return iRtn;
        }
        /// <summary>
        /// Deletes every Family element. Like DeleteFamilyInstances it needs an open transaction
        /// and always returns 0.
        /// </summary>
        private static int DeleteFamilies(Document doc)
        {
            int iRtn = 0;
            FilteredElementCollector collector = new FilteredElementCollector(doc);
            collector.OfClass(typeof(Family));

            doc.Delete(collector.ToElementIds());

            return iRtn;
        }
        /// <summary>
        /// Only family instances are removed here; Family elements stay. All of it runs in one
        /// transaction. An exception rolls that transaction back and is logged as IGNORED rather
        /// than thrown. The result is 0 in every case.
        /// </summary>
        public static int ClearFamilyContent(Document doc, List<ElementId> idsExclud = null)
        {
            int iRtn = 0;
            Transaction tran = new Transaction(doc, "ClearFamilyContent");
            tran.Start();
            try
            {
                DeleteFamilyInstances(doc, idsExclud);

                MessageManager.appendLogMessage(DataManagementUtils.S_currentVersion, "NA", MessageManager.s_succeededStr, "NA", "Clear Family Instances done");

                tran.Commit();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                MessageManager.appendLogMessage(DataManagementUtils.S_currentVersion, "NA", MessageManager.s_ignoredStr, "NA", ex.Message);
                tran.RollBack();
            }

            return iRtn;
        }
        /// <summary>
        /// Binds the parameter to each category in turn. Example: a parameter found only in the
        /// shared parameter file, with categories Doors then Windows. Doors gets a new type binding
        /// through Insert. On the Windows pass, DocHasShareParameter now finds that binding in the
        /// document, Windows is added to it, Insert fails because the parameter is already bound,
        /// and ReInsert replaces the binding. The result is true only when no category was left
        /// without a parameter and no bind failed.
        /// </summary>
        public static bool CreateRebindingSharedParameter(Document revitDoc, IList<BuiltInCategory> categories, string groupName, ShareParameterData parameter, Transaction tran_AddSharedParameter = null)
        {
            if (categories.Count == 0)
                return false;
            try
            {
                //Categories
                Autodesk.Revit.ApplicationServices.Application app = revitDoc.Application;
                CategorySet myCategories = app.Create.NewCategorySet();
                bool bBindFailed = false;
                foreach (var category in categories)
                {
                    // bFoundInDoc means this category already has a type binding.
                    // bFoundInSharedParamFile is set only in the else branch, when the name was
                    // found neither in the document nor in the file.
                    bool bFoundInDoc = false;
                    bool bFoundInSharedParamFile = false;
                    ElementBinding existingbinding = null;
                    Definition existingdef = null;
                    if (DocHasShareParameter(revitDoc, parameter.ParamName, ref existingbinding, ref existingdef))
                    {
                        if (HasShareParameter(revitDoc, category, parameter.ParamName))
                        {
                            bFoundInDoc = true;
                        }
                        else
                        {
                            // A null binding means the definition came only from the file. A type
                            // binding holding just this category is created, and a category
                            // missing from the document is skipped.
                            if(existingbinding == null)
                            {
                                CategorySet newCategories = app.Create.NewCategorySet();
                                var docCategory = revitDoc.Settings.Categories.get_Item(category);
                                if (docCategory == null)
                                {
                                    continue;
                                }
                                newCategories.Insert(docCategory);
                                existingbinding = app.Create.NewTypeBinding(newCategories);
                            }
                           
                            // For a new binding the category is already in its set, so the later
                            // Insert into binding.Categories adds nothing new.
                            if (existingbinding == null  || existingdef == null || revitDoc.Settings.Categories.get_Item(category) == null)
                            {
                                continue;
                            }
                            // With no caller transaction, each category is bound in its own
                            // transaction. Otherwise the caller's transaction must already be
                            // started.
                            Transaction tran = tran_AddSharedParameter == null ? new Transaction(revitDoc, "binding Shared Params") : null;
                            if (tran != null)
                            {
                                tran.Start();
                            }
                            existingbinding.Categories.Insert(revitDoc.Settings.Categories.get_Item(category));
                            try
                            {
                                BuiltInParameterGroup paramgroup = existingdef.ParameterGroup;

                                // A definition with no group goes under its shared parameter file
                                // group name, or "General" if it has none. That name is mapped by
                                // its host label through BuiltInParameterGroupLookup, and an
                                // unknown label gives INVALID.
                                if (paramgroup == BuiltInParameterGroup.INVALID)
                                {
                                    ExternalDefinition extdef = existingdef as ExternalDefinition;
                                    string groupname = "General";
                                    if (extdef != null && extdef.OwnerGroup != null && !String.IsNullOrEmpty(extdef.OwnerGroup.Name))
                                    {
                                        groupname = extdef.OwnerGroup.Name;
                                    }
                                    if (groupname != null)
                                    {
                                        BuiltInParameterGroupLookup groupLookup = new BuiltInParameterGroupLookup();
                                        paramgroup = groupLookup[groupname];
                                    }
                                }

                                // Insert returns false when the definition is already bound, and
                                // ReInsert then replaces that binding with the one that now holds
                                // the added category. A message box is shown only when both fail.
                                if (!revitDoc.ParameterBindings.Insert(existingdef, existingbinding, paramgroup))
                                {
                                    if (!revitDoc.ParameterBindings.ReInsert(existingdef, existingbinding, paramgroup))
                                    {

                                        MessageBox.Show(string.Format("Error in Binding Shared Param: {0}", existingdef.Name));
                                        bBindFailed = true;
                                    }
                                }
                            }
                            catch(Exception ex)
                            {
                                MessageBox.Show(string.Format("Error in Binding Shared Param: {0}", ex.Message));
                                bBindFailed = true;
                            }
                            if (tran != null)
                            {
                                if (tran.Commit() != TransactionStatus.Committed)
                                {
                                    MessageBox.Show("rebinding Problem");
                                    bBindFailed = true;
                                }
                            }
                        }
                    }
                    else
                    {                        
                        bFoundInSharedParamFile = true;
                    }

                    // Only categories where the parameter was found nowhere, and which exist in
                    // this document, reach myCategories. A non-empty set is therefore logged as
                    // "not found".
                    if (bFoundInDoc)
                        continue;
                    else if (!bFoundInSharedParamFile)
                    {
                        continue;
                    }
                    var cat = revitDoc.Settings.Categories.get_Item(category);
                    if (cat == null)
                    {
                        continue;
                    }
                    myCategories.Insert(cat);
                }
                // An empty set means every category was bound, already bound, or skipped. Even
                // then, one failed bind makes the result false.
                if (myCategories.IsEmpty)
                    return !bBindFailed;
                MessageManager.appendLogMessage("NA", parameter.ParamName, "FAIL", "NA", "The parameter is not found in the sharedparameters file");
                return false;
            }
            catch (Exception ex)
            {
                // Any exception thrown outside the inner try is logged with its full text and
                // gives false. Bindings already committed stay in place.
                string errorMsg = "Failed to create shared parameters due to exception: " + ex.ToString();
                MessageManager.appendLogMessage("NA", parameter.ParamName, "NA", "NA", errorMsg);
                return false;
            }
        }
        /// <summary>
        /// Names are compared case-insensitively, and document bindings are searched before the
        /// shared parameter file. The first match wins. When the name is found only in the file,
        /// existingbinding comes back null, and the ref values are left unchanged when nothing is
        /// found.
        /// </summary>
        public static bool DocHasShareParameter(Document revitDoc, string paramName, ref ElementBinding existingbinding, ref Definition def)
        {
            BindingMap bindingMap = revitDoc.ParameterBindings;
            DefinitionBindingMapIterator pbmItor = bindingMap.ForwardIterator();
            pbmItor.Reset();

            while (pbmItor.MoveNext())
            {
                Definition currentDef = pbmItor.Key;
                if (string.Compare(currentDef.Name, paramName, true) == 0)
                {
                    var binding = bindingMap.get_Item(currentDef) as ElementBinding;
                    existingbinding = binding;
                    def = currentDef;
                    return true;
                }
            }
            // No shared parameter file is set: the parameter is not found.
            DefinitionFile pFile = revitDoc.Application.OpenSharedParameterFile();
            if (pFile == null)
                return false;
            foreach (DefinitionGroup group in pFile.Groups)
            {
                foreach (Definition currentDef in group.Definitions)
                {
                    if (string.Compare(currentDef.Name, paramName, true) == 0)
                    {
                        existingbinding = null;
                        def = currentDef;
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// True only if a type binding with this name includes the category. Instance bindings are
        /// skipped, so a parameter bound per instance counts as not present.
        /// </summary>
        public static bool HasShareParameter(Document revitDoc, BuiltInCategory category, string paramName)
        {
            BindingMap bindingMap = revitDoc.ParameterBindings;
            DefinitionBindingMapIterator pbmItor = bindingMap.ForwardIterator();
            pbmItor.Reset();

            while (pbmItor.MoveNext())
            {
                Definition currentDef = pbmItor.Key;
                if (string.Compare(currentDef.Name, paramName, true) != 0)
                    continue;
                var binding = bindingMap.get_Item(currentDef) as ElementBinding;
                if (binding is InstanceBinding)
                    continue;
                CategorySet catSet = binding.Categories;
                foreach (Category cat in catSet)
                {
                    // Built-in categories have ids equal to their BuiltInCategory value, so the
                    // enum is compared as an int.
                    if ((int)category == cat.Id.IntegerValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// The prefix is matched case-sensitively. "ASSOCIATE:Width" gives "Width" and true, and
        /// "ASSOCIATE:" alone gives an empty name and true. Null, empty or unprefixed values give
        /// false with an empty name.
        /// </summary>
        private static bool IsAssociatedParameterValue(string value, out string associatedValue)
        {
            associatedValue = string.Empty;
            if (string.IsNullOrEmpty(value))
                return false;
            else if (!value.StartsWith("ASSOCIATE:"))
                return false;
            else
            {
                int iIndex = "ASSOCIATE:".Length;
                associatedValue = value.Substring(iIndex, value.Length - iIndex);
                return true;
            }
        }
        /// <summary>
        /// In a family document the parameter is tied to a family parameter; in a project it is
        /// tied to a global parameter. Both kinds are looked up by name. It runs inside the
        /// transaction that SetParameterValue opened or was given.
        /// </summary>
        private static bool SetAssociatedParameter(Document doc, Parameter p, string associatedParaName)
        {
            if (doc.IsFamilyDocument)
            {
                MessageManager.appendLogMessage("NA", p.Definition.Name, MessageManager.s_ignoredStr, "NA", "Try to set associated family parameter for FamilyDocument");
                if (!doc.FamilyManager.CanElementParameterBeAssociated(p))
                {
                    MessageManager.appendLogMessage("NA", p.Definition.Name, MessageManager.s_ignoredStr, "NA", "The parameter can not be associated");
                    return false;
                }
                // The name must match exactly, with case, and the first family parameter found is
                // used.
                var familyPara = doc.FamilyManager.GetParameters().FirstOrDefault(x => x.Definition.Name == associatedParaName);
                if (familyPara != null)
                {
                    doc.FamilyManager.AssociateElementParameterToFamilyParameter(p, familyPara);
                }
                else
                {
                    MessageManager.appendLogMessage("NA", p.Definition.Name, "FAIL", "NA", "The associated parameter is not found in the family");
                    return false;
                }
                return true;
            }
            if (!p.CanBeAssociatedWithGlobalParameters())
            {
                MessageManager.appendLogMessage("NA", p.Definition.Name, MessageManager.s_failedStr, "NA", "The parameter can not be associated with global parameter");
                return false;
            }

            //Check whether global parameter is allowed for this document
            if (!GlobalParametersManager.AreGlobalParametersAllowed(doc))
            {
                MessageManager.appendLogMessage("NA", p.Definition.Name, MessageManager.s_failedStr, "NA", "T            GlobalParameters are not allowed for this doocument");
                return false;
            }

            //Check whether the global parameter with the specified associated name exist in the document
            var id = GlobalParametersManager.FindByName(doc, associatedParaName);
            // FindByName returns InvalidElementId when no global parameter has that name.
            if (id == ElementId.InvalidElementId)
            {
                MessageManager.appendLogMessage("NA", associatedParaName, MessageManager.s_failedStr, "NA", "The associated parameter is not found in the document");
                return false;
            }
            p.AssociateWithGlobalParameter(id);
            return true;

        }
        /// <summary>
        /// Returns an empty string on success or for a read-only parameter. Otherwise it returns
        /// the parameter name followed by ", ", so callers can join the results. An "ASSOCIATE:"
        /// value links the parameter instead of writing it, whatever its storage type.
        /// </summary>
        public static string SetParameterValue(Document doc, Parameter p, string value, Transaction tran_AddSharedParameter)
        {
            string sReturn = string.Empty;

            double dValue = 0;
            int iValue = 0;
            bool bSetStatus = false;
            bool bParsed = false;
            if (p.IsReadOnly)
                return sReturn;

            Transaction tran = tran_AddSharedParameter == null ? new Transaction(doc, "SetValue") : null;
            if (tran != null)
            {
                tran.Start();
            }

            string associatedName;
            if (IsAssociatedParameterValue(value, out associatedName))
            {
                bSetStatus = SetAssociatedParameter(doc, p, associatedName);
            }
            else
            {
                MessageManager.appendLogMessage("NA", p.Definition.Name, MessageManager.s_ignoredStr, "NA", "Try to set non-associated parameter");
                // Numbers are first tried as display text, so values with unit strings are
                // accepted; failing that, the parsed number is stored.
                switch (p.StorageType)
                {
                    // Text that does not parse leaves the value and is reported as not set.
                    case StorageType.Double:
                        bParsed = Double.TryParse(value, out dValue);
                        bSetStatus = p.SetValueString(value);
                        if (!bSetStatus && bParsed)
                            bSetStatus = p.Set(dValue);
                        break;
                    case StorageType.Integer:
                        bParsed = int.TryParse(value, out iValue);
                        bSetStatus = p.SetValueString(value);
                        if (!bSetStatus && bParsed)
                            bSetStatus = p.Set(iValue);
                        break;
                    // An ElementId parameter is set only when it is in the materials group and the
                    // value names an existing material. Any other ElementId case leaves bSetStatus
                    // false and is reported as failed.
                    case StorageType.ElementId:
                        if (p.Definition != null && p.Definition.ParameterGroup == BuiltInParameterGroup.PG_MATERIALS && !String.IsNullOrEmpty(value))
                        {
                            var mat = GetMaterial(doc, value);
                            if (mat != null)
                            {
                                bSetStatus = p.Set(mat.Id);
                            }
                            else
                            {
                                MessageManager.appendLogMessage("NA", p.Definition.Name, MessageManager.s_ignoredStr, "NA", "Failed to find Material by name " + value);
                            }
                        }
                        break;
                    default:
                        bSetStatus = p.Set(value);
                        break;
                }
            }
            if (tran != null)
            {
                // A failed commit has usually ended the transaction, and only one still started is
                // rolled back; either way the value is not set.
                if (tran.Commit() != TransactionStatus.Committed)
                {
                    if (tran.GetStatus() == TransactionStatus.Started)
                        tran.RollBack();
                    bSetStatus = false;
                }
            }

            if (!bSetStatus)
                sReturn = sReturn + p.Definition.Name + ", ";
            return sReturn;
        }
        /// <summary>
        /// Returns the first material whose name matches exactly, with case, or null when there is
        /// none.
        /// </summary>
        public static Element GetMaterial(Document doc, string matName)
        {
            return (from m in new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                    where m.Name == matName
                    select m).FirstOrDefault();
        }

    }
}
