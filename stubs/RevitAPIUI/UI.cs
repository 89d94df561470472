// Stand-in di Revit (stubs/): interfaccia di Revit (comandi, eventi esterni, ribbon, dialoghi, selezione).
// Modello in memoria per l'ospite d'esempio e per i test, non l'API reale.
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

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

    public enum ExternalEventRequest { Accepted = 0, Pending = 1, Denied = 2, TimedOut = 3 }

    /// <summary>Evento esterno. Con <see cref="Application"/> impostata, Raise esegue subito il gestore
    /// (in modo sincrono, le eccezioni risalgono); altrimenti non c'e' applicazione su cui eseguirlo (Denied).</summary>
    public class ExternalEvent : IDisposable
    {
        private readonly IExternalEventHandler _handler;
        private bool _disposed;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        /// <summary>Hook: l'applicazione passata ai gestori (null = Raise rifiutato).</summary>
        public static UIApplication Application { get; set; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new(handler ?? throw new ArgumentNullException(nameof(handler)));

        public ExternalEventRequest Raise()
        {
            if (_disposed || Application is not UIApplication app) return ExternalEventRequest.Denied;
            _handler.Execute(app);
            return ExternalEventRequest.Accepted;
        }

        public void Dispose() => _disposed = true;
    }

    public class ExternalCommandData
    {
        /// <summary>Hook: dati del comando per l'applicazione indicata.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(ApplicationServices.Application revitApp) { Application = revitApp; }
        /// <summary>Hook: applicazione del documento, con il documento attivo.</summary>
        public UIApplication(Document document) : this(document.Application) { ActiveUIDocument = new UIDocument(document); }
        /// <summary>Null se nessun documento e' attivo (hook: impostabile).</summary>
        public UIDocument ActiveUIDocument { get; set; }
        public ApplicationServices.Application Application { get; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { (Document, Selection) = (document, new Selection.Selection()); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }
        /// <summary>ArgumentException (una Exceptions.ApplicationException) se l'insieme e' vuoto o ne manca qualcuno.</summary>
        public void ShowElements(ICollection<ElementId> elementIds)
        {
            if (elementIds is null || elementIds.Count == 0 || elementIds.Any(id => Document.GetElement(id) is null))
                throw new Exceptions.ArgumentException("Nessun elemento da mostrare, o elementi assenti dal documento.");
        }
    }

    /// <summary>Applicazione all'avvio: tab e pannelli del ribbon, evento di selezione.</summary>
    public class UIControlledApplication
    {
        private readonly Dictionary<string, List<RibbonPanel>> _tabs = new();

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Hook: i tab creati, in ordine.</summary>
        public IReadOnlyList<string> RibbonTabs => _tabs.Keys.ToList();
        /// <summary>Hook: quanti gestori sono iscritti a <see cref="SelectionChanged"/>.</summary>
        public int SelectionChangedSubscribers => SelectionChanged?.GetInvocationList().Length ?? 0;

        /// <summary>ArgumentException se il tab esiste gia'.</summary>
        public void CreateRibbonTab(string tabName)
        {
            if (string.IsNullOrEmpty(tabName) || _tabs.ContainsKey(tabName))
                throw new Exceptions.ArgumentException($"Il tab '{tabName}' esiste gia' o non ha nome.");
            _tabs[tabName] = new List<RibbonPanel>();
        }

        /// <summary>Copia dei pannelli del tab; ArgumentException se il tab non esiste.</summary>
        public List<RibbonPanel> GetRibbonPanels(string tabName) => Panels(tabName).ToList();

        /// <summary>ArgumentException se il tab non esiste o il pannello c'e' gia'.</summary>
        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            var panels = Panels(tabName);
            if (string.IsNullOrEmpty(panelName) || panels.Any(p => p.Name == panelName))
                throw new Exceptions.ArgumentException($"Il pannello '{panelName}' esiste gia' nel tab '{tabName}'.");
            panels.Add(new RibbonPanel(panelName));
            return panels[^1];
        }

        private List<RibbonPanel> Panels(string tabName) => tabName is not null && _tabs.TryGetValue(tabName, out var panels)
            ? panels : throw new Exceptions.ArgumentException($"Il tab '{tabName}' non esiste.");
    }

    public class RibbonPanel
    {
        private readonly List<RibbonItemData> _items = new();
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        /// <summary>Hook: gli elementi aggiunti, in ordine.</summary>
        public IReadOnlyList<RibbonItemData> Items => _items;

        /// <summary>ArgumentException se il nome e' gia' usato nel pannello.</summary>
        public void AddItem(RibbonItemData itemData)
        {
            if (itemData is null || _items.Any(i => i.Name == itemData.Name))
                throw new Exceptions.ArgumentException($"Elemento '{itemData?.Name}' nullo o gia' presente.");
            _items.Add(itemData);
        }
    }

    public abstract class RibbonItemData
    {
        private protected RibbonItemData(string name) { Name = name; }
        public string Name { get; set; }
        public string ToolTip { get; set; } = "";
    }

    /// <summary>Pulsante: testo, assembly e classe del comando (letti dall'ospite), icone WPF.</summary>
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            (Text, AssemblyName, ClassName) = (text, assemblyName, className);
        }

        public string Text { get; set; }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004,
    }

    /// <summary>Dialogo che non blocca mai: ogni Show e' registrato in <see cref="Shown"/> e restituisce Close
    /// (nessuna scelta dell'utente). Stato statico: i test che lo usano non vanno eseguiti in parallelo.</summary>
    public class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        /// <summary>Hook: i dialoghi mostrati, in ordine.</summary>
        public static List<TaskDialog> Shown { get; } = new();

        public string Title { get; set; }
        public string MainInstruction { get; set; } = "";
        public string MainContent { get; set; } = "";
        public TaskDialogCommonButtons CommonButtons { get; set; }

        /// <summary>Nessun collegamento da scegliere: Show restituisce sempre Close.</summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { }

        public TaskDialogResult Show()
        {
            lock (Shown) Shown.Add(this);
            return TaskDialogResult.Close;
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
            => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new();
        /// <summary>Copia degli id selezionati.</summary>
        public ICollection<ElementId> GetElementIds() => _ids.ToList();
        /// <summary>Sostituisce la selezione.</summary>
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = elementIds?.Distinct().ToList() ?? new List<ElementId>();
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class SelectionChangedEventArgs : EventArgs
    {
        private readonly Document _document;
        private readonly ISet<ElementId> _selected;
        /// <summary>Hook: argomenti per il documento e gli id selezionati.</summary>
        public SelectionChangedEventArgs(Document document, ISet<ElementId> selectedElements) { (_document, _selected) = (document, selectedElements); }
        public ISet<ElementId> GetSelectedElements() => new HashSet<ElementId>(_selected);
        public Document GetDocument() => _document;
    }
}
