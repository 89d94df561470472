namespace IXVERO.Addin.Views;

public sealed class VarianteFilterItem
{
    public VarianteFilterItem(int? id, string label)
    {
        Id = id;
        Label = label;
    }

    public int? Id { get; }
    public string Label { get; }
}
