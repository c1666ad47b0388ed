// Stand-in for the BIM host's API (Autodesk.Revit.DB), not the real thing: parameters, shared
// parameter definitions, categories and parameter bindings of the in-memory model.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB;

public enum StorageType { None = 0, Integer = 1, Double = 2, String = 3, ElementId = 4 }

// Values live per element and per definition name; unset: null text, 0, InvalidElementId.
public class Parameter
{
    readonly Element element;

    internal Parameter(Element element, Definition definition)
    {
        this.element = element;
        Definition = definition;
    }

    public Definition Definition { get; }
    public StorageType StorageType => Definition.Storage;
    public bool IsReadOnly => false;

    object Value => element.Values.TryGetValue(Definition.Name, out object v) ? v : null;

    public string AsString() => Value as string;
    public double AsDouble() => Value is double d ? d : 0;
    public int AsInteger() => Value is int i ? i : 0;
    public ElementId AsElementId() => Value as ElementId ?? ElementId.InvalidElementId;

    public string AsValueString()
    {
        switch (StorageType)
        {
            case StorageType.Double: return AsDouble().ToString(CultureInfo.InvariantCulture);
            case StorageType.Integer: return AsInteger().ToString(CultureInfo.InvariantCulture);
            case StorageType.ElementId: return element.Document.GetElement(AsElementId())?.Name;
            default: return AsString();
        }
    }

    public bool Set(string value) => Store(StorageType.String, value);
    public bool Set(int value) => Store(StorageType.Integer, value);
    public bool Set(double value) => Store(StorageType.Double, value);
    public bool Set(ElementId value) => Store(StorageType.ElementId, value);

    // Numbers in invariant culture, for Double and Integer parameters only.
    public bool SetValueString(string valueString)
    {
        element.Document.RequireTransaction();
        var inv = CultureInfo.InvariantCulture;
        if (StorageType == StorageType.Double && double.TryParse(valueString, NumberStyles.Float, inv, out double d))
            return Set(d);
        if (StorageType == StorageType.Integer && int.TryParse(valueString, NumberStyles.Integer, inv, out int i))
            return Set(i);
        return false;
    }

    public bool CanBeAssociatedWithGlobalParameters() => !IsReadOnly && StorageType != StorageType.None;

    // The parameter takes the global parameter's value.
    public void AssociateWithGlobalParameter(ElementId globalParameterId)
    {
        var global = element.Document.GetElement(globalParameterId) as GlobalParameter;
        if (global == null)
            throw new ArgumentException("The element is not a global parameter.");
        ParameterValue value = global.GetValue();
        string text = value is DoubleParameterValue d ? d.Value.ToString("R", CultureInfo.InvariantCulture) : ((StringParameterValue)value).Value;
        if (!(StorageType == StorageType.String ? Set(text) : SetValueString(text)))
            throw new ArgumentException("The global parameter's type does not match the parameter.");
    }

    bool Store(StorageType type, object value)
    {
        element.Document.RequireTransaction();
        if (type != StorageType)
            return false;
        element.Document.SetValue(element, Definition.Name, value);
        return true;
    }
}

public class ParameterSet : IEnumerable
{
    internal readonly List<Parameter> Items;
    internal ParameterSet(IEnumerable<Parameter> items) { Items = items.ToList(); }
    public IEnumerator GetEnumerator() => Items.GetEnumerator();
}

public abstract class Definition
{
    internal Definition(string name, StorageType storage) { Name = name; Storage = storage; }
    internal StorageType Storage { get; }
    public string Name { get; }
    public abstract BuiltInParameterGroup ParameterGroup { get; }
}

// Read from the shared parameter file: no group (INVALID) until it is bound.
public class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, StorageType storage, DefinitionGroup ownerGroup) : base(name, storage) { OwnerGroup = ownerGroup; }

    public DefinitionGroup OwnerGroup { get; }
    public override BuiltInParameterGroup ParameterGroup => BuiltInParameterGroup.INVALID;
}

// Bound in a document, under the group it was bound with.
public class InternalDefinition : Definition
{
    readonly BuiltInParameterGroup group;
    internal InternalDefinition(string name, StorageType storage, BuiltInParameterGroup group) : base(name, storage) { this.group = group; }
    public override BuiltInParameterGroup ParameterGroup => group;
}

public class DefinitionFile
{
    public DefinitionGroups Groups { get; } = new DefinitionGroups();

    // The host's tab-separated file: GROUP lines (id, name), PARAM lines in the *PARAM header's columns.
    internal static DefinitionFile Read(string path)
    {
        var file = new DefinitionFile();
        var groups = new Dictionary<string, DefinitionGroup>();
        string[] header = "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE".Split('\t');
        foreach (string line in File.ReadAllLines(path))
        {
            string[] f = line.Split('\t').Select(s => s.Trim()).ToArray();
            string Column(string name)
            {
                int i = Array.IndexOf(header, name);
                return i >= 0 && i < f.Length ? f[i] : string.Empty;
            }
            if (f[0] == "*PARAM")
                header = f;
            else if (f[0] == "GROUP" && f.Length > 2)
                file.Groups.Items.Add(groups[f[1]] = new DefinitionGroup(f[2]));
            else if (f[0] == "PARAM" && groups.TryGetValue(Column("GROUP"), out DefinitionGroup owner))
                owner.Definitions.Items.Add(new ExternalDefinition(Column("NAME"), StorageOf(Column("DATATYPE")), owner));
        }
        return file;
    }

    static StorageType StorageOf(string dataType)
    {
        switch (dataType.ToUpperInvariant())
        {
            case "TEXT": return StorageType.String;
            case "INTEGER": case "YESNO": return StorageType.Integer;
            case "MATERIAL": return StorageType.ElementId;
            default: return StorageType.Double;
        }
    }
}

public class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    internal readonly List<DefinitionGroup> Items = new List<DefinitionGroup>();
    public IEnumerator<DefinitionGroup> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DefinitionGroup
{
    internal DefinitionGroup(string name) { Name = name; }
    public string Name { get; }
    public Definitions Definitions { get; } = new Definitions();
}

public class Definitions : IEnumerable<Definition>
{
    internal readonly List<Definition> Items = new List<Definition>();
    public IEnumerator<Definition> GetEnumerator() => Items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -2000011,
    OST_Windows = -2000014,
    OST_Doors = -2000023,
    OST_Floors = -2000032,
    OST_Furniture = -2000080,
    OST_GenericModel = -2000151,
    OST_Materials = -2000700,
    OST_Casework = -2001000,
    OST_SpecialityEquipment = -2001350,
}

public class Category
{
    internal Category(BuiltInCategory bic, string name) { Id = new ElementId((int)bic); Name = name; }
    public ElementId Id { get; }
    public string Name { get; }
}

public class Settings
{
    internal Settings() { }
    public Categories Categories { get; } = new Categories();
}

public class Categories
{
    static readonly Dictionary<BuiltInCategory, string> Names = new Dictionary<BuiltInCategory, string>
    {
        { BuiltInCategory.OST_Walls, "Walls" }, { BuiltInCategory.OST_Windows, "Windows" },
        { BuiltInCategory.OST_Doors, "Doors" }, { BuiltInCategory.OST_Floors, "Floors" },
        { BuiltInCategory.OST_Furniture, "Furniture" }, { BuiltInCategory.OST_GenericModel, "Generic Models" },
        { BuiltInCategory.OST_Materials, "Materials" }, { BuiltInCategory.OST_Casework, "Casework" },
        { BuiltInCategory.OST_SpecialityEquipment, "Specialty Equipment" },
    };

    readonly Dictionary<BuiltInCategory, Category> categories = new Dictionary<BuiltInCategory, Category>();

    internal Categories() { }

    // One Category per document and value; null for a value with no category.
    public Category get_Item(BuiltInCategory categoryId)
    {
        if (!categories.TryGetValue(categoryId, out Category c) && Names.TryGetValue(categoryId, out string name))
            categories[categoryId] = c = new Category(categoryId, name);
        return c;
    }
}

public class CategorySet : IEnumerable
{
    readonly List<Category> items = new List<Category>();

    public bool Insert(Category category)
    {
        if (category == null)
            throw new ArgumentNullException(nameof(category));
        if (Contains(category))
            return false;
        items.Add(category);
        return true;
    }

    public bool Contains(Category category) => category != null && items.Any(c => c.Id == category.Id);
    public bool IsEmpty => items.Count == 0;
    public IEnumerator GetEnumerator() => items.GetEnumerator();
}

public abstract class Binding { }

public abstract class ElementBinding : Binding
{
    internal ElementBinding(CategorySet categories) { Categories = categories; }
    public CategorySet Categories { get; set; }
}

public class TypeBinding : ElementBinding
{
    public TypeBinding(CategorySet categorySet) : base(categorySet) { }
}

public class InstanceBinding : ElementBinding
{
    public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
}

// Keeps its own copies: a binding read back changes the document only through Insert/ReInsert.
public class BindingMap
{
    readonly Document document;
    List<KeyValuePair<Definition, ElementBinding>> entries = new List<KeyValuePair<Definition, ElementBinding>>();

    internal BindingMap(Document document) { this.document = document; }

    // False when the definition is already bound.
    public bool Insert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
    {
        if (Find(key) >= 0)
            return false;
        Put(-1, key, item, parameterGroup);
        return true;
    }

    public bool ReInsert(Definition key, Binding item, BuiltInParameterGroup parameterGroup)
    {
        Put(Find(key), key, item, parameterGroup);
        return true;
    }

    public Binding get_Item(Definition key) => Find(key) < 0 ? null : Copy(entries[Find(key)].Value);

    public DefinitionBindingMapIterator ForwardIterator() =>
        new DefinitionBindingMapIterator(entries.Select(e => new KeyValuePair<Definition, Binding>(e.Key, Copy(e.Value))).ToList());

    // A type binding reaches the types (ElementType) of its categories, an instance binding the instances.
    internal IEnumerable<Definition> DefinitionsFor(Element element) => entries
        .Where(e => (e.Value is InstanceBinding ? element is FamilyInstance : element is ElementType) && e.Value.Categories.Contains(element.Category))
        .Select(e => e.Key);

    int Find(Definition key) => entries.FindIndex(e => e.Key.Name == key.Name);

    void Put(int index, Definition key, Binding item, BuiltInParameterGroup group)
    {
        var old = entries.ToList();
        document.Log(() => entries = old);
        var entry = new KeyValuePair<Definition, ElementBinding>(new InternalDefinition(key.Name, key.Storage, group), Copy((ElementBinding)item));
        if (index < 0)
            entries.Add(entry);
        else
            entries[index] = entry;
    }

    static ElementBinding Copy(ElementBinding binding)
    {
        var set = new CategorySet();
        foreach (Category c in binding.Categories)
            set.Insert(c);
        return binding is InstanceBinding ? new InstanceBinding(set) : (ElementBinding)new TypeBinding(set);
    }
}

public class DefinitionBindingMapIterator
{
    readonly List<KeyValuePair<Definition, Binding>> items;
    int index = -1;

    internal DefinitionBindingMapIterator(List<KeyValuePair<Definition, Binding>> items) { this.items = items; }

    public void Reset() => index = -1;
    public bool MoveNext() => ++index < items.Count;
    public Definition Key => items[index].Key;
    public object Current => items[index].Value;
}

public enum BuiltInParameterGroup
{
    INVALID = -1,
    PG_CONSTRAINTS,
    PG_CONSTRUCTION,
    PG_DATA,
    PG_GENERAL,
    PG_GEOMETRY,
    PG_GRAPHICS,
    PG_IDENTITY_DATA,
    PG_MATERIALS,
    PG_TEXT,
}

public static class LabelUtils
{
    static readonly string[] GroupLabels =
    {
        "Constraints", "Construction", "Data", "General", "Dimensions", "Graphics", "Identity Data", "Materials and Finishes", "Text",
    };

    // The host's label of a group, e.g. "Materials and Finishes"; INVALID is "Other".
    public static string GetLabelFor(BuiltInParameterGroup parameterGroup) =>
        parameterGroup == BuiltInParameterGroup.INVALID ? "Other" : GroupLabels[(int)parameterGroup];
}

// Family documents only; the stand-in's documents are project documents.
public class FamilyManager
{
    internal FamilyManager() { }
    public bool CanElementParameterBeAssociated(Parameter elementParameter) => false;
    public IList<FamilyParameter> GetParameters() => new List<FamilyParameter>();

    public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
    {
        throw new InvalidOperationException("The document is not a family document.");
    }
}

public class FamilyParameter
{
    internal FamilyParameter() { }
    public Definition Definition { get; }
}
