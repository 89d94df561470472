/*
 * Tests the license checks. It covers which commands each license mode and plan allow, and
 * confirms that a license file encoded for one machine id decodes only with that same id.
 */
using IXVERO.Core.Licenza;

namespace IXVERO.Tests.Core;

public class LicenzaTests
{
    /// <summary>
    /// Each row gives the mode, plan, command, whether access is allowed, and the plan to suggest.
    /// With no license, catalogued commands are denied with no plan named. In read-only mode a plan
    /// that is too low is reported before the read-only denial, editing commands are denied, and
    /// exporting stays allowed.
    /// </summary>
    [Theory]
    [InlineData(ModalitaLicenza.Nessuna, null, "EsportaComputo", false, null)]
    [InlineData(ModalitaLicenza.Nessuna, null, "Licenza", true, null)]                   // comando fuori catalogo: sempre
    [InlineData(ModalitaLicenza.Completa, Piano.Plus, "Cronoprogramma", false, Piano.Premium)]
    [InlineData(ModalitaLicenza.SolaLettura, Piano.Standard, "ReportVociSal", false, Piano.Plus)] // piano prima della sola lettura
    [InlineData(ModalitaLicenza.SolaLettura, Piano.Premium, "AssegnaVocePrezzario", false, null)]
    [InlineData(ModalitaLicenza.SolaLettura, Piano.Premium, "EsportaComputo", true, null)]
    [InlineData(ModalitaLicenza.Completa, Piano.Plus, "AttivaRibasso", true, null)]        // piano uguale al minimo
    public void Accesso_PerModalitaEPiano(ModalitaLicenza modalita, Piano? piano, string comando, bool consentito, Piano? richiesto)
    {
        var a = LicenseEvaluator.Accesso(new LicenseStatus(modalita, piano, "motivo"), comando);

        Assert.Equal((consentito, richiesto), (a.Consentito, a.PianoRichiesto));
    }

    [Fact]
    public void FileLicenza_SiRileggeSoloSullaStessaMacchina()
    {
        var controllo = new DateTime(2025, 3, 1, 10, 0, 0, DateTimeKind.Utc);
        // UltimoControllo is given in UTC so that the round trip can be compared exactly.
        var lic = new LicenseRecord { Chiave = "K-123", Piano = "plus", Valida = true, UltimoControllo = controllo };

        var dati = LicenseFileCodec.Codifica(lic, "PC-1");
        var letta = LicenseFileCodec.Decodifica(dati, "PC-1");

        Assert.NotNull(letta);
        Assert.Equal(("K-123", "plus", true, controllo), (letta.Chiave, letta.Piano, letta.Valida, letta.UltimoControllo));
        // The same bytes with a different machine id give null rather than a record.
        Assert.Null(LicenseFileCodec.Decodifica(dati, "PC-2"));
    }
}
