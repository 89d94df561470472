/*
 * Shows this workstation's license and lets the user activate a key, recheck it with the server or
 * deactivate it. Aggiorna fills the fields from LicenseManager.Record and LicenseManager.Stato.
 * Each network action goes through Esegui, which locks the window, turns exceptions into messages
 * and calls Aggiorna afterwards. The operations return null on success or an error text otherwise,
 * and each button writes its own success message only when it gets null.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using IXVERO.Addin.Licenza;
using IXVERO.Addin.Revit;
using IXVERO.Core.Licenza;

namespace IXVERO.Addin.Views
{
    public partial class LicenzaWindow
    {
        /// <summary>
        /// Used for both the last-check time and the expiry date, so dates appear in Italian
        /// format.
        /// </summary>
        private static readonly CultureInfo Italiano = CultureInfo.GetCultureInfo("it-IT");

        public LicenzaWindow()
        {
            InitializeComponent();
            RevitWindowHelper.SetAppIcon(this);
            Aggiorna();
        }

        public static void Apri()
        {
            var finestra = new LicenzaWindow();
            RevitWindowHelper.SetOwnerToRevitMainWindow(finestra);
            finestra.ShowDialog();
        }

        private void Aggiorna()
        {
            var lic = LicenseManager.Record;
            var stato = LicenseManager.Stato;
            PostazioneText.Text = MachineFingerprint.NomePostazione;

            // With no record every field shows a dash and the renew/deactivate actions are hidden.
            if (lic == null)
            {
                PianoText.Text = "-";
                StatoText.Text = "Nessuna licenza attiva";
                ChiaveAttivaText.Text = "-";
                ControlloText.Text = "-";
                MotivoText.Text = "";
                AzioniLicenzaPanel.Visibility = Visibility.Collapsed;
                return;
            }

            AzioniLicenzaPanel.Visibility = Visibility.Visible;
            // Prefers the catalog name of the resolved plan; if Stato has no plan, the raw plan
            // string from the record is shown.
            PianoText.Text = stato.Piano.HasValue
                ? PlanCatalog.Nome(stato.Piano.Value)
                : lic.Piano;
            StatoText.Text = DescriviStato(lic);
            ChiaveAttivaText.Text = lic.Chiave;
            // Zero ticks is DateTime's default value, meaning no check was ever recorded.
            // Otherwise "g" gives a short date plus a short time in local time.
            ControlloText.Text = lic.UltimoControllo.Ticks == 0
                ? "mai"
                : lic.UltimoControllo.ToLocalTime().ToString("g", Italiano);

            // The explanation appears only in read-only mode, with a fixed note on what stays
            // usable.
            MotivoText.Text = stato.Modalita == ModalitaLicenza.SolaLettura
                ? stato.Motivo + " Restano disponibili solo i comandi che consultano ed esportano il computo."
                : "";
        }

        // Riassume lo stato in base ai flag emessi dal server, così l'utente capisce la
        // differenza tra una prova gratuita, un abbonamento attivo e una disdetta già in atto
        private static string DescriviStato(LicenseRecord lic)
        {
            // Scadenza is parsed culture-independently, normalised to UTC and then shown as a
            // local long date. If parsing fails, fine is null and the concatenations below treat
            // it as empty.
            string fine = DateTime.TryParse(
                lic.Scadenza, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var dt)
                ? dt.ToLocalTime().ToString("d MMMM yyyy", Italiano)
                : null;

            // Validity is checked first, so an invalid record shows "Non valida" whatever its
            // Stato is.
            if (!lic.Valida) return "Non valida";
            // Arm order matters: cancelled "trialing" must precede plain "trialing", "past_due"
            // ignores Disdetta, and any other state falls through to the last two arms, where
            // Disdetta alone picks the text.
            return lic.Stato switch
            {
                "trialing" when lic.Disdetta => "Prova gratuita, termina il " + fine + " (abbonamento disdetto)",
                "trialing" => "Prova gratuita fino al " + fine + ", poi rinnovo annuale automatico",
                "past_due" => "Rinnovo in attesa di pagamento: aggiorna la carta da \"Gestisci abbonamento\"",
                _ when lic.Disdetta => "Attiva fino al " + fine + " (abbonamento disdetto, non si rinnova)",
                _ => "Attiva, prossimo rinnovo il " + fine
            };
        }

        private async void AttivaButton_Click(object sender, RoutedEventArgs e)
        {
            string chiave = ChiaveTextBox.Text.Trim();
            // An empty key never reaches the server.
            if (chiave.Length == 0)
            {
                EsitoText.Text = "Incolla la chiave di licenza.";
                return;
            }

            var esito = await Esegui("Attivazione in corso...", () => LicenseManager.AttivaAsync(chiave));
            // The text box is cleared only on success, so a rejected key stays available for
            // correction.
            if (esito == null)
            {
                ChiaveTextBox.Clear();
                EsitoText.Text = "Licenza attivata su questa postazione.";
            }
        }

        private async void RicontrollaButton_Click(object sender, RoutedEventArgs e)
        {
            var esito = await Esegui("Controllo in corso...", LicenseManager.VerificaAsync);
            if (esito == null) EsitoText.Text = "Licenza controllata con il server.";
        }

        private async void DisattivaButton_Click(object sender, RoutedEventArgs e)
        {
            // Any answer other than Yes returns before any network call.
            if (MessageBox.Show(this,
                    "Disattivare la licenza su questo computer? La postazione si libera e potrai attivare " +
                    "la stessa chiave su un altro computer. Qui i comandi di IXVERO si bloccheranno finché non la riattivi.",
                    "IXVERO - Licenza", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var esito = await Esegui("Disattivazione in corso...", LicenseManager.DisattivaAsync);
            if (esito == null) EsitoText.Text = "Postazione disattivata.";
        }

        // Esegue un'operazione di rete disabilitando la finestra e aggiornando l'esito
        private async Task<string> Esegui(string attesa, Func<Task<string>> operazione)
        {
            // Disabling the whole window blocks a second operation from starting while this one is
            // awaited.
            IsEnabled = false;
            EsitoText.Text = attesa;
            string esito;
            try
            {
                esito = await operazione();
            }
            catch (Exception ex)
            {
                // An exception becomes an error text, so failures reach callers the same way as a
                // returned error.
                esito = "Operazione non riuscita: " + ex.Message;
            }
            finally
            {
                // Runs on success and failure, so the window is never left disabled.
                IsEnabled = true;
            }

            // Refreshes after every attempt, failed or not, because the stored record may have
            // changed either way.
            Aggiorna();
            // An error replaces the waiting text; on null, the waiting text stays until the caller
            // writes its success message.
            if (esito != null) EsitoText.Text = esito;
            return esito;
        }

        private void AbbonamentoButton_Click(object sender, RoutedEventArgs e) =>
            Commands.LicensedCommand.ApriSito("https://portale-licenze.example/abbonamento.html");

        private void PianiButton_Click(object sender, RoutedEventArgs e) =>
            Commands.LicensedCommand.ApriSito("https://portale-licenze.example/#prezzi");

        private void ChiudiButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
