// Stand-in del server delle licenze IXVERO, che rifiuta sempre: avvio da riga di comando.
// Uso: dotnet run --project stubs/LicenseServer [porta]   (porta predefinita 5080)
using IXVERO.LicenseServer;

using var server = new ServerLicenze(args.Length > 0 ? int.Parse(args[0]) : 5080);
Console.WriteLine("Stand-in del server licenze IXVERO (rifiuta ogni chiave) su " + server.Indirizzo);
Console.WriteLine("Per l'add-in: IXVERO_LICENZA_URL=" + server.Indirizzo + "   (Invio per chiudere)");
Console.ReadLine();
