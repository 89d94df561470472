using System.IO;
using Autodesk.Revit.DB;

namespace IXVERO.Addin.Revit;

/// <summary>
/// Crea i parametri condivisi di IXVERO (con i loro GUID fissi) e li lega come parametri d'istanza
/// alle categorie indicate. Le definizioni vivono nel file dei parametri condivisi di IXVERO, che
/// viene aperto solo per il tempo necessario: il file scelto dall'utente in Revit resta quello.
/// </summary>
public static class SharedParameterBinder
{
    private const string GroupName = "IXVERO";

    private static string FilePath => Path.Combine(Path.GetTempPath(), "IXVERO_ParametriCondivisi.txt");

    /// <summary>
    /// Garantisce che ogni parametro sia legato a tutte le categorie indicate: crea la definizione
    /// se manca, crea il legame se il documento non lo ha, altrimenti aggiunge al legame esistente
    /// le categorie mancanti. Serve una transazione aperta.
    /// </summary>
    public static void EnsureAllBound(Document doc, IReadOnlyCollection<Category> categories, IReadOnlyList<SharedParamDef> defs)
    {
        if (categories.Count == 0 || defs.Count == 0) return;

        var app = doc.Application;
        var userFile = app.SharedParametersFilename;
        try
        {
            if (!File.Exists(FilePath)) File.WriteAllText(FilePath, string.Empty);
            app.SharedParametersFilename = FilePath;
            var file = app.OpenSharedParameterFile()
                ?? throw new InvalidOperationException("Impossibile aprire il file dei parametri condivisi " + FilePath);
            var group = file.Groups.get_Item(GroupName) ?? file.Groups.Create(GroupName);

            foreach (var def in defs)
            {
                var definition = group.Definitions.get_Item(def.Name)
                    ?? group.Definitions.Create(new ExternalDefinitionCreationOptions(def.Name, def.Spec)
                    {
                        GUID = new Guid(def.Guid),
                        Description = def.Description,
                    });

                if (doc.ParameterBindings.get_Item(definition) is InstanceBinding binding)
                {
                    var missing = categories.Where(c => !binding.Categories.Contains(c)).ToList();
                    if (missing.Count == 0) continue;
                    foreach (var c in missing) binding.Categories.Insert(c);
                    doc.ParameterBindings.ReInsert(definition, binding);
                }
                else
                {
                    var set = new CategorySet();
                    foreach (var c in categories) set.Insert(c);
                    doc.ParameterBindings.Insert(definition, new InstanceBinding(set));
                }
            }
        }
        finally
        {
            app.SharedParametersFilename = userFile;
        }
    }
}
