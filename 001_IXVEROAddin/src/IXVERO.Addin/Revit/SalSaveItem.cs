namespace IXVERO.Addin.Revit;

/// <summary>Avanzamento SAL di una voce di un elemento, da salvare nel modello.</summary>
public class SalSaveItem
{
    public long ElementId { get; set; }
    public int VoceIndex { get; set; }
    public string Codice { get; set; } = string.Empty;
    /// <summary>
    /// Lists and strings start empty, so a new item holds no nulls.
    /// </summary>
    public List<double> Percentuali { get; set; } = new();
    public List<DateTime?> Date { get; set; } = new();
    public string Snapshot { get; set; } = string.Empty;
}
