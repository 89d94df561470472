namespace IXVERO.Addin.Views;

/// <summary>
/// Riga mostrata nella combo "Variante" del filtro: l'id interno (null = tutte) e il nome da mostrare.
/// </summary>
public sealed class VarianteFilterItem
{
    /// <summary>
    /// Both values are set once here; the item never changes afterwards.
    /// </summary>
    public VarianteFilterItem(int? id, string label)
    {
        Id = id;
        Label = label;
    }

    public int? Id { get; }
    public string Label { get; }
}
