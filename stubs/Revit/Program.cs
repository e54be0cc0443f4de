//Stand-in for Autodesk Revit: opens a model, runs an add-in's command on it as a button would, and prints the views it opened
//Usage: mono Revit.exe <add-in dll> <command class> <model.xml>
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Linq;
using System.Reflection;

namespace Revit
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            UIApplication application = new UIApplication();
            UIDocument uidoc = application.OpenAndActivateDocument(args[2]);
            int openedBefore = uidoc.GetOpenUIViews().Count;

            //Load the button's assembly and class
            IExternalCommand command = (IExternalCommand)Assembly.LoadFrom(args[0]).CreateInstance(args[1]);
            string message = string.Empty;
            Result result = command.Execute(new ExternalCommandData { Application = application }, ref message, new ElementSet());

            Console.WriteLine();
            Console.WriteLine(result);
            if (result == Result.Failed)
            {
                Console.WriteLine(message);
            }
            foreach (UIView uiView in uidoc.GetOpenUIViews().Skip(openedBefore))
            {
                View3D view = (View3D)uidoc.Document.GetElement(uiView.ViewId);
                ViewOrientation3D orientation = view.GetOrientation();
                Console.WriteLine(view.Name);
                Console.WriteLine("  eye " + orientation.EyePosition + ", forward " + orientation.ForwardDirection + ", up " + orientation.UpDirection);
                Console.WriteLine("  crop box " + view.CropBox.Min + " to " + view.CropBox.Max);
                Console.WriteLine("  hidden " + string.Join(" ", view.HiddenElementIds));
            }
            return result == Result.Succeeded ? 0 : 1;
        }
    }
}
