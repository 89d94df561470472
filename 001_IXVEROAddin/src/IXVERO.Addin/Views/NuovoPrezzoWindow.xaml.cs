using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Views;

/// <summary>
/// Riga mostrata nell'elenco: la voce di elenco prezzi e il conteggio delle assegnazioni gia' presenti.
/// </summary>
public sealed class NuovoPrezzoRow
{
    public NuovoPrezzoRow(VoceEP voce, int assegnazioni)
    {
        Voce = voce;
        NAssegnazioni = assegnazioni;
    }

    public VoceEP Voce { get; }
    public int NAssegnazioni { get; }

    // Esposti tutti insieme per il binding WPF, senza dover passare da Voce.X nel template.
    public string Codice => Voce.Codice;
    public string Um => Voce.Um;
    public string PrezzoStr => Voce.PrezzoStr;
    public string DesRidotta => Voce.DesRidotta;
}
