/*
 * Tests that RibassoApplier lowers prices according to the chosen mode and records the list price
 * in the note.
 */
using IXVERO.Core.Computo;

namespace IXVERO.Tests.Core;

public class RibassoTests
{
    [Theory]
    [InlineData(RibassoMode.Generale, 90.0, 45.0, "Ribasso 10% su prezzo di listino € 100.00 — misura")]
    [InlineData(RibassoMode.Off, 100.0, 50.0, "misura")]
    public void Applica_PrezzoRibassatoENotaConIlListino(RibassoMode modo, double prezzoA, double prezzoB, string notaA)
    {
        // In Generale mode the 10% applies to every code, and the 20% set for A.01 is not used:
        // 100 becomes 90 and 50 becomes 45. In Off mode prices and note stay as given.
        var settings = new RibassoSettings { Mode = modo, GeneralePercent = 10, PerCodice = { ["A.01"] = 20 } };
        var voci = new[] { new AssignmentInput { Codice = "A.01", Prezzo = 100, Note = "misura" }, new AssignmentInput { Codice = "B.02", Prezzo = 50 } };

        var r = RibassoApplier.Apply(voci, settings);

        Assert.Equal((prezzoA, prezzoB, notaA), (r[0].Prezzo, r[1].Prezzo, r[0].Note));
    }
}
