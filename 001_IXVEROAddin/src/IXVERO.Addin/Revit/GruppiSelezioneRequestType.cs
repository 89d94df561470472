using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using IXVERO.Addin.ExtensibleStorage;

namespace IXVERO.Addin.Revit
{
    /// <summary>
    /// Richieste sui gruppi della selezione: aggiorna, crea, aggiungi/togli gli
    /// elementi selezionati, seleziona i membri nel modello, rinomina, elimina.
    /// </summary>
    public enum GruppiSelezioneRequestType
    {
        /// <summary>
        /// Refresh has no branch of its own in the handler. It gives an empty message and only
        /// rebuilds the rows.
        /// </summary>
        Refresh = 0,
        Create = 1,
        AddSelection = 2,
        RemoveSelection = 3,
        SelectInRevit = 4,
        Rename = 5,
        Delete = 6
    }
}
