// Stand-in for the Revit API's Autodesk.Revit.UI and Autodesk.Revit.Attributes members that the
// add-in calls. Revit is not rebuilt: a task dialog is written to the console.
using System;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) => Mode = mode;

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Succeeded
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class UIDocument
    {
        public UIDocument(Document document) => Document = document;

        public Document Document { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument) => ActiveUIDocument = activeUIDocument;

        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        /// <summary>The data Revit hands a command, with the given document open and active.</summary>
        public ExternalCommandData(Document activeDocument) =>
            Application = new UIApplication(new UIDocument(activeDocument));

        public UIApplication Application { get; }
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine($"== {title} ==");
            Console.WriteLine(mainInstruction);
        }
    }
}
