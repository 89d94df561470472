/*
 * Checks that DeductionMerge.PerElemento folds an element's opening deductions into one summary
 * line, while lines of other kinds stay as they are.
 */
using IXVERO.Core.Computo;

namespace IXVERO.Tests.Core;

public class DeductionMergeTests
{
    [Fact]
    public void PerElemento_FondeSoloLeRigheDelloStessoTipo()
    {
        var lines = new List<WindowDeduction>
        {
            new() { Label = "Finestra (RVT #10)", AreaM2 = 1.234, Kind = DeductionKind.Apertura },
            new() { Label = "Adeguamento", AreaM2 = 0.5 },
            new() { Label = "Porta (RVT #11)", AreaM2 = 2.0, Kind = DeductionKind.Apertura },
            new() { Label = "Spallette (RVT #10)", AreaM2 = 0.3, Kind = DeductionKind.Spallette },
        };

        // The two Apertura lines become one line at the first one's position. Its label gives the
        // count and both RVT ids, and its area is 1.234 + 2.0 rounded to 3.23. The untyped line
        // and the Spallette line follow unchanged.
        var merged = DeductionMerge.PerElemento(lines, aperture: true, spallette: true);

        Assert.Equal(3, merged.Count);
        Assert.Equal("A detrarre: 2 aperture (RVT #10, #11)", merged[0].Label);
        Assert.Equal(3.23, merged[0].AreaM2, 6);
        Assert.Equal("Adeguamento", merged[1].Label);
        Assert.Equal(DeductionKind.Spallette, merged[2].Kind);
    }
}
