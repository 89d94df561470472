using System.IO;
using System.Reflection;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Persistenza dell'ultimo percorso XPWE scelto in Importa:
/// un file accanto al plugin.
/// </summary>
public static class LastXpwePathStore
{
    private static string FilePath => Path.Combine(
        Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "last_xpwe_path.txt");

    public static string? Read()
    {
        // A missing file or any read error gives null; Trim drops stray whitespace or newlines.
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : null; }
        catch { return null; }
    }

    public static void Save(string path)
    {
        // Write errors are swallowed, so the path is simply not remembered.
        try { File.WriteAllText(FilePath, path); } catch { }
    }
}
