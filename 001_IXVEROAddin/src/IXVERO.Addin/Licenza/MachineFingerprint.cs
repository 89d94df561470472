using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace IXVERO.Addin.Licenza
{
    /// <summary>
    /// L'impronta della postazione, con cui si conta quanti computer usano la stessa
    /// chiave: un hash SHA-256 del `MachineGuid` di Windows.
    /// </summary>
    public static class MachineFingerprint
    {
        /// <summary>
        /// The value is cached for the process without a lock. Concurrent first calls compute the
        /// same value, so either result may be kept.
        /// </summary>
        private static string _cached;

        /// <summary>
        /// Sempre la stessa su questa macchina, diversa sulle altre. Se `MachineGuid`
        /// non si legge si usano il nome del computer e il dominio.
        /// </summary>
        public static string Get()
        {
            if (_cached != null)
                return _cached;

            // The fallback joins the machine name and domain with "|". It gives a different
            // fingerprint than MachineGuid would on the same machine.
            string macchina = LeggiMachineGuid() ?? Environment.MachineName + "|" + Environment.UserDomainName;
            using (var sha = SHA256.Create())
            {
                byte[] impronta = sha.ComputeHash(Encoding.UTF8.GetBytes("IXVERO|postazione|" + macchina));
                // This is Base64url without padding, so the 32 hash bytes become 43 characters.
                _cached = Convert.ToBase64String(impronta).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                return _cached;
            }
        }

        /// <summary>
        /// Per riconoscere le postazioni nella pagina di gestione senza mostrare
        /// ai clienti un'impronta illeggibile.
        /// </summary>
        public static string NomePostazione => Environment.MachineName;

        private static string LeggiMachineGuid()
        {
            try
            {
                // The 64-bit view is opened explicitly so that a 32-bit process reads the same
                // key.
                using (RegistryKey chiave = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey chiaveSw = chiave.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return chiaveSw?.GetValue("MachineGuid") as string;
            }
            catch (Exception)
            {
                // Registro non leggibile: si ripiega sul nome del computer.
                return null;
            }
        }
    }
}
