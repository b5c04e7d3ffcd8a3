// Stand-in for Autodesk's Revit API (RevitAPIUI.dll): Autodesk.Revit.UI.Selection.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType
    {
        Nothing = 0,
        Element = 1,
        PointOnElement = 2,
        Edge = 3,
        Face = 4,
        LinkedElement = 5,
        Subelement = 6
    }

    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);

        bool AllowReference(Reference reference, XYZ position);
    }

    /// <summary>
    /// The selection of a UIDocument. It keeps the ids set on it. There is no user here to
    /// click, so every pick ends the way Revit ends it when the user presses Esc.
    /// </summary>
    public partial class Selection
    {
        private readonly List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds()
        {
            return new List<ElementId>(_ids);
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            if (elementIds == null)
            {
                throw new ArgumentNullException(nameof(elementIds));
            }

            _ids.Clear();
            _ids.AddRange(elementIds.Where(id => id != null).Distinct());
        }

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            throw Cancelada(statusPrompt);
        }

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            throw Cancelada(statusPrompt);
        }

        public XYZ PickPoint(string statusPrompt)
        {
            throw Cancelada(statusPrompt);
        }

        private static Autodesk.Revit.Exceptions.OperationCanceledException Cancelada(string statusPrompt)
        {
            Console.WriteLine("[Selection] " + statusPrompt + " -> no user to pick: cancelled");
            return new Autodesk.Revit.Exceptions.OperationCanceledException("The user aborted the pick operation.");
        }
    }
}
