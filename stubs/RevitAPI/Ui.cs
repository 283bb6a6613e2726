// Stand-in for the Revit API (not Revit): commands, application, ribbon, external events, dialogs, selection, application services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public class ControlledApplication
    {
        /// <summary>
        /// These versions, and the same pair on Application, are fixed in this stub, while Revit
        /// reports the version that is actually running.
        /// </summary>
        public string VersionNumber { get; set; } = "2024";
        public string VersionName { get; set; } = "Autodesk Revit 2024";
    }

    public class Application
    {
        public string VersionNumber { get; set; } = "2024";
        public string VersionName { get; set; } = "Autodesk Revit 2024";
        /// <summary>Path of the shared parameter file OpenSharedParameterFile reads.</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;
        public double ShortCurveTolerance => Line.ShortCurveTolerance;
        public Creation.Application Create { get; } = new Creation.Application();

        /// <summary>Reads the shared parameter file; null when none is set or it does not exist.</summary>
        public DefinitionFile OpenSharedParameterFile()
        {
            if (string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)) return null;
            return DefinitionFile.Read(SharedParametersFilename);
        }
    }
}

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.UI.Selection;

    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
        public View View { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Document document) : this(new UIDocument(document)) { }

        public UIApplication(UIDocument document)
        {
            ActiveUIDocument = document;
            Application = document?.Document?.Application ?? new ApplicationServices.Application();
        }

        public UIDocument ActiveUIDocument { get; set; }
        public ApplicationServices.Application Application { get; set; }
        /// <summary>
        /// Always IntPtr.Zero in this stub, while Revit gives the handle of its main window.
        /// </summary>
        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
            Selection = new Selection.Selection();
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; }
        public View ActiveView { get => Document?.ActiveView; set => Document.ActiveView = value; }
        /// <summary>The ids ShowElements was last asked to show.</summary>
        public ICollection<ElementId> ShownElementIds { get; private set; } = new List<ElementId>();

        public void ShowElements(ElementId elementId) => ShowElements(new List<ElementId> { elementId });

        /// <summary>
        /// Revit brings the elements into view, while this stub only refuses an empty list and
        /// keeps a copy of the ids in ShownElementIds.
        /// </summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds == null || elementIds.Count == 0) throw new Exceptions.ArgumentException("No elements to show.");
            ShownElementIds = elementIds.ToList();
        }
    }

    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }

        /// <summary>Prints the dialog to the console; nobody answers, so the result is Ok.</summary>
        public TaskDialogResult Show() => Show(Title, string.Join(Environment.NewLine, new[] { MainInstruction, MainContent }.Where(s => !string.IsNullOrEmpty(s))));

        public static TaskDialogResult Show(string title, string mainInstruction)
        {
            Console.WriteLine("[TaskDialog] " + title + ": " + mainInstruction);
            return TaskDialogResult.Ok;
        }

        /// <summary>
        /// The buttons argument is ignored here and the result stays Ok even when Ok is not among
        /// them, while Revit shows those buttons and returns the one clicked.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) => Show(title, mainInstruction);

        /// <summary>
        /// Both buttons and defaultButton are ignored in this stub, while Revit preselects
        /// defaultButton in the dialog.
        /// </summary>
        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) => Show(title, mainInstruction);
    }

    /// <summary>A request to run a handler on the Revit thread. Raise marks it pending; the host runs pending handlers with
    /// <see cref="RaisePending"/>.</summary>
    public class ExternalEvent : IDisposable
    {
        private static readonly object Gate = new object();
        private static readonly List<ExternalEvent> Pending = new List<ExternalEvent>();

        private readonly IExternalEventHandler _handler;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public bool IsPending { get { lock (Gate) return Pending.Contains(this); } }

        public static ExternalEvent Create(IExternalEventHandler handler)
            => new ExternalEvent(handler ?? throw new Exceptions.ArgumentNullException("handler"));

        public ExternalEventRequest Raise()
        {
            lock (Gate)
            {
                if (Pending.Contains(this)) return ExternalEventRequest.Pending;
                Pending.Add(this);
                return ExternalEventRequest.Accepted;
            }
        }

        public void Dispose()
        {
            lock (Gate) Pending.Remove(this);
        }

        /// <summary>Runs every pending handler once with <paramref name="app"/> and clears it; returns how many ran.
        /// A handler raised while this runs waits for the next call.</summary>
        public static int RaisePending(UIApplication app)
        {
            List<ExternalEvent> due;
            lock (Gate)
            {
                due = Pending.ToList();
                Pending.Clear();
            }
            foreach (ExternalEvent item in due) item._handler.Execute(app);
            return due.Count;
        }
    }

    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new Dictionary<string, List<RibbonPanel>>(StringComparer.Ordinal);

        public UIControlledApplication() { }

        public ApplicationServices.ControlledApplication ControlledApplication { get; } = new ApplicationServices.ControlledApplication();
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName)) throw new Exceptions.ArgumentException("tabName is empty.");
            if (_tabs.ContainsKey(tabName)) throw new Exceptions.ArgumentException("A tab named " + tabName + " already exists.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        public RibbonPanel CreateRibbonPanel(string panelName) => CreateRibbonPanel("Add-Ins", panelName);

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels))
            {
                if (tabName != "Add-Ins") throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
                _tabs[tabName] = panels = new List<RibbonPanel>();
            }
            if (panels.Any(p => p.Name == panelName)) throw new Exceptions.ArgumentException("A panel named " + panelName + " already exists.");
            var panel = new RibbonPanel(panelName);
            panels.Add(panel);
            return panel;
        }

        public List<RibbonPanel> GetRibbonPanels(string tabName)
        {
            if (!_tabs.TryGetValue(tabName, out List<RibbonPanel> panels)) throw new Exceptions.ArgumentException("There is no tab named " + tabName + ".");
            return panels.ToList();
        }
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItem> _items = new List<RibbonItem>();
        internal RibbonPanel(string name) { Name = name; }

        public string Name { get; set; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (_items.Any(i => i.Name == itemData.Name)) throw new Exceptions.ArgumentException("An item named " + itemData.Name + " already exists.");
            RibbonItem item = itemData.CreateItem();
            _items.Add(item);
            return item;
        }

        public IList<RibbonItem> GetItems() => _items.ToList();
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
        internal abstract RibbonItem CreateItem();
    }

    public abstract class ButtonData : RibbonItemData
    {
        protected ButtonData(string name, string text) : base(name) { Text = text; }
        public string Text { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        internal override RibbonItem CreateItem() => new PushButton(this);
    }

    public abstract class RibbonItem
    {
        protected RibbonItem(string name) { Name = name; }
        public string Name { get; }
        public string ItemText { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data.Name)
        {
            ItemText = data.Text;
            ToolTip = data.ToolTip;
            AssemblyName = data.AssemblyName;
            ClassName = data.ClassName;
            LargeImage = data.LargeImage;
            Image = data.Image;
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = (elementIds ?? throw new Exceptions.ArgumentNullException("elementIds")).ToList();
    }
}
