// Stand-in for Autodesk's Revit API (RevitAPIUI.dll / RevitAPI.dll): Autodesk.Revit.Attributes.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual = 1,
        ReadOnly = 2
    }

    /// <summary>Tells Revit how a command class handles transactions.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public partial class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}
