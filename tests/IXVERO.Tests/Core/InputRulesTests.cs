/*
 * Tests the input rules for a new price entry and the limits of the SAL percentage sliders.
 */
using IXVERO.Core.Prezzario;

namespace IXVERO.Tests.Core;

/// <summary>Le regole dei campi di Nuovo prezzo e dei cursori SAL di Elenco lavorazioni.</summary>
public class InputRulesTests
{
    [Fact]
    public void NuovoPrezzo_CodiceGiaNelPrezzarioOPrezzoNonNumerico_Rifiutati()
    {
        var input = new NuovoPrezzoInput { Codice = " np.01 ", Um = "cad", Prezzo = "12,50", DesEstesa = "Nuova voce" };

        // The code is trimmed and compared case-insensitively with the existing codes, so " np.01
        // " clashes with "NP.01". The message quotes the trimmed code.
        Assert.False(input.TryBuild(["A.01", "NP.01"], out _, out var errore));
        Assert.Contains("Esiste gia' una voce con codice \"np.01\"", errore);

        // The same input object is reused, so each step changes one field only.
        input.Prezzo = "dodici";
        Assert.False(input.TryBuild(["A.01"], out _, out errore));
        Assert.StartsWith("Il prezzo unitario non e' valido", errore);

        input.Prezzo = "12,50";
        Assert.True(input.TryBuild(["A.01"], out var voce, out _));
        // A price with a comma decimal is accepted. The short description is taken from the
        // extended one, and the entry goes into the "Prezzi personalizzati" list.
        Assert.Equal(("np.01", 12.5, "Nuova voce", "Prezzi personalizzati"), (voce.Codice, voce.Prezzo, voce.DesRidotta, voce.Prezzario));
    }

    [Fact]
    public void PercentualeSal_LimitataAQuantoLascianoLeAltreFasi()
    {
        var fasi = new List<double> { 40, 30, 0 };
        // The maximum for phase 2 is 100 minus the other phases: 100 − 40 − 30 = 30.
        double max = SalSliderLimits.MaxFor(fasi, 2);

        Assert.Equal(30, max);
        Assert.Equal(30, SalPercentInput.Parse("45%", max));     // oltre il residuo: limitata
        Assert.Equal(13, SalPercentInput.Parse(" 12,6 ", max));  // virgola decimale, arrotondata
        Assert.Null(SalPercentInput.Parse("tanto", max));
        // Here the other phase leaves 30, but the slider already holds 50, so the limit is its
        // current value rather than something lower.
        Assert.Equal(50, SalSliderLimits.MaxFor([70, 50], 1));   // gia' oltre: il cursore resta dov'e'
    }
}
