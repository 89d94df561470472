/*
 * Integration tests for the add-in: license activation through LicenseManager against a local
 * license server, and the help command when its HTML file is missing. Both tests change shared
 * state (environment variables, the config folder, a file beside the DLL) and restore it in
 * finally blocks.
 */
using Autodesk.Revit.UI;
using IXVERO.Addin.Commands;
using IXVERO.Addin.Licenza;
using IXVERO.Core.Licenza;
using IXVERO.LicenseServer;

namespace IXVERO.Tests.Licenza;

public class LicenzaAddinTests
{
    [Fact]
    public async Task AttivaAsync_ChiaveRifiutataDalloStandIn_NienteSalvatoEComandoNegato()
    {
        // La licenza si scrive in ApplicationData: su Linux la si porta in una cartella temporanea
        // (XDG_CONFIG_HOME); altrove si controlla solo che il file resti com'era.
        var cartella = Directory.CreateTempSubdirectory("ixvero-lic").FullName;
        // The previous value is kept so the finally block can put it back for later tests.
        var xdgPrima = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", cartella);
        var file = LicenseManager.PercorsoFile;
        // Records the file's write time before activation, or null if the file is absent.
        // Comparing it afterwards shows whether activation wrote the file.
        DateTime? prima = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null;
        using var server = new ServerLicenze();
        // Points LicenseManager at the local server. The server is disposed only when the method
        // ends, after the finally block.
        Environment.SetEnvironmentVariable("IXVERO_LICENZA_URL", server.Indirizzo);
        try
        {
            // The key is padded with spaces. The server rejects it, and the method returns the
            // message meant for the user.
            var esito = await LicenseManager.AttivaAsync(" bq-aaaaa-bbbbb-ccccc-ddddd ");

            Assert.Equal("Chiave di licenza non riconosciuta. Controlla di averla copiata per intero dall'email di benvenuto.", esito);
            Assert.Equal(prima, File.Exists(file) ? File.GetLastWriteTimeUtc(file) : null);
            // A rejected key leaves no record in memory and no license mode, so a catalogued
            // command such as EsportaComputo is denied.
            Assert.Null(LicenseManager.Record);
            Assert.Equal(ModalitaLicenza.Nessuna, LicenseManager.Stato.Modalita);
            Assert.False(LicenseEvaluator.Accesso(LicenseManager.Stato, "EsportaComputo").Consentito);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IXVERO_LICENZA_URL", null);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdgPrima);
            Directory.Delete(cartella, true);
        }
    }
}

/// <summary>
/// Tests in the "Revit" collection run one at a time, so moving the shared guide file cannot
/// disturb another test.
/// </summary>
[Collection("Revit")]
public class GuidaCommandTests
{
    [Fact]
    public void Execute_SenzaIlFileDellaGuida_LoDiceEAnnulla()
    {
        var guida = Path.Combine(Path.GetDirectoryName(typeof(GuidaCommand).Assembly.Location)!, "Guida.html");
        Assert.True(File.Exists(guida)); // la guida viaggia accanto alla DLL
        // Renaming the file rather than deleting it lets the finally block restore it.
        File.Move(guida, guida + ".tolta");
        try
        {
            string messaggio = "";
            // Execute is called with null command data and null elements, so the missing-file path
            // must finish without using them.
            var risultato = new GuidaCommand().Execute(null!, ref messaggio, null!);

            Assert.Equal(Result.Cancelled, risultato);
            // TaskDialog.Shown is searched for a dialog with this title and this main instruction.
            Assert.Contains(TaskDialog.Shown, d => d.Title == "Guida IXVERO"
                && d.MainInstruction == "File della guida non trovato accanto all'add-in.");
        }
        finally
        {
            File.Move(guida + ".tolta", guida);
        }
    }
}
