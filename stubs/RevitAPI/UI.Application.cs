// Stand-in for Autodesk's Revit API (RevitAPIUI.dll): the applications, documents and commands of Autodesk.Revit.UI.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);

        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);

        string GetName();
    }

    public enum ExternalEventRequest
    {
        Accepted = 0,
        Pending = 1,
        Denied = 2,
        TimedOut = 3
    }

    /// <summary>
    /// The application as an add-in sees it while Revit starts: it keeps the ribbon tabs, panels
    /// and buttons the add-in creates and raises Idling when the host calls RaiseIdling.
    /// </summary>
    public partial class UIControlledApplication
    {
        private readonly List<string> _tabs = new List<string>();
        private readonly Dictionary<string, List<RibbonPanel>> _panels = new Dictionary<string, List<RibbonPanel>>();

        public UIControlledApplication(ControlledApplication controlledApplication)
        {
            ControlledApplication = controlledApplication;
        }

        public ControlledApplication ControlledApplication { get; }

        public event EventHandler<IdlingEventArgs> Idling;

        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrWhiteSpace(tabName))
            {
                throw new ArgumentException("The tab name is empty.", nameof(tabName));
            }

            if (_tabs.Contains(tabName))
            {
                throw new ArgumentException("A tab named \"" + tabName + "\" already exists.", nameof(tabName));
            }

            _tabs.Add(tabName);
            _panels[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            List<RibbonPanel> panels;
            if (tabName == null || !_panels.TryGetValue(tabName, out panels))
            {
                throw new ArgumentException("No tab named \"" + tabName + "\" exists.", nameof(tabName));
            }

            if (panels.Any(p => p.Name == panelName))
            {
                throw new ArgumentException("A panel named \"" + panelName + "\" already exists in the tab.", nameof(panelName));
            }

            RibbonPanel panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            List<RibbonPanel> panels;
            if (tabName == null || !_panels.TryGetValue(tabName, out panels))
            {
                throw new ArgumentException("No tab named \"" + tabName + "\" exists.", nameof(tabName));
            }

            return new List<RibbonPanel>(panels);
        }

        /// <summary>Stand-in only: the tabs the add-ins created, in order (for the host).</summary>
        public IList<string> GetRibbonTabNames()
        {
            return new List<string>(_tabs);
        }

        /// <summary>Stand-in only: the host calls this when it has nothing to do, as Revit raises Idling.</summary>
        public void RaiseIdling()
        {
            EventHandler<IdlingEventArgs> handler = Idling;
            if (handler != null)
            {
                handler(this, new IdlingEventArgs());
            }
        }
    }

    /// <summary>The running application as a command sees it.</summary>
    public partial class UIApplication
    {
        private static UIApplication _sessao;

        public UIApplication(Autodesk.Revit.ApplicationServices.Application revitApplication)
        {
            Application = revitApplication;
            _sessao = this;
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }

        public UIDocument ActiveUIDocument { get; private set; }

        /// <summary>No Revit main window exists here.</summary>
        public IntPtr MainWindowHandle
        {
            get { return IntPtr.Zero; }
        }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            Document document = Application.OpenDocumentFile(fileName);
            ActiveUIDocument = new UIDocument(document);
            return ActiveUIDocument;
        }

        /// <summary>The UIApplication external events run on (the last one created).</summary>
        internal static UIApplication Sessao
        {
            get { return _sessao; }
        }
    }

    /// <summary>A document as the user interface sees it: its selection and its views.</summary>
    public partial class UIDocument
    {
        private readonly Autodesk.Revit.UI.Selection.Selection _selection = new Autodesk.Revit.UI.Selection.Selection();

        public UIDocument(Document document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            Document = document;
        }

        public Document Document { get; }

        public View ActiveView
        {
            get { return Document.ActiveView; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException(nameof(value));
                }

                Document.ActiveView = value;
            }
        }

        public Autodesk.Revit.UI.Selection.Selection Selection
        {
            get { return _selection; }
        }

        public IList<UIView> GetOpenUIViews()
        {
            View view = Document.ActiveView;
            return view == null ? new List<UIView>() : new List<UIView> { new UIView(view.Id) };
        }

        /// <summary>Nothing is drawn here, so there is nothing to redraw.</summary>
        public void RefreshActiveView()
        {
        }

        /// <summary>Nothing is drawn here: the ids are only checked against the document.</summary>
        public void ShowElements(ElementId elementId)
        {
            if (elementId == null)
            {
                throw new ArgumentNullException(nameof(elementId));
            }

            ShowElements(new List<ElementId> { elementId });
        }

        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null)
            {
                throw new ArgumentNullException(nameof(elementIds));
            }

            if (elementIds.Count == 0)
            {
                throw new ArgumentException("The collection is empty.", nameof(elementIds));
            }

            if (elementIds.Any(id => id == null || Document.GetElement(id) == null))
            {
                throw new ArgumentException("One or more elements do not exist in the document.", nameof(elementIds));
            }
        }
    }

    /// <summary>An open view window.</summary>
    public partial class UIView
    {
        internal UIView(ElementId viewId)
        {
            ViewId = viewId;
        }

        public ElementId ViewId { get; }

        /// <summary>Nothing is drawn here: the corners are only checked.</summary>
        public void ZoomAndCenterRectangle(XYZ viewCorner1, XYZ viewCorner2)
        {
            if (viewCorner1 == null || viewCorner2 == null)
            {
                throw new ArgumentNullException(viewCorner1 == null ? nameof(viewCorner1) : nameof(viewCorner2));
            }
        }
    }

    /// <summary>What Revit hands a command when its button is pressed.</summary>
    public partial class ExternalCommandData
    {
        public UIApplication Application { get; set; }

        public View View { get; set; }
    }

    /// <summary>
    /// An event a modeless window raises to get back into the API context. Revit calls the handler
    /// at its next idle moment; here Raise calls it at once on the session's UIApplication.
    /// </summary>
    public partial class ExternalEvent
    {
        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler)
        {
            _handler = handler;
        }

        public static ExternalEvent Create(IExternalEventHandler handler)
        {
            if (handler == null)
            {
                throw new ArgumentNullException(nameof(handler));
            }

            return new ExternalEvent(handler);
        }

        public ExternalEventRequest Raise()
        {
            UIApplication app = UIApplication.Sessao;
            if (app == null)
            {
                return ExternalEventRequest.Denied;
            }

            _handler.Execute(app);
            return ExternalEventRequest.Accepted;
        }
    }
}
