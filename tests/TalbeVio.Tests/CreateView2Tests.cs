using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace TalbeVio.Tests
{
    //Runs the Create 3D View command as Revit would, on the stand-in's models, the camera picked by typing its id
    public class CreateView2Tests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test starts from its own
        /// application and document.
        /// </summary>
        private readonly UIApplication application = new UIApplication();
        /// <summary>
        /// Passed by ref to every Execute in the test, so it holds the text left by the most recent
        /// run.
        /// </summary>
        private string message = string.Empty;

        //Opens a model with the camera's parameters set in pairs of name and value; a null value removes the parameter
        private Result Run(string model, params string[] parameters)
        {
            XDocument xml = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, model));
            XElement camera = xml.Root.Element("FamilyInstance");
            // Parameters come in name and value pairs; for example ("Upright Mode", "1") replaces
            // that parameter's value with 1.
            for (int i = 0; i < parameters.Length; i += 2)
            {
                // Removing first lets a null value delete the parameter and keeps one entry per
                // name.
                camera.Elements("Parameter").Where(p => (string)p.Attribute("Name") == parameters[i]).Remove();
                if (parameters[i + 1] != null)
                {
                    camera.Add(new XElement("Parameter", new XAttribute("Name", parameters[i]), new XAttribute("Value", parameters[i + 1])));
                }
            }
            // The edits go to a temporary copy, so the model file itself stays unchanged for other
            // tests.
            string path = Path.GetTempFileName();
            xml.Save(path);
            application.OpenAndActivateDocument(path);
            return Execute((string)camera.Attribute("Id"));
        }

        private Result Execute(string cameraId)
        {
            // One line of input answers one PickObject call.
            Console.SetIn(new StringReader(cameraId + Environment.NewLine));
            return new CreateView2().Execute(new ExternalCommandData { Application = application }, ref message, new ElementSet());
        }

        //The views the command opened, in the order it opened them
        private List<View3D> OpenedViews()
        {
            UIDocument uidoc = application.ActiveUIDocument;
            // Skip(1) drops the model's first view, which the UIDocument constructor opened by
            // making it active; GetOpenUIViews leaves out views that were deleted.
            return uidoc.GetOpenUIViews().Skip(1).Select(v => (View3D)uidoc.Document.GetElement(v.ViewId)).ToList();
        }

        private static void AssertXYZ(double x, double y, double z, XYZ actual)
        {
            Assert.Equal(x, actual.X, 6);
            Assert.Equal(y, actual.Y, 6);
            Assert.Equal(z, actual.Z, 6);
        }

        [Fact]
        public void OneLensCameraGetsOnePerspectiveViewFromItsLens()
        {
            Assert.Equal(Result.Succeeded, Run("Camera.xml"));

            View3D view = Assert.Single(OpenedViews());
            Assert.Equal("C01_Lobby", view.Name);
            ViewOrientation3D orientation = view.GetOrientation();
            AssertXYZ(10, 5, 3, orientation.EyePosition);
            AssertXYZ(1, 0, 0, orientation.ForwardDirection);
            AssertXYZ(0, 0, 1, orientation.UpDirection);
            // The crop half-width is 0.1 times the tangent of half the angle: tan(0.7854) is about
            // 1, so x is about 0.1 and y = 0.1 * 1080 / 1920 = 0.05625.
            double x = 0.1 * Math.Tan(1.5708 / 2), y = x * 1080 / 1920;
            AssertXYZ(-x, -y, 0, view.CropBox.Min);
            AssertXYZ(x, y, 0, view.CropBox.Max);
            Assert.Equal(0, view.get_Parameter(BuiltInParameter.VIS_GRAPHICS_WALLS).AsInteger());
            Assert.Equal(1, view.get_Parameter(BuiltInParameter.FAMILY_CONTENT_SYMBOL_VISIBILITY_PARAM).AsInteger());
            Assert.Equal(new[] { new ElementId(13) }, view.HiddenElementIds);
            Assert.Same(view, application.ActiveUIDocument.ActiveView);

            //A second run can't delete the view while it is active, and says so; once another view is active it replaces it
            Assert.Equal("The active view can't be deleted.", Assert.Throws<ArgumentException>(() => Execute("10")).Message);
            // Making another view active lets the rerun delete the old C01_Lobby view.
            application.ActiveUIDocument.ActiveView = (View)application.ActiveUIDocument.Document.GetElement(new ElementId(2));
            Assert.Equal(Result.Succeeded, Execute("10"));
            // Exactly one C01_Lobby view remains, so the rerun replaced the view rather than
            // adding a second one.
            Assert.Single(new FilteredElementCollector(application.ActiveUIDocument.Document).OfClass(typeof(View)), e => e.Name == "C01_Lobby");
        }

        [Fact]
        public void FourLensCameraGetsOneViewPerLensNamedByItsLabelInFOVOrder()
        {
            Assert.Equal(Result.Succeeded, Run("Camera4.xml"));

            List<View3D> views = OpenedViews();
            Assert.Equal(new[] { "C02_Hall_FOV 1", "C02_Hall_FOV 2", "C02_Hall_FOV 3", "C02_Hall_FOV 4" }, views.Select(v => v.Name));
            //Holders 2, 5, 3 and 1 hold the lenses labelled FOV 1 to FOV 4
            long[] lenses = { 42, 45, 43, 41 };
            double[][] eyes = { new double[] { 0, 1 }, new double[] { 0, -1 }, new double[] { -1, 0 }, new double[] { 1, 0 } };
            for (int i = 0; i < 4; i++)
            {
                AssertXYZ(eyes[i][0], eyes[i][1], 3, views[i].GetOrientation().EyePosition);
                AssertXYZ(0, 0, 1, views[i].GetOrientation().UpDirection);
                Assert.Equal(new[] { new ElementId(lenses[i]) }, views[i].HiddenElementIds);
                // tan(1.0472 / 2) is about 0.57735, so each lens gives a crop half-width of about
                // 0.057735.
                Assert.Equal(0.1 * Math.Tan(1.0472 / 2), views[i].CropBox.Max.X, 6);
            }

            //A second run fails while one of the views is active
            Assert.Equal(Result.Failed, Execute("20"));
            Assert.Equal("The active view can't be deleted.", message);
        }

        [Theory]
        [InlineData("1", 1920.0 / 1080)]
        [InlineData("0", 1080.0 / 1920)]
        public void UprightMode1SwapsTheResolutions(string uprightMode, double cropRatio)
        {
            Assert.Equal(Result.Succeeded, Run("Camera.xml", "Upright Mode", uprightMode));

            XYZ max = Assert.Single(OpenedViews()).CropBox.Max;
            // Upright Mode 1 gives a height over width of 1920 / 1080, about 1.778, and mode 0
            // gives 1080 / 1920 = 0.5625.
            Assert.Equal(cropRatio, max.Y / max.X, 6);
        }

        [Theory]
        [InlineData("", "Lobby", "Lobby")]
        [InlineData("C01", "", "C01")]
        [InlineData("", "", "Ixdalin Camera_10")]
        public void EmptyNumberOrCameraDataFallsBackInTheViewName(string numberData, string cameraData, string name)
        {
            Assert.Equal(Result.Succeeded, Run("Camera.xml", "Number Data", numberData, "Camera Data", cameraData));

            Assert.Equal(name, Assert.Single(OpenedViews()).Name);
        }

        [Fact]
        public void ViewNameRevitRefusesFailsWithItsReason()
        {
            Assert.Equal(Result.Failed, Run("Camera.xml", "Camera Data", "Lobby: North"));

            // The reason is the exception text from the View name setter, so the command passes it
            // on unchanged.
            Assert.Equal("The view name C01_Lobby: North is in use or has a forbidden character.", message);
            Assert.Empty(OpenedViews());
        }

        [Theory]
        [InlineData("Width_Resolution", "The Width_Resolution was not found.")]
        [InlineData("High_Resolution", "The High_Resolution was not found.")]
        [InlineData("Camera Data", "The cData was not found.")]
        [InlineData("Number Data", "The Number Data was not found.")]
        [InlineData("FOV Actual Horizontal Angle", "The FOV Actual Horizontal Angle was not found.")]
        public void MissingCameraParameterFailsAndMakesNoView(string parameter, string reason)
        {
            Assert.Equal(Result.Failed, Run("Camera.xml", parameter, null));

            Assert.Equal("The camera is not compatible with the Addin Version. " + reason, message);
            // No View3D is left in the document at all, a stronger check than finding none open.
            Assert.Empty(new FilteredElementCollector(application.ActiveUIDocument.Document).OfClass(typeof(View3D)));
        }
    }
}
