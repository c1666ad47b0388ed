// Stand-in for the BIM host's API (Autodesk.Revit.UI), not the real thing: add-in interfaces, the
// UI application and documents, external events and the ribbon.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI;

public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

public interface IExternalApplication
{
    Result OnStartup(UIControlledApplication application);
    Result OnShutdown(UIControlledApplication application);
}

public interface IExternalCommand
{
    Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
}

public interface IExternalCommandAvailability
{
    bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
}

public interface IExternalEventHandler
{
    void Execute(UIApplication app);
    string GetName();
}

public enum ExternalEventRequest { Accepted, Denied, Pending, TimedOut }

// Raise (from any thread) queues the handler; the host runs it on its API thread.
public class ExternalEvent : IDisposable
{
    static readonly List<ExternalEvent> Raised = new List<ExternalEvent>();
    static int running;
    readonly IExternalEventHandler handler;

    ExternalEvent(IExternalEventHandler handler) { this.handler = handler; }

    public static ExternalEvent Create(IExternalEventHandler handler)
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));
        return new ExternalEvent(handler);
    }

    public ExternalEventRequest Raise()
    {
        lock (Raised)
        {
            if (Raised.Contains(this))
                return ExternalEventRequest.Pending;
            Raised.Add(this);
            return ExternalEventRequest.Accepted;
        }
    }

    // Releases the event: a raise still waiting is dropped.
    public void Dispose()
    {
        lock (Raised) Raised.Remove(this);
    }

    // Host plumbing: runs the handlers raised so far, in order; a handler's exception is printed.
    public static void RunPending(UIApplication app)
    {
        List<ExternalEvent> batch;
        lock (Raised)
        {
            batch = Raised.ToList();
            Raised.Clear();
            running += batch.Count;
        }
        foreach (ExternalEvent e in batch)
        {
            try { e.handler.Execute(app); }
            catch (Exception ex) { Console.WriteLine("External event " + e.handler.GetName() + " failed: " + ex.Message); }
            finally { lock (Raised) running--; }
        }
    }

    // Host plumbing: true while a raised handler waits or runs.
    public static bool IsBusy
    {
        get { lock (Raised) return Raised.Count > 0 || running > 0; }
    }
}

public class ExternalCommandData
{
    // Host plumbing.
    public ExternalCommandData(UIApplication application) { Application = application; }
    public UIApplication Application { get; set; }
}

public class UIApplication
{
    public UIApplication(Application application) { Application = application; }

    public Application Application { get; }

    public UIDocument ActiveUIDocument => Application.ActiveDocument == null ? null : new UIDocument(Application.ActiveDocument);

    public UIDocument OpenAndActivateDocument(string fileName)
    {
        Application.ActiveDocument = Application.OpenDocumentFile(fileName);
        return ActiveUIDocument;
    }
}

public class UIDocument
{
    public UIDocument(Document document) { Document = document; }
    public Document Document { get; }
    public Selection.Selection Selection => new Selection.Selection(Document);
}

public class UIControlledApplication
{
    readonly List<KeyValuePair<string, RibbonPanel>> panels = new List<KeyValuePair<string, RibbonPanel>>();
    readonly List<string> tabs = new List<string>();

    // Host plumbing.
    public UIControlledApplication(ControlledApplication controlledApplication) { ControlledApplication = controlledApplication; }

    public ControlledApplication ControlledApplication { get; }

    public void CreateRibbonTab(string tabName)
    {
        if (tabs.Contains(tabName))
            throw new Exceptions.ArgumentException("A tab named " + tabName + " exists already.");
        tabs.Add(tabName);
    }

    public List<RibbonPanel> GetRibbonPanels(string tabName)
    {
        RequireTab(tabName);
        return panels.Where(p => p.Key == tabName).Select(p => p.Value).ToList();
    }

    public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
    {
        RequireTab(tabName);
        var panel = new RibbonPanel(panelName);
        panels.Add(new KeyValuePair<string, RibbonPanel>(tabName, panel));
        return panel;
    }

    void RequireTab(string tabName)
    {
        if (!tabs.Contains(tabName))
            throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
    }
}

// The ribbon is not shown: panels and buttons only keep what the add-in sets.
public class RibbonPanel
{
    internal RibbonPanel(string name) { Name = name; }
    public string Name { get; set; }
    /// <summary>
    /// The stub always returns a PushButton that keeps only the tooltip. In Revit, the item's type
    /// follows the data it is given, and the item takes the data's name, text and images.
    /// </summary>
    public RibbonItem AddItem(RibbonItemData item) => new PushButton { ToolTip = item.ToolTip };
}

public abstract class RibbonItemData
{
    internal RibbonItemData(string name) { Name = name; }
    public string Name { get; }
    public string ToolTip { get; set; }
}

public class PushButtonData : RibbonItemData
{
    /// <summary>
    /// The stub ignores text, assemblyName and className. In Revit, these give the button's label
    /// and the command class that the button runs.
    /// </summary>
    public PushButtonData(string name, string text, string assemblyName, string className) : base(name) { }
    public ImageSource Image { get; set; }
    public ImageSource LargeImage { get; set; }
}

public class RibbonItem
{
    internal RibbonItem() { }
    public string ToolTip { get; set; }
}

public class PushButton : RibbonItem
{
    internal PushButton() { }
    public ImageSource Image { get; set; }
    public ImageSource LargeImage { get; set; }
    public string AvailabilityClassName { get; set; }
}
