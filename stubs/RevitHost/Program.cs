// Stand-in di Revit (stubs/): ospite d'esempio che fa la parte di Revit. Legge il manifest .addin,
// carica l'add-in, chiama OnStartup, stampa il ribbon ed esegue un comando dal nome del pulsante.
// Uso: RevitHost <percorso di IXVERO.addin> [nome pulsante, es. IXVERO_Guida o Guida]
using System.IO;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

var manifestPath = Path.GetFullPath(args.Length > 0 ? args[0] : "IXVERO.addin");
if (!File.Exists(manifestPath))
{
    Console.Error.WriteLine($"Manifest non trovato: {manifestPath}\nUso: RevitHost <percorso di IXVERO.addin> [nome pulsante]");
    return 2;
}

// Il manifest: RevitAddIns/AddIn[@Type='Application'] con Assembly (relativo alla cartella del manifest) e FullClassName.
var addIn = XDocument.Load(manifestPath).Root?.Elements("AddIn")
    .FirstOrDefault(a => (string?)a.Attribute("Type") == "Application")
    ?? throw new InvalidDataException("Nessun AddIn di tipo Application nel manifest.");
var manifestDir = Path.GetDirectoryName(manifestPath)!;
var assemblyPath = Path.GetFullPath(Path.Combine(manifestDir, ((string?)addIn.Element("Assembly") ?? "").Trim()));
var className = ((string?)addIn.Element("FullClassName") ?? "").Trim();

// Come Revit: OnStartup, il comando e OnShutdown girano sul thread STA dell'interfaccia (le finestre WPF lo richiedono).
var exitCode = 0;
var uiThread = new Thread(() =>
{
    var application = (IExternalApplication)Activator.CreateInstance(
        Assembly.LoadFrom(assemblyPath).GetType(className, throwOnError: true)!)!;
    var ui = new UIControlledApplication();
    Console.WriteLine($"{className}.OnStartup -> {application.OnStartup(ui)}");

    var buttons = new List<PushButtonData>();
    foreach (var tab in ui.RibbonTabs)
    {
        Console.WriteLine($"Tab {tab}");
        foreach (var panel in ui.GetRibbonPanels(tab))
        {
            Console.WriteLine($"  Pannello {panel.Name}");
            foreach (var button in panel.Items.OfType<PushButtonData>())
            {
                buttons.Add(button);
                Console.WriteLine($"    {button.Name,-34} {button.Text.Replace('\n', ' '),-34} {button.ClassName}");
            }
        }
    }

    if (args.Length > 1)
    {
        var wanted = args[1];
        var data = buttons.FirstOrDefault(b => b.Name == wanted || b.Name == "IXVERO_" + wanted);
        if (data is null)
        {
            Console.Error.WriteLine($"Pulsante '{wanted}' non trovato.");
            exitCode = 2;
        }
        else
        {
            // Come Revit: istanzia la classe del pulsante e la esegue su un documento vuoto.
            var command = (IExternalCommand)Activator.CreateInstance(
                Assembly.LoadFrom(data.AssemblyName).GetType(data.ClassName, throwOnError: true)!)!;
            var document = new Document("Progetto1");
            var uiApp = new UIApplication(document);
            ExternalEvent.Application = uiApp;
            var message = "";
            var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            Console.WriteLine($"{data.ClassName}.Execute -> {result}{(message.Length > 0 ? ": " + message : "")}");
            foreach (var dialog in TaskDialog.Shown)
            {
                Console.WriteLine($"  TaskDialog '{dialog.Title}': {dialog.MainInstruction} {dialog.MainContent}".TrimEnd());
            }
            exitCode = result == Result.Failed ? 1 : 0;
        }
    }

    Console.WriteLine($"{className}.OnShutdown -> {application.OnShutdown(ui)}");
});
uiThread.SetApartmentState(ApartmentState.STA);
uiThread.Start();
uiThread.Join();
return exitCode;
