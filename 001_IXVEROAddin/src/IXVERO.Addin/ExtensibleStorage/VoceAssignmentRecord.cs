using IXVERO.Core.Computo;

namespace IXVERO.Addin.ExtensibleStorage;

/// <summary>
/// Una voce EP assegnata a un elemento, come la legge <see cref="VoceEpSchemaStorage.ReadVoci"/>
/// dallo storage dell'elemento (qualunque versione dello schema).
/// </summary>
public class VoceAssignmentRecord
{
    public string Codice { get; set; } = string.Empty;
    public string Descrizione { get; set; } = string.Empty;
    public string Um { get; set; } = string.Empty;
    public double Prezzo { get; set; }
    public string Prezzario { get; set; } = string.Empty;
    public string Supercategoria { get; set; } = string.Empty;
    public string Categoria { get; set; } = string.Empty;
    public string Sottocategoria { get; set; } = string.Empty;
    public List<string> MisurazioneParams { get; set; } = new();
    public string CategoriaFissa { get; set; } = string.Empty;
    public double IncidenzaManodopera { get; set; }
    public double IncidenzaMateriali { get; set; }
    public double IncidenzaAttrezzature { get; set; }
    public double IncidenzaSicurezza { get; set; }

    /// <summary>Percentuali di avanzamento per SAL.</summary>
    public List<double> SalPercentuali { get; set; } = new();
    public int Variante { get; set; }
    public List<DateTime?> SalDate { get; set; } = new();

    /// <summary>UniqueId della fase Revit; vuoto = nessuna fase.</summary>
    public string FaseId { get; set; } = string.Empty;
    public int SpalletteMode { get; set; }
    public double SpalletteTelaioM { get; set; } = 0.05;
    public bool SpalletteDavanzale { get; set; } = true;
    public int Lato { get; set; }
    public QuantityRule? RegolaQuantita { get; set; }
    public bool DetraiAperture { get; set; } = true;

    /// <summary>Quantità fissa delle voci generiche di progetto (su ProjectInfo); null altrove.</summary>
    public double? QuantitaFissa { get; set; }
}
