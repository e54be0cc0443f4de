/*
 * Adds, at Revit startup, a ribbon tab and panel with a single large button that runs
 * TalbeVio.CreateView2 from this assembly. The button icon is Logo.png, loaded from the folder
 * holding the assembly. The tab name given to CreateRibbonTab and CreateRibbonPanel must match for
 * the panel to land on that tab.
 */
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.IO;

namespace TalbeVio
{
    class ExternalApplication : IExternalApplication
    {
        public Autodesk.Revit.UI.Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }

        public Autodesk.Revit.UI.Result OnStartup(UIControlledApplication application)
        {
            //Create Ixdalin Tab
            application.CreateRibbonTab("IXDALIN");
           
            //Get assembly location path
            String assemblyLocationPath = Assembly.GetExecutingAssembly().Location;

            //Create Create 3D View Button
            PushButtonData createViewButton = new PushButtonData("Button1", "Create 3D View", assemblyLocationPath, "TalbeVio.CreateView2");
            createViewButton.ToolTip = "Create a 3D view from the perspective of a Ixdalin camera";

            //Create Ixdalin Panel
            RibbonPanel ixdalinRibbonPanel = application.CreateRibbonPanel("IXDALIN", "Ixdalin Tools");

            //Set Icon
            String targetPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Logo.png");
            // Uri needs an absolute path here, and Assembly.Location provides one.
            Uri icon = new Uri(targetPath);
            BitmapImage ixdalinIcon = new BitmapImage(icon);
            createViewButton.LargeImage = ixdalinIcon;
            ixdalinRibbonPanel.AddItem(createViewButton);

            return Result.Succeeded;
        }
    }
}
