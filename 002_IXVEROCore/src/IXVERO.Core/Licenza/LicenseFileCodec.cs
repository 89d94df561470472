using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace IXVERO.Core.Licenza;

/// <summary>
/// Protegge il file di licenza perche' non si possa modificare a mano (per esempio portando
/// avanti la data per avere una prova piu' lunga).
///
/// <para>Formato: 4 byte di intestazione, 16 di vettore di inizializzazione, poi il corpo
/// cifrato e infine 32 byte di firma. Le chiavi derivano dall'impronta della macchina, quindi
/// il file non vale altrove.</para>
/// </summary>
public static class LicenseFileCodec
{
    /// <summary>
    /// Changing these four bytes makes every existing license file fail the check in Decodifica.
    /// </summary>
    private static readonly byte[] Intestazione = Encoding.ASCII.GetBytes("BQL1");
    private const int LunghezzaIv = 16;
    private const int LunghezzaMac = 32; // HMAC-SHA256

    public static byte[] Codifica(LicenseRecord lic, string impronta)
    {
        byte[] json;
        using (var m = new MemoryStream())
        {
            new DataContractJsonSerializer(typeof(LicenseRecord)).WriteObject(m, lic);
            json = m.ToArray();
        }

        var (chiaveCifra, chiaveFirma) = Chiavi(impronta);

        using var aes = Aes.Create();
        aes.Key = chiaveCifra;
        // A fresh IV each time means the same record never encodes to the same bytes twice.
        aes.GenerateIV(); // casuale per ogni cifratura
        byte[] corpo;
        using (var enc = aes.CreateEncryptor()) corpo = enc.TransformFinalBlock(json, 0, json.Length);

        // The HMAC covers the header, the IV and the ciphertext, so a change to any of them is
        // rejected before decryption.
        var firmato = Intestazione.Concat(aes.IV).Concat(corpo).ToArray();
        using var hmac = new HMACSHA256(chiaveFirma);
        var mac = hmac.ComputeHash(firmato);
        return firmato.Concat(mac).ToArray();
    }

    /// <summary>null se il file e' corrotto, firmato per un'altra macchina o manomesso.</summary>
    public static LicenseRecord? Decodifica(byte[] dati, string impronta)
    {
        // The padded AES body is always at least one 16-byte block, so the shortest valid file is
        // 4 + 16 + 16 + 32 = 68 bytes. This check also guarantees the 32 MAC bytes exist for the
        // comparison below.
        if (dati.Length < Intestazione.Length + LunghezzaIv + LunghezzaIv + LunghezzaMac) return null;
        if (!dati.Take(Intestazione.Length).SequenceEqual(Intestazione)) return null;

        var (chiaveCifra, chiaveFirma) = Chiavi(impronta);

        var corpoFinale = dati.Length - LunghezzaMac;
        using var hmac = new HMACSHA256(chiaveFirma);
        var macAtteso = hmac.ComputeHash(dati, 0, corpoFinale);
        // The signature is verified before anything is decrypted, so altered bytes never reach the
        // decryptor or the JSON reader.
        if (!UgualiATempoCostante(macAtteso, dati, corpoFinale)) return null;

        try
        {
            using var aes = Aes.Create();
            aes.Key = chiaveCifra;
            aes.IV = dati.Skip(Intestazione.Length).Take(LunghezzaIv).ToArray();
            var testata = Intestazione.Length + LunghezzaIv;
            byte[] json;
            using (var dec = aes.CreateDecryptor())
                json = dec.TransformFinalBlock(dati, testata, corpoFinale - testata);
            using var m = new MemoryStream(json);
            return (LicenseRecord?)new DataContractJsonSerializer(typeof(LicenseRecord)).ReadObject(m);
        }
        catch (Exception ex) when (ex is CryptographicException or SerializationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The two different labels give separate encryption and signing keys from one fingerprint.
    /// Each key is 32 bytes, which makes the cipher AES-256. Changing a label or the fingerprint
    /// invalidates every file already written.
    /// </summary>
    private static (byte[] cifra, byte[] firma) Chiavi(string impronta)
    {
        using var sha = SHA256.Create();
        var cifra = sha.ComputeHash(Encoding.UTF8.GetBytes("IXVERO|licenza|cifra|v1|" + impronta));
        var firma = sha.ComputeHash(Encoding.UTF8.GetBytes("IXVERO|licenza|firma|v1|" + impronta));
        return (cifra, firma);
    }

    /// <summary>
    /// Every byte is examined with no early exit, so the time taken does not depend on where the
    /// first difference is.
    /// </summary>
    private static bool UgualiATempoCostante(byte[] atteso, byte[] dati, int offset)
    {
        int diff = 0;
        for (int i = 0; i < LunghezzaMac; i++) diff |= atteso[i] ^ dati[offset + i];
        return diff == 0;
    }
}
