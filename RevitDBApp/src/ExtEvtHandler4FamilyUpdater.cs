/*
 * Runs on Revit's API thread when the external event is raised: it takes one queued request, runs
 * the family updater, and enqueues the result string that the socket thread is waiting for.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Autodesk.Revit.UI;

namespace RevitDBApp
{
    public class ExtEvtHandler4FamilyUpdater : IExternalEventHandler
    {
        public void Execute(UIApplication app)
        {
            if (RevitApplicationDBLoader.requestQueue.Count() > 0)
            {
                string request;
                // Only the presence of a request matters here; its text is not used.
                RevitApplicationDBLoader.requestQueue.TryDequeue(out request);

                string result = RevitApplicationDBLoader.RunUpdater();

                RevitApplicationDBLoader.responseQueue.Enqueue(result);
            }
        }

        public string GetName()
        {
            return "ExtEvtHandler4FamilyUpdater";
        }
    }
}
