// Stand-in for Autodesk's Revit API (RevitAPIUI.dll / RevitAPI.dll): Autodesk.Revit.Exceptions.
using System;

namespace Autodesk.Revit.Exceptions
{
    /// <summary>Base of the exceptions the Revit API throws.</summary>
    public partial class ApplicationException : System.ApplicationException
    {
        public ApplicationException()
        {
        }

        public ApplicationException(string message) : base(message)
        {
        }

        public ApplicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    /// <summary>Thrown when the user cancels an operation, e.g. presses Esc during a pick.</summary>
    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException()
        {
        }

        public OperationCanceledException(string message) : base(message)
        {
        }
    }

    /// <summary>Thrown when a file (family, model) can't be loaded.</summary>
    public partial class FileLoadException : ApplicationException
    {
        public FileLoadException()
        {
        }

        public FileLoadException(string message) : base(message)
        {
        }

        public FileLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
