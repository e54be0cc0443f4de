//Stand-in for Autodesk Revit's API: Autodesk.Revit.DB, with models read from a small XML file
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Builds an in-memory model from an XML file: Document.Load turns each child element into an
    /// instance of the class of that name in this namespace, fills in its Name, Parameter, Line,
    /// Location, SubComponents and ViewFamily data, and stores it under its Id.
    /// FilteredElementCollector reads the stored elements by type, and View's name setter uses it
    /// to refuse a name another view already has.
    /// </summary>
    public enum ViewFamily { ThreeDimensional }
    public enum ViewDetailLevel { Medium }
    public enum BuiltInParameter { VIS_GRAPHICS_WALLS, FAMILY_CONTENT_SYMBOL_VISIBILITY_PARAM }

    public class ElementSet
    {
    }

    public class ElementId
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public long Value { get; }

        public override bool Equals(object obj)
        {
            return obj is ElementId other && other.Value == Value;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override string ToString()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Reference
    {
        public Reference(ElementId elementId)
        {
            ElementId = elementId;
        }

        public ElementId ElementId { get; }
    }

    public class Document
    {
        private readonly Dictionary<ElementId, Element> elements = new Dictionary<ElementId, Element>();
        private long lastId;

        public View ActiveView { get; internal set; }
        internal IEnumerable<Element> Elements { get { return elements.Values; } }

        public Element GetElement(ElementId id)
        {
            elements.TryGetValue(id, out Element element);
            return element;
        }

        //The active view can't be deleted
        public ICollection<ElementId> Delete(ElementId id)
        {
            if (ActiveView != null && ActiveView.Id.Equals(id))
            {
                throw new ArgumentException("The active view can't be deleted.");
            }
            return elements.Remove(id) ? new List<ElementId> { id } : new List<ElementId>();
        }

        internal T Add<T>(T element, long id = 0) where T : Element
        {
            //A new element takes the next free id
            if (id == 0)
            {
                id = lastId + 1;
            }
            lastId = Math.Max(lastId, id);
            element.Id = new ElementId(id);
            element.Document = this;
            elements.Add(element.Id, element);
            return element;
        }

        //One XML element per Revit element; the first View is the active view
        internal static Document Load(string fileName)
        {
            Document doc = new Document();
            foreach (XElement x in XDocument.Load(fileName).Root.Elements())
            {
                Element e = (Element)Activator.CreateInstance(Type.GetType("Autodesk.Revit.DB." + x.Name.LocalName, true));
                e.Name = (string)x.Attribute("Name");
                foreach (XElement p in x.Elements("Parameter"))
                {
                    e.Parameters[(string)p.Attribute("Name")] = new Parameter { Value = (string)p.Attribute("Value") };
                }
                foreach (XElement l in x.Elements("Line"))
                {
                    e.Lines.Add(Line.CreateBound(XYZ.Parse((string)l.Attribute("Start")), XYZ.Parse((string)l.Attribute("End"))));
                }
                if (x.Attribute("Location") != null)
                {
                    e.Location = new LocationPoint { Point = XYZ.Parse((string)x.Attribute("Location")) };
                }
                if (e is FamilyInstance fi && x.Attribute("SubComponents") != null)
                {
                    fi.SubComponentIds.AddRange(((string)x.Attribute("SubComponents")).Split(' ').Select(s => new ElementId(long.Parse(s))));
                }
                if (e is ViewFamilyType vft)
                {
                    vft.ViewFamily = (ViewFamily)Enum.Parse(typeof(ViewFamily), (string)x.Attribute("ViewFamily"));
                }
                doc.Add(e, (long)x.Attribute("Id"));
                if (doc.ActiveView == null && e is View v)
                {
                    doc.ActiveView = v;
                }
            }
            return doc;
        }
    }

    public class Element
    {
        public ElementId Id { get; internal set; }
        public virtual string Name { get; set; }
        public Document Document { get; internal set; }
        public Location Location { get; set; }
        internal Dictionary<string, Parameter> Parameters { get; } = new Dictionary<string, Parameter>();
        internal List<GeometryObject> Lines { get; } = new List<GeometryObject>();

        public Parameter LookupParameter(string name)
        {
            Parameters.TryGetValue(name, out Parameter parameter);
            return parameter;
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return LookupParameter(parameterId.ToString());
        }

        //The element's lines are its instance geometry
        public GeometryElement get_Geometry(Options options)
        {
            // The options are ignored here, while the geometry Revit returns depends on them, for
            // example on the given view and detail level.
            return new GeometryElement(new GeometryObject[] { new GeometryInstance(new GeometryElement(Lines)) });
        }
    }

    public class Parameter
    {
        internal string Value { get; set; }

        public double AsDouble()
        {
            return double.Parse(Value, CultureInfo.InvariantCulture);
        }

        public int AsInteger()
        {
            return int.Parse(Value, CultureInfo.InvariantCulture);
        }

        public string AsString()
        {
            return Value;
        }

        public bool Set(int value)
        {
            Value = value.ToString(CultureInfo.InvariantCulture);
            return true;
        }
    }

    public class FamilyInstance : Element
    {
        internal List<ElementId> SubComponentIds { get; } = new List<ElementId>();

        public ICollection<ElementId> GetSubComponentIds()
        {
            return SubComponentIds;
        }
    }

    public class ViewFamilyType : Element
    {
        public ViewFamily ViewFamily { get; internal set; }
    }

    public class View : Element
    {
        public View()
        {
            Parameters[BuiltInParameter.VIS_GRAPHICS_WALLS.ToString()] = new Parameter { Value = "1" };
            Parameters[BuiltInParameter.FAMILY_CONTENT_SYMBOL_VISIBILITY_PARAM.ToString()] = new Parameter { Value = "0" };
        }

        //A view's name is unique among the document's views, without the characters Revit forbids
        public override string Name
        {
            get
            {
                return base.Name;
            }
            set
            {
                if (Document != null && (value.IndexOfAny(@"\:{}[]|;<>?`~".ToCharArray()) >= 0
                    || new FilteredElementCollector(Document).OfClass(typeof(View)).Any(e => e != this && e.Name == value)))
                {
                    throw new ArgumentException("The view name " + value + " is in use or has a forbidden character.");
                }
                base.Name = value;
            }
        }
    }

    public class View3D : View
    {
        private ViewOrientation3D orientation;

        public BoundingBoxXYZ CropBox { get; set; }
        public List<ElementId> HiddenElementIds { get; } = new List<ElementId>();

        //Adds a new perspective 3D view to the document
        public static View3D CreatePerspective(Document document, ElementId viewFamilyTypeId)
        {
            // The view family type id is ignored here, while Revit builds the view from that type.
            View3D view = document.Add(new View3D());
            view.Name = "3D View " + view.Id;
            return view;
        }

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            orientation = newViewOrientation3D;
        }

        public ViewOrientation3D GetOrientation()
        {
            // Gives null until SetOrientation is called, while a Revit 3D view always has an
            // orientation.
            return orientation;
        }

        public void HideElementTemporary(ElementId elementId)
        {
            HiddenElementIds.Add(elementId);
        }

        //The stand-in keeps no camera target
        public void ResetCameraTarget()
        {
        }
    }

    public class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            EyePosition = eyePosition;
            UpDirection = upDirection;
            ForwardDirection = forwardDirection;
        }

        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document document;
        private Type type = typeof(Element);

        public FilteredElementCollector(Document document)
        {
            this.document = document;
        }

        //Keeps the elements of this class and its derived classes
        public FilteredElementCollector OfClass(Type type)
        {
            this.type = type;
            return this;
        }

        public IEnumerator<Element> GetEnumerator()
        {
            return document.Elements.Where(e => type.IsInstanceOfType(e)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Starting, committing and disposing do nothing here, and Start and Commit return nothing, so
    /// changes take effect at once with or without a transaction. Revit refuses model changes made
    /// outside a started transaction, and its Start and Commit return a TransactionStatus.
    /// </summary>
    public class Transaction : IDisposable
    {
        public Transaction(Document document, string name)
        {
        }

        public void Start()
        {
        }

        public void Start(string name)
        {
        }

        public void Commit()
        {
        }

        public void Dispose()
        {
        }
    }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public View View { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
    }

    public class Location
    {
    }

    public class LocationPoint : Location
    {
        public XYZ Point { get; set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class GeometryObject
    {
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly IEnumerable<GeometryObject> objects;

        public GeometryElement(IEnumerable<GeometryObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<GeometryObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement instanceGeometry;

        public GeometryInstance(GeometryElement instanceGeometry)
        {
            this.instanceGeometry = instanceGeometry;
        }

        public GeometryElement GetInstanceGeometry()
        {
            return instanceGeometry;
        }
    }

    public class Line : GeometryObject
    {
        private readonly XYZ[] endPoints;

        private Line(XYZ start, XYZ end)
        {
            endPoints = new[] { start, end };
        }

        public XYZ Direction
        {
            get
            {
                return new XYZ(endPoints[1].X - endPoints[0].X, endPoints[1].Y - endPoints[0].Y, endPoints[1].Z - endPoints[0].Z).Normalize();
            }
        }

        public static Line CreateBound(XYZ start, XYZ end)
        {
            return new Line(start, end);
        }
    }

    public class XYZ
    {
        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

        public XYZ CrossProduct(XYZ source)
        {
            return new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        }

        public XYZ Normalize()
        {
            double length = Math.Sqrt(X * X + Y * Y + Z * Z);
            return new XYZ(X / length, Y / length, Z / length);
        }

        //Reads "x y z"
        public static XYZ Parse(string text)
        {
            double[] v = text.Split(' ').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new XYZ(v[0], v[1], v[2]);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", X, Y, Z);
        }
    }
}
