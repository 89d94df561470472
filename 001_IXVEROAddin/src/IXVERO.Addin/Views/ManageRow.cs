/*
 * Pairs a Revit element with a price-list entry and exposes display strings for one grid row.
 * Deleted only marks the row; Stato shows that flag as text.
 */
using Autodesk.Revit.DB;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Views;


public class ManageRow : ISalRow
{
    public Element Element { get; }

    /// <summary>
    /// Produces, for example, "#123 - Walls - Basic"; a missing category shows "N/A".
    /// </summary>
    public string ElementLabel => $"#{Element.Id.Value} - {Element.Category?.Name ?? "N/A"} - {Element.Name ?? string.Empty}";

    public VoceEP Voce { get; }

    public string Codice => Voce.Codice;

    public string Um => Voce.Um;

    public string PrezzoStr => Voce.PrezzoStr;

    public string DesRidotta
    {
        get
        {
            var des = Voce.DesEstesa ?? string.Empty;
            // A null description gives an empty string; texts longer than 80 characters are cut to
            // 80 and get "...".
            return des.Length <= 80 ? des : des.Substring(0, 80) + "...";
        }
    }

    public bool Deleted { get; set; }

    public string Stato => Deleted ? "DA ELIMINARE" : "OK";

    public ManageRow(Element element, VoceEP voce)
    {
        Element = element;
        Voce = voce;
    }
}
