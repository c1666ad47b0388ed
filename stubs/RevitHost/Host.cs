// Stand-in for the BIM host program, not the real thing: opens a model, loads the add-ins of an
// .addin manifest, runs command lines, and runs raised external events on its API thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LfInterfaceLib;

namespace RevitHost;

public class Host : IDisposable
{
    readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
    readonly List<Assembly> assemblies = new List<Assembly>();
    readonly Thread thread;
    volatile bool stopping;
    StringBuilder output;

    public Host(string addinPath, string modelPath, string sharedParameterFile = null)
    {
        var app = new Application();
        if (sharedParameterFile != null)
            app.SharedParametersFilename = Path.GetFullPath(sharedParameterFile);
        UIApplication = new UIApplication(app);
        thread = new Thread(Loop) { IsBackground = true, Name = "API" };
        thread.Start();
        try
        {
            Run(() =>
            {
                UIApplication.OpenAndActivateDocument(modelPath);
                LoadAddIns(addinPath);
            });
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public UIApplication UIApplication { get; }

    // Runs one command line on the API thread; returns what it printed (also written to Console).
    public string Execute(string line)
    {
        var sb = new StringBuilder();
        Run(() =>
        {
            output = sb;
            try { Command(line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception ex) { Print("Exception: " + ex.GetType().Name + ": " + ex.Message); }
            finally { output = null; }
        });
        return sb.ToString();
    }

    // Returns when no raised external event is pending or running.
    public void WaitIdle(int timeoutMs = 30000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (ExternalEvent.IsBusy)
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("External events still pending after " + timeoutMs + " ms.");
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Unlike Revit when it closes, this only stops the API thread; it never calls OnShutdown on
    /// the add-ins it started.
    /// </summary>
    public void Dispose()
    {
        stopping = true;
        thread.Join(5000);
    }

    // Runs the action on the API thread and waits; its exception is thrown here.
    void Run(Action action)
    {
        Exception failure = null;
        using (var done = new ManualResetEventSlim())
        {
            work.Add(() =>
            {
                try { action(); }
                catch (Exception ex) { failure = ex; }
                finally { done.Set(); }
            });
            done.Wait();
        }
        if (failure != null)
            throw failure;
    }

    // Commands one at a time; raised external events after each and while idle.
    void Loop()
    {
        while (!stopping)
        {
            if (work.TryTake(out Action action, 20))
                action();
            ExternalEvent.RunPending(UIApplication);
        }
    }

    void Print(string text)
    {
        Console.WriteLine(text);
        output?.AppendLine(text);
    }

    void LoadAddIns(string addinPath)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(addinPath));
        var controlled = new ControlledApplication(UIApplication.Application);
        foreach (XElement addIn in XDocument.Load(addinPath).Root.Elements("AddIn"))
        {
            string kind = (string)addIn.Attribute("Type");
            string className = ((string)addIn.Element("FullClassName")).Trim();
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, ((string)addIn.Element("Assembly")).Trim()));
            if (!assemblies.Contains(assembly))
                assemblies.Add(assembly);
            try
            {
                // Entries of type Command are loaded but not registered, and they run only through
                // the "run" line. Revit lists the Command entries of a manifest as external tools.
                if (kind == "Application")
                    Print(className + ": OnStartup " + ((IExternalApplication)Create(className)).OnStartup(new UIControlledApplication(controlled)));
                else if (kind == "DBApplication")
                    Print(className + ": OnStartup " + ((IExternalDBApplication)Create(className)).OnStartup(controlled));
            }
            catch (Exception ex)
            {
                Print(className + ": OnStartup failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        controlled.RaiseApplicationInitialized();
    }

    object Create(string className)
    {
        Type type = assemblies.Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
        if (type == null)
            throw new TypeLoadException("Class not found: " + className);
        return Activator.CreateInstance(type, true);
    }

    void Command(string[] words)
    {
        string message = string.Empty;
        Result result;
        switch (words.FirstOrDefault())
        {
            case null:
                return;
            case "run" when words.Length == 2:
                result = ((IExternalCommand)Create(words[1])).Execute(new ExternalCommandData(UIApplication), ref message, new ElementSet());
                break;
            case "lf" when words.Length > 2:
                var config = new AddInConfigData { ModelFilePath = string.Join(" ", words.Skip(2)) };
                result = ((ILfUIApplication)Create(words[1])).RunUIApplication(UIApplication, ref message, new ElementSet(), config);
                break;
            case "select":
                var ids = words.Skip(1).Select(w => new ElementId(int.Parse(w, CultureInfo.InvariantCulture))).ToList();
                UIApplication.ActiveUIDocument.Selection.SetElementIds(ids);
                Print("Selected: " + string.Join(" ", ids));
                return;
            case "list":
                List();
                return;
            default:
                Print("Commands: run <class> | select <id>... | lf <class> <model> | list | quit");
                return;
        }
        Print("Result: " + result + (string.IsNullOrEmpty(message) ? "" : " " + message));
    }

    // One line an element: id;class;name;category[;Value=..][;IsActive=..];parameter=value...
    void List()
    {
        foreach (Element e in new FilteredElementCollector(UIApplication.ActiveUIDocument.Document))
        {
            var fields = new List<string> { e.Id.ToString(), e.GetType().Name, e.Name, ((e as Family)?.FamilyCategory ?? e.Category)?.Name };
            if (e is GlobalParameter g)
                fields.Add("Value=" + (g.GetValue() is DoubleParameterValue d ? d.Value.ToString(CultureInfo.InvariantCulture) : ((StringParameterValue)g.GetValue()).Value));
            if (e is FamilySymbol s)
                fields.Add("IsActive=" + s.IsActive);
            foreach (Parameter p in e.Parameters)
                fields.Add(p.Definition.Name + "=" + p.AsValueString());
            Print(string.Join(";", fields));
        }
    }
}
