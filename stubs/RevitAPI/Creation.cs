// Stand-in for the BIM host's API (Autodesk.Revit.Creation), not the real thing: the creation helpers.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

public class Application
{
    internal Application() { }
    public CategorySet NewCategorySet() => new CategorySet();
    public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
    public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
}

public class Document
{
    readonly DB.Document document;
    internal Document(DB.Document document) { this.document = document; }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
    {
        document.RequireTransaction();
        if (!symbol.IsActive)
            throw new ArgumentException("The symbol is not active.");
        var instance = new FamilyInstance(document, symbol);
        document.AddElement(instance);
        return instance;
    }
}
