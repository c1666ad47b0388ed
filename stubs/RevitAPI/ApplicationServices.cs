// Stand-in for the BIM host's API (Autodesk.Revit.ApplicationServices), not the real thing: the
// application with its open documents and shared parameter file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public class Application
{
    readonly List<Document> documents = new List<Document>();
    internal Document ActiveDocument;

    // Host plumbing: the host creates the one application.
    public Application() { Create = new Creation.Application(); }

    public Creation.Application Create { get; }
    public DocumentSet Documents => new DocumentSet(documents);
    public string SharedParametersFilename { get; set; } = string.Empty;

    public DefinitionFile OpenSharedParameterFile()
    {
        if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename))
            return null;
        return DefinitionFile.Read(SharedParametersFilename);
    }

    // Opens a model file (one `Material;<name>` or `GlobalParameter;<name>;<value>` a line);
    // a document already open is returned as it is.
    public Document OpenDocumentFile(string modelPathName)
    {
        string full = Path.GetFullPath(modelPathName);
        Document doc = documents.FirstOrDefault(d => d.PathName == full);
        if (doc == null)
        {
            doc = new Document(this, full);
            documents.Add(doc);
        }
        return doc;
    }
}

public class ControlledApplication
{
    readonly Application application;

    // Host plumbing.
    public ControlledApplication(Application application) { this.application = application; }

    public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

    // Host plumbing: raised once the add-ins have started; the sender is the Application.
    public void RaiseApplicationInitialized()
    {
        ApplicationInitialized?.Invoke(application, new ApplicationInitializedEventArgs());
    }
}
