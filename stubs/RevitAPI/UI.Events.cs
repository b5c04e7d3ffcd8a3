// Stand-in for Autodesk's Revit API (RevitAPIUI.dll): Autodesk.Revit.UI.Events.
using System;

namespace Autodesk.Revit.UI.Events
{
    /// <summary>Arguments of UIControlledApplication.Idling.</summary>
    public partial class IdlingEventArgs : EventArgs
    {
    }

    /// <summary>Arguments of the selection-changed event.</summary>
    public partial class SelectionChangedEventArgs : EventArgs
    {
    }
}
