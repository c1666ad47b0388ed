/*
 * Loads CSV data, from a local path or from a downloaded URL, into a DataTable, and can keep only
 * the rows whose first field is in the shared GUID selection. It also binds shared parameters to
 * Revit categories and sets parameter values from text. It removes numbered backup copies of
 * .rfa/.rvt files and deletes .pcp files from an output folder. The Revit helpers run their
 * changes in their own transaction unless the caller passes one it has already started. Outcomes
 * go to MessageManager logs or dialogs rather than exceptions.
 */
using Autodesk.Revit.DB;
using LfInterfaceLib;
using Microsoft.VisualBasic.FileIO;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using ApplicationServices = Autodesk.Revit.ApplicationServices;

namespace DataManagement.FamilyUpdater
{
    public class Utils
    {
        /// <summary>
        /// Reads a comma-separated file into a table whose columns come from the header row, with
        /// '*' trimmed from both ends of each name (for example "*Name*" becomes "Name"). Every
        /// column's value is stored as a string. With noFilter false, the first data row is always
        /// kept and later rows are kept only when their first field is in
        /// ApplicationSharedInfo.parameterValueList.
        /// </summary>
        public static System.Data.DataTable GetDataTabletFromCSVFile(string filePath, bool noFilter = true)
        {
            DataTable csvData = new DataTable();
            // Check if it is a hyperlink

            if (!File.Exists(filePath) && Uri.IsWellFormedUriString(filePath, UriKind.Absolute))
            {
                // An absolute URL that is not an existing local file is downloaded first, and
                // parsing continues on the local copy.
                filePath = DownloadURL(filePath);
            }
            using (TextFieldParser csvReader = new TextFieldParser(filePath))
            {
                csvReader.SetDelimiters(new string[] { "," });
                csvReader.HasFieldsEnclosedInQuotes = true;
                //add table columns
                string[] columns = csvReader.ReadFields();
                foreach (string column in columns)
                {
                    char[] charsToTrim = { '*' };
                    string cName = column.Trim(charsToTrim);
                    DataColumn datacolumn = new DataColumn(cName);
                    datacolumn.AllowDBNull = true;
                    csvData.Columns.Add(datacolumn);
                }

                //this filtering is based on Guids.
                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_ignoredStr, "NA",
                    string.Format("Applying filtering by the selected GUIDs: {0}",
                    ApplicationSharedInfo.parameterValueList.ToSingleString(';')));

                // count numbers the data rows after the header, so count == 0 marks the first data
                // row.
                int count = 0; //this is to always keep the first row of CSV which is basic family category
                while (!csvReader.EndOfData)
                {
                    string[] fieldData = csvReader.ReadFields();
                    //Making null value as empty
                    DataRow row = csvData.NewRow();
                    // A row with fewer fields than columns leaves the remaining cells DBNull; fields
                    // past the last column, e.g. after a trailing separator, have no cell.
                    for (int i = 0; i < fieldData.Length && i < csvData.Columns.Count; i++)
                    {
                        // Null fields are stored as empty strings, so filled cells never hold
                        // null.
                        if (fieldData[i] == null)
                            fieldData[i] = string.Empty;

                        row[i] = fieldData[i];
                    }

                    // With noFilter true, every row is added; the first row is added regardless of
                    // the GUID list. For example, rows A,B,C with only C in the list keep A and C.
                    if (count == 0 | noFilter || ApplicationSharedInfo.parameterValueList.Contains(fieldData[0]))
                    {
                        csvData.Rows.Add(row);
                        // Each kept row is logged only when filtering is on, giving the reason it
                        // passed.
                        if (noFilter == false)
                        {
                            if (count == 0)
                            {
                                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_succeededStr, "NA",
                                       string.Format("CSV record passed the filter because it is the first row(basic family): {0}",
                                           fieldData[0]));
                            }
                            else
                            {
                                MessageManager.appendLogMessage("NA", "NA", MessageManager.s_succeededStr, "NA",
                                   string.Format("CSV record passed the filter by matching GUID: {0}",
                                       fieldData[0]));
                            }
                        }
                    }
                    count++;
                }
            }
            return csvData;
        }

        /// <summary>
        /// Download file from URL and return local path of the downloaded file
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static string DownloadURL(string url)
        {
            // The file always lands at Documents\FamilyUpdater\downloadedCSV.csv, so each download
            // replaces the previous one.
            string localFolderPath = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Personal), "FamilyUpdater");
            string fullLocalPath = Path.Combine(localFolderPath, "downloadedCSV.csv");
            using (var client = new WebClient())
            {
                client.DownloadFile(url, fullLocalPath);
            }
            // Returns the empty string when no file exists at the target path after the download.
            if (File.Exists(fullLocalPath))
                return fullLocalPath;
            return string.Empty;
        }

        /// <summary>
        /// This purpose is just found temporal files which has 'pcp' as extension and delete all the files.
        /// </summary>
        /// <param name="outputLocation"></param>
        /// <returns></returns>
        public static int ClearOutputFiles(string outputLocation)
        {
            var dir = new DirectoryInfo(outputLocation);
            // Only .pcp files directly in the folder are deleted; subfolders are left alone.
            foreach (FileInfo f in dir.GetFiles("*.pcp", System.IO.SearchOption.TopDirectoryOnly))
            {
                File.Delete(f.FullName);
            }
            // The result is 0 in every case that returns; errors from a missing folder or a locked
            // file propagate to the caller.
            return 0;
        }

        /// <summary>
        /// Binds parameter.ParamName to each category in turn. A category it is already bound to
        /// through a non-instance binding is skipped. A definition found only in the shared
        /// parameter file gets a new type binding. An existing binding is extended with the
        /// category and then Insert, or ReInsert when Insert fails, is attempted. Returns false for
        /// an empty category list, for any failed binding or commit, for any exception, or when the
        /// name is in neither the document nor the shared parameter file.
        /// </summary>
        public static bool CreateRebindingSharedParameter(Autodesk.Revit.DB.Document revitDoc,
            IList<BuiltInCategory> categories, string groupName, ShareParameterData parameter, Transaction tran_AddSharedParameter=null)
        {
            if (categories.Count == 0)
                return false;

            try
            {
                ApplicationServices.Application app = revitDoc.Application;
                CategorySet catSet = app.Create.NewCategorySet();
                bool bBindFailed = false;

                foreach (BuiltInCategory category in categories)
                {
                    bool bSkip = false;
                    bool bBind = false;

                    ElementBinding binding = null;
                    Definition definition = null;
                    // binding and definition are filled by the lookup: both come from the document
                    // when the parameter is already bound, and binding is null when only the
                    // shared parameter file has it.
                    if (DocHasShareParameter(revitDoc, parameter.ParamName, ref binding, ref definition))
                    {
                        //this sharedparameter is already included the parameterbinding list of project
                        if (HasShareParameter(revitDoc, category, parameter.ParamName))
                        {
                            bSkip = true;
                        }
                        else
                        {
                            // Only a definition from the shared parameter file reaches this
                            // branch, and it gets a type binding seeded with this category.
                            if (binding == null)
                            {
                                var newCatSet = app.Create.NewCategorySet();
                                Category cat =
                                    revitDoc.Settings.Categories.get_Item(category);
                                if (null == cat)
                                {
                                    continue;
                                }
                                newCatSet.Insert(cat);
                                binding = app.Create.NewTypeBinding(newCatSet);
                            }

                            if (binding == null || definition == null || revitDoc.Settings.Categories.get_Item(category) == null)
                                continue;

                            // A transaction is created only when the caller passed none; with one
                            // passed, the caller must already have it started for the edits below
                            // to be allowed.
                            Transaction t = tran_AddSharedParameter==null? new Transaction(revitDoc, "binding Shared Params"): null;

                            if (t!=null)
                            {
                                t.Start();
                            }


                            // Adding the category to the existing binding's set is what makes
                            // ReInsert apply the extended category list.
                            binding.Categories.Insert(revitDoc.Settings.Categories.get_Item(category));
                            try
                            {
                                var bip = definition.ParameterGroup;
                                // An INVALID group falls back to the owner group name in the
                                // shared parameter file, or to "General", and is then mapped to a
                                // built-in group by name.
                                if (bip == BuiltInParameterGroup.INVALID)
                                {
                                    var externalDefinition = definition as ExternalDefinition;
                                    var ownerGroupName = "General";
                                    if (externalDefinition != null && externalDefinition.OwnerGroup != null && !string.IsNullOrEmpty(externalDefinition.OwnerGroup.Name))
                                    {
                                        ownerGroupName = externalDefinition.OwnerGroup.Name;
                                    }

                                    if (ownerGroupName != null)
                                    {
                                        BuiltInParameterGroupLookup lookup = new BuiltInParameterGroupLookup();
                                        bip = lookup[ownerGroupName];
                                    }
                                }

                                // Insert fails when the definition is already bound, so ReInsert
                                // is tried to replace that binding with the updated one.
                                if (!revitDoc.ParameterBindings.Insert(definition, binding, bip))
                                {
                                    if (!revitDoc.ParameterBindings.ReInsert(definition, binding, bip))
                                    {
                                        System.Windows.Forms.MessageBox.Show(string.Format("Error in Binding Shared Param: {0}", definition.Name));
                                        bBindFailed = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Forms.MessageBox.Show(string.Format("Error in Binding Shared Param: {0}", ex.Message));
                                bBindFailed = true;
                            }

                            if (t != null)
                            {
                                // A commit that does not end in Committed counts as a binding
                                // failure, but the loop still goes on to the next category.
                                if (t.Commit() != TransactionStatus.Committed)
                                {
                                    System.Windows.Forms.MessageBox.Show("rebinding Problem");
                                    bBindFailed = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Categories flagged here are the only ones gathered into catSet, meaning
                        // the name was found in neither the document nor the shared parameter
                        // file.
                        bBind = true;
                    }

                    if (bSkip)
                        continue;
                    else if (!bBind)
                        continue;

                    Category bcategory = revitDoc.Settings.Categories.get_Item(category);
                    if (null == bcategory)
                    {
                        continue;
                    }

                    catSet.Insert(bcategory);
                }

                // An empty set means every category was bound, already bound, or had no Category
                // in this document; a binding that failed makes the result false.
                if (catSet.IsEmpty)
                    return !bBindFailed;

                // A non-empty catSet means the parameter could not be found at all, so the call
                // logs it and reports failure without binding anything.
                MessageManager.appendLogMessage("NA", parameter.ParamName, "FAIL", "NA",
                    "The parameter is not found in the sharedparameters file");
                return false;
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack, is logged against the parameter
                // name.
                string errorMsg = "Failed to create shared parameters due to exception: " + ex.ToString();
                MessageManager.appendLogMessage("NA", parameter.ParamName, "NA", "NA", errorMsg);
                return false;
            }
        }

        /// <summary>
        /// Matches names ending in name.NNNN.ext with exactly four digits and an all-lowercase or
        /// all-uppercase rfa/rvt extension. For example, "C:\Fam\Door.0003.rfa" matches, while
        /// "Door.rfa", "Door.003.rfa" and "Door.0003.Rfa" do not.
        /// </summary>
        public static bool IsBackupFile(string filename)
        {
            // The name group excludes '\' and '.', so on a full path it only matches the last part
            // of the file name.
            var pattern = @"(?<name>[\w,\s-]+)\.(?<number>[0-9]{4})\.(?<ext>rvt|rfa|RFA|RVT)$";
            var regex = new Regex(pattern);
            return regex.Match(filename).Success;
        }

        /// <summary>
        /// Collects backup copies under the folder, recursing by default, then deletes them. With
        /// prompt true, an OK/Cancel dialog lists the files separated by ';', and Cancel returns
        /// false with nothing deleted. Any exception is logged and returns false; files removed
        /// before it stay deleted.
        /// </summary>
        public static bool DeleteBackupFiles(string folderTobeCleaned, bool prompt = false, bool subFoldInclude = true)
        {
            try
            {
                IList<string> list = new List<string>();
                var dInfo = new DirectoryInfo(folderTobeCleaned);
                // The wildcard search finds all .rfa and .rvt files, and IsBackupFile then keeps
                // only the numbered copies.
                FileInfo[] Files = dInfo.GetFiles("*.rfa", subFoldInclude ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
                FileInfo[] RVTFiles = dInfo.GetFiles("*.rvt", subFoldInclude ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly);
                foreach (FileInfo file in Files.Concat(RVTFiles))
                {
                    if (IsBackupFile(file.FullName))
                    {
                        list.Add(file.FullName);
                    }
                }
                var files_str = list.ToSingleString(';');
                if (prompt)
                {
                    if (System.Windows.MessageBox.Show("These files will be eleted " + files_str, "DeleteFile", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                        return false;
                }

                foreach (string file in list)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                MessageManager.appendLogMessage("NA", "DeleteBackupFiles", "NA", "NA", ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks the name up case-insensitively, first among the document's bindings and then in
        /// the application's shared parameter file. On a document hit, def is the bound definition
        /// and existingbinding is its binding cast to ElementBinding. On a file hit,
        /// existingbinding is set to null. With no hit and no shared parameter file open, the call
        /// returns false and leaves both ref arguments as they were.
        /// </summary>
        public static bool DocHasShareParameter(Autodesk.Revit.DB.Document revitDoc, string paramName, ref ElementBinding existingbinding, ref Definition def)
        {
            BindingMap map = revitDoc.ParameterBindings;
            DefinitionBindingMapIterator it = map.ForwardIterator();
            it.Reset();

            while (it.MoveNext())
            {
                Definition definition = it.Key;
                if (string.Compare(definition.Name, paramName, true) == 0)
                {
                    var existingBinding = map.get_Item(definition) as ElementBinding;
                    existingbinding = existingBinding;
                    def = definition;
                    return true;
                }
            }

            DefinitionFile defFile = revitDoc.Application.OpenSharedParameterFile();
            if (defFile == null)
                return false;
            foreach (DefinitionGroup defGroup in defFile.Groups)
            {
                foreach (Definition definition in defGroup.Definitions)
                {
                    if (string.Compare(definition.Name, paramName, true) == 0)
                    {
                        existingbinding = null;
                        def = definition;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only when a binding with this name, matched case-insensitively, is not an
        /// InstanceBinding and its category set contains the given category. The category is
        /// compared by its integer id against the BuiltInCategory value.
        /// </summary>
        public static bool HasShareParameter(Autodesk.Revit.DB.Document revitDoc, BuiltInCategory category, string paramName)
        {
            BindingMap map = revitDoc.ParameterBindings;
            DefinitionBindingMapIterator it = map.ForwardIterator();
            it.Reset();

            while (it.MoveNext())
            {
                Definition definition = it.Key;
                ElementBinding binding = map.get_Item(definition) as ElementBinding;

                if (string.Compare(definition.Name, paramName, true) != 0)
                    continue;
                if (binding is InstanceBinding)
                    continue;


                CategorySet elementSet = binding.Categories;
                foreach (Category elementCategory in elementSet)
                {
                    if ((int)category == elementCategory.Id.IntegerValue)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Writes text into a parameter and returns "" on success or when the parameter is
        /// read-only. On failure it returns the parameter name followed by ", ", so callers can
        /// concatenate results from several calls.
        /// </summary>
        public static string SetParameterValue(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Parameter p, string value, Transaction tran_AddSharedParameter)
        {
            string failedParams = string.Empty;
            double d = 0;
            int i = 0;
            bool bSetValue = false;
            bool bParsed = false;

            if (p.IsReadOnly)
                return failedParams;
            Transaction t = tran_AddSharedParameter == null ? new Transaction(doc, "SetValue") : null;
            if (t != null)
            {
                t.Start();
            }

            // Numbers are first set as display text, so unit strings are accepted. Otherwise the
            // parsed raw value is stored. Text that does not parse leaves the value and is
            // reported as not set.
            switch (p.StorageType)
            {
                // For "12.5" on a Double parameter, SetValueString reads it in display units. If
                // that fails, Set(12.5) stores the number as a raw value.
                case StorageType.Double:
                    bParsed = double.TryParse(value, out d);
                    bSetValue = p.SetValueString(value);
                    if (!bSetValue && bParsed)
                        bSetValue = p.Set(d);
                    break;
                case StorageType.Integer:
                    bParsed = int.TryParse(value, out i);
                    bSetValue = p.SetValueString(value);
                    if (!bSetValue && bParsed)
                        bSetValue = p.Set(i);
                    break;
                // Every other storage type is given the text unchanged.
                default:
                    bSetValue = p.Set(value);
                    break;
            }

            if (t != null)
            {
                // A failed commit has usually ended the transaction, and only one still started is
                // rolled back; either way the value is not set.
                if (t.Commit() != TransactionStatus.Committed)
                {
                    if (t.GetStatus() == TransactionStatus.Started)
                        t.RollBack();
                    bSetValue = false;
                }
            }

            if (!bSetValue)
                failedParams += p.Definition.Name + ", ";

            return failedParams;
        }
        /// <summary>
        /// Group name exposed for callers; nothing in this class reads it.
        /// </summary>
        public static readonly string CommonGroup = "Standard parameters";
    }

    /// <summary>
    /// Pairs one category with the shared parameters meant for it.
    /// </summary>
    public class SharedParamsInfo
    {
        public BuiltInCategory Category
        {
            get;
            set;
        }

        public IList<ShareParameterData> Parameters
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Describes one shared parameter; of its properties, CreateRebindingSharedParameter reads only
    /// ParamName.
    /// </summary>
    public class ShareParameterData
    {
        public string GroupName
        {
            get;
            set;
        }

        public string ParamName
        {
            get;
            set;
        }

        public bool Visible
        {
            get;
            set;
        }
    }

    [Microsoft.VisualStudio.TestTools.UnitTesting.TestClass]
    public class Utils_Test
    {
        /// <summary>
        /// Runs the cleanup against a fixed local folder with the confirmation dialog turned on. It
        /// asserts nothing, and the returned result is discarded.
        /// </summary>
        [Microsoft.VisualStudio.TestTools.UnitTesting.TestMethod]
        public void Utils_DeleteBackupFiles_Test()
        {
            string folderTobeCleaned = "C:\\trunk_old\\Northwind-Revit-plug-in\\AddParameters\\TestData_nestedFamily\\allFiles4";
            Utils.DeleteBackupFiles(folderTobeCleaned, true);

        }
    }
}
