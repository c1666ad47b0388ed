/*
 * Builds the add-in's ribbon UI when the host starts. It makes sure the tab and a "Data
 * Management" panel exist, then adds two push buttons that launch DataManagement_PlacerCmd and
 * CommandFilterApp from this assembly. The placer button's icons come from embedded resource
 * bitmaps, converted to WPF image sources through a temporary GDI handle. The filter button's
 * icons come from an .ico file expected in the assembly's folder. Neither button exists unless
 * OnStartup runs to the end, and OnShutdown does no cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using Microsoft.VisualBasic;


namespace DataManagement
{
  [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    [Autodesk.Revit.Attributes.Regeneration(Autodesk.Revit.Attributes.RegenerationOption.Manual)]
    [Autodesk.Revit.Attributes.Journaling(Autodesk.Revit.Attributes.JournalingMode.UsingCommandData)]

    public class PlacerApp : IExternalApplication
    {
        /// <summary>
        /// Filled in by OnStartup and empty before it runs; its folder part is used to find the
        /// filter button's icon file.
        /// </summary>
        public static string s_assemblyPath = string.Empty;

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Result OnStartup(UIControlledApplication application)
        {
            // Both this path and s_assemblyPath point at the assembly that holds these commands.
            // The host loads each button's command class from this path.
            string thisAssemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            s_assemblyPath = typeof(PlacerApp).Assembly.Location;

            // On a fresh install the tab does not exist yet; the host throws when it exists
            // already.
            try
            {
                application.CreateRibbonTab("CONTOSO");
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // Get all ribbon panels on the tab
            List<RibbonPanel> myPanels = application.GetRibbonPanels("CONTOSO");
            

            // look for the Data Management panel
            RibbonPanel myPanel = null;

            // Names are compared case-insensitively, and the loop keeps the last match. A panel
            // left from an earlier load is reused instead of being created again.
            foreach (RibbonPanel tmpPanel in myPanels)
            {
                if (string.Compare(tmpPanel.Name, "Data Management", true) == 0)
                {
                    myPanel = tmpPanel;
                }
            }

            // in case the panel doesn't exist, create a new panel "Data Management"
            if (myPanel == null)
            {
                myPanel = application.CreateRibbonPanel("CONTOSO", "Data Management");
            }

            // something seriously wrong in the environment;
            // terminate the execution.
            if (myPanel == null)
            {
                MessageBox.Show("Panel creation failed.");
                return Result.Failed;
            }

            // The command is given by its full type name so the host can find the class in the
            // assembly at thisAssemblyPath.
            PushButtonData buttonData = new PushButtonData("FamilyPlacer", "Family Placer", thisAssemblyPath, typeof(DataManagement_PlacerCmd).FullName)
            {
                LargeImage = ConvertToImageSource(Properties.Resources.glasshouse),
                Image = ConvertToImageSource(Properties.Resources.glasshouse) 
            };

            // Cuts the path at its last backslash to get the folder, so
            // "C:\Addins\DataManagement.dll" becomes "C:\Addins".
            string assemblyFolder = s_assemblyPath.Substring(0, s_assemblyPath.LastIndexOf('\\'));
            buttonData.ToolTip = "Family Placer";

            myPanel.AddItem(buttonData);
            var filterAppButtonData = new PushButtonData("Filterapp", "     Filter App     ", thisAssemblyPath, typeof(CommandFilterApp).FullName);
            // AddItem returns a RibbonItem. The "as" cast gives the PushButton whose image and
            // tooltip are set below.
            var filterAppButton = myPanel.AddItem(filterAppButtonData) as PushButton;
           
            // The same icon file is loaded as both the small and the large image.
            Uri uriImage = new Uri(assemblyFolder + Path.DirectorySeparatorChar + "gh_journal_icon.ico");
            Uri uriLargeImage = new Uri(assemblyFolder + Path.DirectorySeparatorChar + "gh_journal_icon.ico");
            BitmapImage image = new BitmapImage(uriImage);
            BitmapImage largeImage = new BitmapImage(uriLargeImage);
            filterAppButton.Image = image;
            filterAppButton.LargeImage = largeImage;
            filterAppButton.ToolTip = "Opens Filter App";

            // Names the class the host consults to decide whether this button is enabled.
            filterAppButton.AvailabilityClassName = typeof(CommandFilterApp).FullName;


            return Result.Succeeded;
        }
        /// <summary>
        /// Copies a GDI+ bitmap into a WPF ImageSource by passing it through an HBITMAP handle,
        /// which is freed in the finally block even if the conversion throws.
        /// </summary>
        public ImageSource ConvertToImageSource(Bitmap bitmap)
        {
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap, IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // The image source keeps its own copy, so the GDI bitmap is released here.
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Native GDI call that releases the HBITMAP handle created by GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

    }
}
