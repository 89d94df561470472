// Stand-in del server delle licenze IXVERO, che rifiuta sempre: risponde a ogni chiave come il
// server vero risponde a una chiave che non conosce. Nessuna chiave viene mai accettata.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IXVERO.LicenseServer;

/// <summary>
/// Server HTTP su 127.0.0.1 con le tre chiamate del client (POST /api/licenza/attiva|verifica|disattiva).
/// Tutte ricevono la risposta del server vero per una chiave sconosciuta.
/// </summary>
public sealed class ServerLicenze : IDisposable
{
    /// <summary>Risposta del server a una chiave che non conosce (campi di <c>LicenseResponse</c>).</summary>
    public const string RispostaChiaveSconosciuta = "{\"ok\":true,\"valida\":false,\"motivo\":\"chiave_sconosciuta\"}";

    private static readonly string[] Percorsi = { "/api/licenza/attiva", "/api/licenza/verifica", "/api/licenza/disattiva" };

    private readonly HttpListener _listener = new();

    /// <summary>Indirizzo da dare a <c>IXVERO_LICENZA_URL</c>, senza barra finale.</summary>
    public string Indirizzo { get; }

    /// <summary>Parte subito in ascolto; con porta 0 ne sceglie una libera.</summary>
    public ServerLicenze(int porta = 0)
    {
        if (porta == 0) porta = PortaLibera();
        Indirizzo = "http://127.0.0.1:" + porta;
        _listener.Prefixes.Add(Indirizzo + "/");
        _listener.Start();
        _ = Task.Run(AscoltaAsync);
    }

    private async Task AscoltaAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext contesto;
            try { contesto = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }

            bool nota = contesto.Request.HttpMethod == "POST" && Percorsi.Contains(contesto.Request.Url!.AbsolutePath);
            var corpo = Encoding.UTF8.GetBytes(nota ? RispostaChiaveSconosciuta : "{\"ok\":false,\"error\":\"Risorsa non trovata.\"}");
            contesto.Response.StatusCode = nota ? 200 : 404;
            contesto.Response.ContentType = "application/json; charset=utf-8";
            contesto.Response.ContentLength64 = corpo.Length;
            await contesto.Response.OutputStream.WriteAsync(corpo);
            contesto.Response.Close();
        }
    }

    private static int PortaLibera()
    {
        var prova = new TcpListener(IPAddress.Loopback, 0);
        prova.Start();
        int porta = ((IPEndPoint)prova.LocalEndpoint).Port;
        prova.Stop();
        return porta;
    }

    public void Dispose() => _listener.Close();
}
