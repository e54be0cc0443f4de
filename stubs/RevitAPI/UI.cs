//Stand-in for Autodesk Revit's API: Autodesk.Revit.Attributes, Autodesk.Revit.UI and Autodesk.Revit.UI.Selection
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Revit.Attributes
{
    /// <summary>
    /// Provides the command and application interfaces and the UI objects an add-in reaches;
    /// UIApplication opens a model file into a UIDocument, whose active-view setter records each
    /// view it makes active as open.
    /// </summary>
    public enum TransactionMode { Manual }

    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
        }
    }
}

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// Revit's Result also has Cancelled; only Succeeded and Failed exist here.
    /// </summary>
    public enum Result { Succeeded, Failed }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIDocument ActiveUIDocument { get; private set; }

        //Reads a model file into a Document and makes it the active one
        public UIDocument OpenAndActivateDocument(string fileName)
        {
            ActiveUIDocument = new UIDocument(Document.Load(fileName));
            return ActiveUIDocument;
        }
    }

    public class UIDocument
    {
        private readonly List<UIView> openViews = new List<UIView>();

        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection();
            ActiveView = document.ActiveView;
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }

        //Setting the active view opens it
        public View ActiveView
        {
            get
            {
                return Document.ActiveView;
            }
            set
            {
                Document.ActiveView = value;
                if (value != null && !openViews.Exists(v => v.ViewId.Equals(value.Id)))
                {
                    openViews.Add(new UIView { ViewId = value.Id });
                }
            }
        }

        //A deleted view is closed
        public IList<UIView> GetOpenUIViews()
        {
            return openViews.Where(v => Document.GetElement(v.ViewId) != null).ToList();
        }
    }

    public class UIView
    {
        public ElementId ViewId { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Prints the title and text to the console instead of showing a dialog.
        /// </summary>
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine(title + ": " + mainInstruction);
        }
    }

    //The stand-in has no ribbon to show: tabs, panels and buttons are not kept
    public class UIControlledApplication
    {
        public void CreateRibbonTab(string tabName)
        {
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            return new RibbonPanel();
        }
    }

    public class RibbonPanel
    {
        public void AddItem(PushButtonData item)
        {
        }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
        }

        public string ToolTip { get; set; }
        public ImageSource LargeImage { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Element }

    public class Selection
    {
        //The user picks an element by typing its id
        public Reference PickObject(ObjectType objectType)
        {
            Console.Write("Pick an element (type its id): ");
            return new Reference(new ElementId(long.Parse(Console.ReadLine().Trim())));
        }
    }
}
