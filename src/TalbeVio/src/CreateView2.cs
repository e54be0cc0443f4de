/*
 * Builds perspective 3D views that look out from a camera family instance the user picks in Revit.
 * Execute reads resolution, upright, naming and field-of-view parameters from the picked instance,
 * then walks its nested sub-components three levels deep. For each lens instance it finds, it
 * records an eye point, forward and up vectors in a _3DViewElement and collects a matching view
 * name. Views that already carry those names are deleted, and CreateIxdalin3DViews pairs entries
 * with names by index and builds each view through CreateIxdalin3DView inside one transaction.
 * PresentViews then opens the views, after reordering them for multi-lens cameras. The deletion
 * helpers start their own transactions, so they are called only at points where no other
 * transaction is open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TalbeVio
{
    /// <summary>
    /// Manual mode lets the command open and commit its own Revit transactions, which every step
    /// below relies on.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CreateView2: IExternalCommand
    {
        /// <summary>
        /// A missing required parameter returns Failed with a message before anything is built, and
        /// an exception inside the main try below is turned into Failed with its message.
        /// </summary>
        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet element)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // The single picked element is treated as the camera; all parameters are read from it
            // and its sub-components are walked.
            Reference objReference = uidoc.Selection.PickObject(ObjectType.Element);

            // Find a ViewFamilyType with a type of ViewFamily.ThreeDimensional
            ViewFamilyType viewFamilyType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .First(x => x.ViewFamily == ViewFamily.ThreeDimensional);

            ElementId selElementId = objReference.ElementId;
            Element selElement = doc.GetElement(selElementId);

            // Each parameter is looked up by its exact name on the instance; AsDouble returns the
            // value in Revit internal units.
            Parameter wResolutionParam = selElement.LookupParameter("Width_Resolution");
            if(wResolutionParam == null)
            {
                message = "The camera is not compatible with the Addin Version. The Width_Resolution was not found.";
                return Result.Failed;
            }

            double horizontalResolution = wResolutionParam.AsDouble();

            Parameter hResolutionParam = selElement.LookupParameter("High_Resolution");
            if (hResolutionParam == null)
            {
                message = "The camera is not compatible with the Addin Version. The High_Resolution was not found.";
                return Result.Failed;
            }

            double verticalResolution = hResolutionParam.AsDouble();

            // isUprightFamily records that the parameter exists and isUprightEnabled that its
            // value is 1; the resolutions are swapped only when both are true.
            bool isUprightFamily = false;
            bool isUprightEnabled = false;
            try
            {
                Parameter uprightParam = selElement.LookupParameter("Upright Mode");
                if(uprightParam != null)
                {
                    isUprightFamily = true;
                    int value = uprightParam.AsInteger();
                    if(value == 1)
                    {
                        isUprightEnabled = true;
                    }
                    else
                    {
                        isUprightEnabled = false;
                    }
                }
                else
                {
                    isUprightFamily = false;
                }  
            }
            catch (Exception)
            {
                // Any exception while reading the parameter only shows a dialog, and the command
                // goes on with the flags as they stood when it was thrown.
                TaskDialog.Show("Title", "Error trying to get the Upright parameter, you can continuing.");
                
            }

            Parameter cDataParam = selElement.LookupParameter("Camera Data");
            if (cDataParam == null)
            {
                message = "The camera is not compatible with the Addin Version. The cData was not found.";
                return Result.Failed;
            }

            // AsString can yield null or empty; the naming branches below treat both the same
            // through IsNullOrEmpty.
            String cData = cDataParam.AsString();

            Parameter numberDataParam = selElement.LookupParameter("Number Data");
            if (numberDataParam == null)
            {
                message = "The camera is not compatible with the Addin Version. The Number Data was not found.";
                return Result.Failed;
            }

            String numberData = numberDataParam.AsString();

            // fovParameterCount bounds the search for numbered "FOV n" parameters.
            // foundFOVParameter keeps its value across all lens instances, so a missing FOV 1
            // fails only when no earlier lens has set it.
            int fovParameterCount = 10;
            bool foundFOVParameter = false;

            List<String> elementsName = new List<string>();
            // elementsName starts with the base camera name at index 0, and lens names are
            // appended after it; entries are later paired with names by position.
            List<_3DViewElement> _3DViewElements = new List<_3DViewElement>();
            bool isMultiLensCamera = false;
            // Positions into the created view list: the result order is views[1], views[3],
            // views[2], views[0].
            List<int> orderViews = new List<int> { 1, 3, 2, 0 };

            // The base name is chosen from the first non-empty combination, e.g. numberData "12"
            // and cData "A" give "12_A"; with both empty it becomes the element name, "_" and its
            // id. Any view with that name is deleted at once, outside any transaction.
            if (!string.IsNullOrEmpty(numberData) && !string.IsNullOrEmpty(cData))
            {
                DeleteElement(doc, numberData+"_"+cData);
                elementsName.Add(numberData + "_" + cData);                
            }
            else if(!string.IsNullOrEmpty(numberData))
            {
                DeleteElement(doc, numberData);
                elementsName.Add(numberData);
            }
            else if (!string.IsNullOrEmpty(cData))
            {
                DeleteElement(doc, cData);
                elementsName.Add(cData);
            }
            else
            {
                DeleteElement(doc, selElement.Name +"_"+ selElementId);
                elementsName.Add(selElement.Name + "_" + selElementId);
            }

            FamilyInstance famInstance = doc.GetElement(selElementId) as FamilyInstance;
            // The sub-components are walked three levels down, and only third-level family
            // instances become views.
            ICollection<ElementId> subComponentIds = famInstance.GetSubComponentIds();

            try
            {
                if (objReference != null)
                {
                    int level_0 = 0;
                    // level_0, level_1 and level_2 are 1-based positions within each sub-component
                    // collection, and they feed into the view names.
                    foreach (ElementId level_0elementId in subComponentIds)
                    {
                        level_0++;
                        Element level_0element = doc.GetElement(level_0elementId);
                        if (level_0element is FamilyInstance)
                        {
                            FamilyInstance fm = doc.GetElement(level_0elementId) as FamilyInstance;
                            ICollection<ElementId> subComponent2Ids = fm.GetSubComponentIds();
                            int level_1 = 0;
                            foreach (ElementId level_1elementId in subComponent2Ids)
                            {
                                level_1++;
                                FamilyInstance fm2 = doc.GetElement(level_1elementId) as FamilyInstance;
                                ICollection<ElementId> subComponent3Ids = fm2.GetSubComponentIds();
                                int level_2 = 0;
                                foreach (ElementId level_2elementId in subComponent3Ids)
                                {
                                    level_2++;
                                    // Only third-level instances with a point location produce a
                                    // view entry; all others are skipped.
                                    FamilyInstance fm3 = doc.GetElement(level_2elementId) as FamilyInstance;
                                    if (fm3 != null)
                                    {
                                        LocationPoint lp = fm3.Location as LocationPoint;
                                        ElementId selFamInstanceId3 = fm3.Id;
                                        if (lp != null)
                                        {
                                            // Each lens gets its own transaction, started before
                                            // its geometry is read and committed on both the
                                            // single and the numbered parameter path.
                                            using (Transaction tx = new Transaction(doc, "Create 3D view"))
                                            {
                                                tx.Start("Create 3D Camera View");

                                                XYZ originSphere = lp.Point;
                                                XYZ directionCylinder = new XYZ(0, 0, 0);
                                                // IncludeNonVisibleObjects also returns geometry
                                                // that is hidden in the view, so a hidden line in
                                                // the family can still be found for the direction.
                                                Options opt = new Options();
                                                opt.ComputeReferences = true;
                                                opt.IncludeNonVisibleObjects = true;
                                                // Retrieve elements based on the current document's active view
                                                if (fm3.Document.ActiveView != null)
                                                    opt.View = fm3.Document.ActiveView;
                                                else
                                                    opt.DetailLevel = ViewDetailLevel.Medium;

                                                // The geometry is taken from the active view when
                                                // there is one, and otherwise at medium detail.
                                                GeometryElement geom = fm3.get_Geometry(opt);

                                                //Get the direction cylinder
                                                foreach (GeometryObject obj in geom)
                                                {
                                                    // GetInstanceGeometry gives the nested geometry in
                                                    // model coordinates. The direction of the last Line
                                                    // met wins, and it stays (0,0,0) if no Line is
                                                    // found.
                                                    GeometryInstance gi = obj as GeometryInstance;
                                                    if (gi != null)
                                                    {
                                                        GeometryElement gel = gi.GetInstanceGeometry();
                                                        foreach (GeometryObject gob in gel)
                                                        {
                                                            Line l = gob as Line;
                                                            if (l != null)
                                                            {
                                                                directionCylinder = l.Direction;
                                                            }
                                                        }
                                                    }
                                                }

                                                double horizontalResolutionApply = horizontalResolution;
                                                double verticalResolutionApply = verticalResolution;

                                                // With upright mode on, the resolutions trade
                                                // places, e.g. 1920×1080 becomes 1080 wide by 1920
                                                // high, which flips the crop box aspect ratio.
                                                if (isUprightFamily && isUprightEnabled)
                                                {
                                                    horizontalResolutionApply = verticalResolution;
                                                    verticalResolutionApply = horizontalResolution;
                                                }

                                                // A single "FOV Actual Horizontal Angle" parameter
                                                // is tried first; without it, the numbered "FOV 1 …
                                                // FOV 10" parameters are searched.
                                                Parameter fovParam = selElement.LookupParameter("FOV Actual Horizontal Angle");
                                                if (fovParam == null)
                                                {
                                                    for (int i = 1; i <= fovParameterCount; i++)
                                                    {
                                                        String param = "FOV " + i.ToString() + " Actual Horizontal Angle";
                                                        fovParam = selElement.LookupParameter(param);
                                                        if (fovParam == null)
                                                        {
                                                            // Because i is always at least 1, this reduces to
                                                            // !foundFOVParameter: if "FOV 1 …" is missing on the
                                                            // first lens, the command fails at once.
                                                            if (i >= 1 && !foundFOVParameter)
                                                            {
                                                                message = "The camera is not compatible with the Addin Version. The FOV Actual Horizontal Angle was not found.";
                                                                return Result.Failed;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            foundFOVParameter = true;
                                                            double FOVActualHorizontal = fovParam.AsDouble();

                                                            XYZ eyePosition = new XYZ(originSphere.X, originSphere.Y, originSphere.Z);
                                                            XYZ forwardDirection = directionCylinder;
                                                            // (forward × Z) × forward is the part of world Z
                                                            // perpendicular to forward. For forward (1,0,0),
                                                            // forward × Z = (0,-1,0), and crossing that with
                                                            // forward gives (0,0,1).
                                                            XYZ upDirection = (forwardDirection.CrossProduct(XYZ.BasisZ).CrossProduct(forwardDirection)).Normalize();

                                                            // Only i == 1 records a view, so every lens uses the
                                                            // angle of "FOV 1 Actual Horizontal Angle". Later
                                                            // numbers only confirm that a parameter was found.
                                                            if (i == 1)
                                                            {
                                                                //Add View to List     
                                                                _3DViewElements.Add(new _3DViewElement
                                                                {
                                                                    viewFamilyId = viewFamilyType.Id,
                                                                    elementId = selFamInstanceId3,
                                                                    horizontalResolution = horizontalResolutionApply,
                                                                    verticalResolution = verticalResolutionApply,
                                                                    horizontalFOVangle = FOVActualHorizontal,
                                                                    eyePosition = eyePosition,
                                                                    forwardDirection = forwardDirection,
                                                                    upDirection = upDirection
                                                                });

                                                                // The lens label comes from the second-level
                                                                // position: 1→FOV 4, 2→FOV 1, 3→FOV 3, 5→FOV 2. Any
                                                                // other position gives an empty label, so the name
                                                                // ends in "_".
                                                                string fovName = string.Empty;
                                                                if (level_1 == 1)
                                                                {
                                                                    fovName = "FOV 4";
                                                                }
                                                                else if (level_1 == 2)
                                                                {
                                                                    fovName = "FOV 1";
                                                                }
                                                                else if (level_1 == 3)
                                                                {
                                                                    fovName = "FOV 3";
                                                                }
                                                                else if (level_1 == 5)
                                                                {
                                                                    fovName = "FOV 2";
                                                                }

                                                                // For example, numberData "12", cData "A" and
                                                                // level_1 3 give "12_A_FOV 3".
                                                                string camName = numberData + "_" + cData + "_" + fovName;

                                                                elementsName.Add(camName);
                                                                isMultiLensCamera = true;
                                                            }
                                                        }
                                                    }
                                                    tx.Commit();
                                                }
                                                else
                                                {
                                                    // With the single angle parameter, each lens is
                                                    // recorded with that angle and gets a position-based
                                                    // name.
                                                    double FOVActualHorizontal = fovParam.AsDouble();

                                                    XYZ eyePosition = new XYZ(originSphere.X, originSphere.Y, originSphere.Z);
                                                    XYZ forwardDirection = directionCylinder;
                                                    XYZ upDirection = (forwardDirection.CrossProduct(XYZ.BasisZ).CrossProduct(forwardDirection)).Normalize();

                                                    // The transaction is committed before the entry is
                                                    // recorded, because nothing after this point touches
                                                    // the document.
                                                    tx.Commit();

                                                    //Add View to List
                                                    _3DViewElements.Add(new _3DViewElement
                                                    {
                                                        viewFamilyId = viewFamilyType.Id,
                                                        elementId = selFamInstanceId3,
                                                        horizontalResolution = horizontalResolutionApply,
                                                        verticalResolution = verticalResolutionApply,
                                                        horizontalFOVangle = FOVActualHorizontal,
                                                        eyePosition = eyePosition,
                                                        forwardDirection = forwardDirection,
                                                        upDirection = upDirection
                                                    });

                                                    // The positions are appended without separators,
                                                    // e.g. "12_A" with levels 1, 2, 1 gives "12_A121".
                                                    string camName = numberData + "_" + cData + level_0.ToString() + level_1.ToString() + level_2.ToString();

                                                    elementsName.Add(camName);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }

                    //Multi-lens views take their lenses' names, the camera's own name was deleted first
                    if (isMultiLensCamera)
                    {
                        // After removal, lens names line up index for index with _3DViewElements;
                        // the base-name view was already deleted above.
                        elementsName.RemoveAt(0);
                    }

                    //First make sure do not exist the same elements created by Add-in
                    DeleteElements(doc, elementsName);

                    //Create 3D Cameras
                    List<View3D> createdViews = CreateIxdalin3DViews(doc, _3DViewElements, elementsName);

                    //Set visible all views
                    if (isMultiLensCamera)
                    {
                        // With fewer than four created views, ReOrderViews returns an empty list,
                        // and no view is presented.
                        PresentViews(uidoc, doc, ReOrderViews(createdViews, orderViews));
                    }
                    else
                    {
                        PresentViews(uidoc, doc, createdViews);
                    }
                }

                return Result.Succeeded;
            }
            catch(Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Multiplies by 180/π, e.g. π/2 gives 90.
        /// </summary>
        private double ConvertRadianToDegrees(double radian)
        {
            return radian * (180.0 / Math.PI);
        }

        /// <summary>
        /// Returns the first element of TargetType whose Name matches TargetName exactly and
        /// case-sensitively, or null when none matches.
        /// </summary>
        public Element FindElementByName(Document doc, Type TargetType, string TargetName)
        {
            return new FilteredElementCollector(doc).OfClass(TargetType).FirstOrDefault<Element>(e => e.Name.Equals(TargetName));
        }

        /// <summary>
        /// Deletes at most one view with the given name in its own transaction, so it must be
        /// called while no transaction is open. Exceptions propagate to the caller.
        /// </summary>
        public void DeleteElement(Document doc, string TargetName)
        {
            try
            {
                Element e = FindElementByName(doc, typeof(View), TargetName);
                if (e != null)
                {
                    using (Transaction t = new Transaction(doc, "Delete element"))
                    {
                        t.Start();
                        doc.Delete(e.Id);
                        t.Commit();
                    }
                }
            }
            catch(Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes, for each name in the list, the first view carrying it, each in a separate
        /// transaction. A null or empty list does nothing.
        /// </summary>
        public void DeleteElements(Document doc, List<string> elements)
        {
            try
            {
                if(elements != null && elements.Count > 0)
                {
                    foreach (string elementName in elements)
                    {
                        Element e = FindElementByName(doc, typeof(View), elementName);
                        if (e != null)
                        {
                            using (Transaction t = new Transaction(doc, "Delete element"))
                            {
                                t.Start();
                                doc.Delete(e.Id);
                                t.Commit();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Needs an open transaction from the caller, which CreateIxdalin3DViews provides.
        /// horizontalFOVangle is in radians, as returned by AsDouble for angles.
        /// </summary>
        public View3D CreateIxdalin3DView(Document document, ElementId viewFamilyID, ElementId elementId, double horizontalResolution, 
            double verticalResolution, double horizontalFOVangle, XYZ eyePosition, 
            XYZ forwardDirection, XYZ upDirection)
        {
            //Create the 3D Perspective View            
            View3D view = View3D.CreatePerspective(document, viewFamilyID);
           

            // ViewOrientation3D takes the eye, then the up vector, then the forward vector; up
            // must be perpendicular to forward, which the cross-product construction in Execute
            // gives.
            ViewOrientation3D newOrientation = new ViewOrientation3D(
                eyePosition, upDirection, forwardDirection);

            view.SetOrientation(newOrientation);

            //The BoundingBox X-max and Y-max determine the horizontal and vertical viewing angles

            BoundingBoxXYZ BoundingBox = new BoundingBoxXYZ();

            // The crop half-extents are taken at distance 0.1 in front of the eye, so the
            // horizontal angle equals horizontalFOVangle. For a 90° angle (π/2), tan(π/4) = 1
            // gives X 0.1, and 1920×1080 gives Y 0.1 × 1080/1920 = 0.05625.
            double cropoffsetX = 0.1 * Math.Tan(horizontalFOVangle / 2.0);
            double cropoffsetY = cropoffsetX * verticalResolution / horizontalResolution;

            BoundingBox.Max = new XYZ(cropoffsetX, cropoffsetY, 0.0);
            BoundingBox.Min = new XYZ(-cropoffsetX, -cropoffsetY, 0.0);

            view.CropBox = BoundingBox;

            // get_Parameter returns these built-in view parameters, and the integer values below
            // are written to them before the lens is hidden.
            Parameter hideParam = view.get_Parameter(BuiltInParameter.VIS_GRAPHICS_WALLS);
            Parameter hideParam2 = view.get_Parameter(BuiltInParameter.FAMILY_CONTENT_SYMBOL_VISIBILITY_PARAM);

            hideParam2.Set(1);
            hideParam.Set(0);

            // The lens instance is hidden only temporarily in the new view, so its own geometry is
            // not drawn in front of the eye.
            view.HideElementTemporary(elementId);

            // This puts the camera target back at the centre of the view after the orientation and
            // crop box are set.
            view.ResetCameraTarget();
           
            return view;
        }

        /// <summary>
        /// All views are created and named in one transaction, which is rolled back if any creation
        /// or rename throws. An empty or null input returns an empty list.
        /// </summary>
        public List<View3D> CreateIxdalin3DViews(Document document, List<_3DViewElement> elements, List<string> elementsName)
        {
            List<View3D> createdViews = new List<View3D>();
            try
            {
                if (elements != null && elements.Count > 0 && elementsName != null && elementsName.Count > 0)
                {
                    using (Transaction tx = new Transaction(document, "Create 3D view"))
                    {
                        int i = 0;
                        tx.Start("Create 3D Camera View");

                        // The loop runs over the shorter list. A single-lens camera has names
                        // ["12_A","12_A111"] but one entry, so it takes the else branch and its
                        // view is named "12_A"; extra names go unused.
                        if (elements.Count > elementsName.Count)
                        {
                            foreach (string elementName in elementsName)
                            {
                                _3DViewElement element = elements[i];
                                View3D created3dView = CreateIxdalin3DView(document, element.viewFamilyId, element.elementId, element.horizontalResolution,
                                    element.verticalResolution, element.horizontalFOVangle,
                                    element.eyePosition, element.forwardDirection, element.upDirection);

                                // Setting Name throws if another view already has that name, which
                                // is why matching views are deleted beforehand.
                                created3dView.Name = elementName;
                                createdViews.Add(created3dView);
                                i++;
                            }
                        }
                        else
                        {
                            foreach (_3DViewElement element in elements)
                            {
                                string elementName = elementsName[i];
                                View3D created3dView = CreateIxdalin3DView(document, element.viewFamilyId, element.elementId, element.horizontalResolution,
                                    element.verticalResolution, element.horizontalFOVangle,
                                    element.eyePosition, element.forwardDirection, element.upDirection);

                                created3dView.Name = elementName;
                                createdViews.Add(created3dView);
                                i++;
                            }
                        }

                        tx.Commit();
                    }
                }
            }
            catch(Exception ex)
            {
                throw;
            }
            return createdViews;
        }

        /// <summary>
        /// Each view is assigned as the active view in list order, so the last one in the list is
        /// the final assignment; a null or empty list does nothing.
        /// </summary>
        public void PresentViews(UIDocument uidoc, Document doc, List<View3D> views)
        {
            using (Transaction tx = new Transaction(doc, "Create 3D view"))
            {
                if (views != null && views.Count > 0)
                {
                    foreach (View3D view in views)
                    {
                        uidoc.ActiveView = view;
                    }
                }
            }
        }

        /// <summary>
        /// Returns views picked by the given indices. An index beyond the list throws, the
        /// exception is discarded and an empty list is returned, e.g. with three views and order
        /// {1,3,2,0}.
        /// </summary>
        private List<View3D> ReOrderViews(List<View3D> views, List<int> order)
        {
            List<View3D> reOrderViews = new List<View3D>();

            try
            {
                if (views != null && views.Count > 0)
                {
                    reOrderViews = order.Select(i => views[i]).ToList();
                }
            }
            catch (Exception ex)
            {

            }

            return reOrderViews;
        }
    }
    /// <summary>
    /// One record per view to create: the 3D view type, the lens instance hidden in the view, the
    /// resolutions that set the crop aspect ratio, and the camera placement.
    /// </summary>
    public class _3DViewElement
    {
        public ElementId viewFamilyId;
        public ElementId elementId;
        public double horizontalResolution;
        public double verticalResolution;
        /// <summary>
        /// Full horizontal field-of-view angle in radians; CreateIxdalin3DView uses half of it in
        /// its tangent.
        /// </summary>
        public double horizontalFOVangle;
        public XYZ eyePosition;
        public XYZ forwardDirection;
        public XYZ upDirection;
    }
}
