using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace IXVERO.Addin.Revit;

/// <summary>Aggancia le finestre WPF dell'add-in alla finestra principale di Revit e dà loro l'icona IXVERO.</summary>
public static class RevitWindowHelper
{
    /// <summary>La finestra resta sopra Revit e si chiude con lui: proprietaria è la finestra principale del processo.</summary>
    public static void SetOwnerToRevitMainWindow(Window window)
    {
        IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;
        if (handle != IntPtr.Zero)
            new WindowInteropHelper(window) { Owner = handle };
    }

    /// <summary>Icona IXVERO (Resources/Icons/IXVERO_32.png accanto alla DLL); senza il file resta quella di default.</summary>
    public static void SetAppIcon(Window window)
    {
        string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!,
            "Resources", "Icons", "IXVERO_32.png");
        if (File.Exists(path))
            window.Icon = BitmapFrame.Create(new Uri(path, UriKind.Absolute));
    }
}
