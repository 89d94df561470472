/*
 * Lists the selection groups and turns each button press into a request run through a Revit
 * external event. Raise writes the request type, names and this window onto the shared handler,
 * then raises the event, so the handler can reach the window when it runs. OnGroupsLoaded replaces
 * the list, keeps the current selection by group name and recomputes which buttons are enabled.
 */
using System.Collections.Generic;
using Autodesk.Revit.UI;
using IXVERO.Addin.Revit;

namespace IXVERO.Addin.Views
{
    public partial class GruppiSelezioneWindow
    {
        /// <summary>
        /// Shared request holder; each Raise overwrites all four of its properties before raising
        /// the event.
        /// </summary>
        private readonly GruppiSelezioneRequestHandler _handler;
        private readonly ExternalEvent _externalEvent;

        /// <summary>
        /// Null when nothing is selected or the selected item is not a GruppoSelezioneRow, which is
        /// what every button handler checks against.
        /// </summary>
        private GruppoSelezioneRow Selected => GruppiList.SelectedItem as GruppoSelezioneRow;

        public GruppiSelezioneWindow(GruppiSelezioneRequestHandler handler, ExternalEvent externalEvent,
            List<GruppoSelezioneRow> initial)
        {
            InitializeComponent();

            RevitWindowHelper.SetOwnerToRevitMainWindow(this);
            RevitWindowHelper.SetAppIcon(this);

            _handler = handler;
            _externalEvent = externalEvent;

            // An empty status leaves the status text as it is, and with no prior selection the
            // group buttons start disabled.
            OnGroupsLoaded(initial, string.Empty);
        }

        public void SetStatus(string text) => StatusTextBlock.Text = text;

        // Aggiornamento dall'evento, conserva la selezione per nome gruppo
        public void OnGroupsLoaded(List<GruppoSelezioneRow> rows, string status)
        {
            // Read the name before replacing ItemsSource, because WPF resets the selection when
            // the source changes.
            var keep = Selected?.Name;
            GruppiList.ItemsSource = rows;
            // A group that was renamed or deleted is not found, so the selection ends up empty.
            // For example, a selected "A" that is now "B" leaves nothing selected.
            GruppiList.SelectedItem = rows.Find(r => r.Name == keep);

            // An empty status keeps the previous message on screen.
            if (!string.IsNullOrEmpty(status)) StatusTextBlock.Text = status;
            UpdateButtons();
        }

        /// <summary>
        /// Only the buttons that act on an existing group depend on the selection; NuovoButton is
        /// not touched and stays enabled.
        /// </summary>
        private void UpdateButtons()
        {
            var has = Selected != null;
            AggiungiButton.IsEnabled = has;
            TogliButton.IsEnabled = has;
            SelezionaButton.IsEnabled = has;
            RinominaButton.IsEnabled = has;
            EliminaButton.IsEnabled = has;
        }

        /// <summary>
        /// The properties must be set before Raise, because the handler reads them later, when
        /// Revit runs the event.
        /// </summary>
        private void Raise(GruppiSelezioneRequestType type, string groupName = "", string newName = "")
        {
            _handler.Window = this;
            _handler.RequestType = type;
            _handler.GroupName = groupName;
            _handler.NewName = newName;
            _externalEvent.Raise();
        }

        private void GruppiList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
            UpdateButtons();

        private void NuovoButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dialog = new PromptDialog(
                "Nome del nuovo gruppo (verranno salvati gli elementi selezionati ora in Revit):",
                "Nuovo gruppo di selezione", "")
            { Owner = this };
            // A cancelled dialog or a blank name raises nothing; otherwise the name is trimmed.
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;

            Raise(GruppiSelezioneRequestType.Create, dialog.Value.Trim());
        }

        private void AggiungiButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Selected != null) Raise(GruppiSelezioneRequestType.AddSelection, Selected.Name);
        }

        private void TogliButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Selected != null) Raise(GruppiSelezioneRequestType.RemoveSelection, Selected.Name);
        }

        private void SelezionaButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Selected != null) Raise(GruppiSelezioneRequestType.SelectInRevit, Selected.Name);
        }

        private void RinominaButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Selected == null) return;
            var dialog = new PromptDialog("Nuovo nome del gruppo:", "Rinomina gruppo", Selected.Name) { Owner = this };
            if (dialog.ShowDialog() != true || string.IsNullOrWhiteSpace(dialog.Value)) return;

            // The current name goes in GroupName and the trimmed new name in NewName, so the
            // handler can find the group to rename.
            Raise(GruppiSelezioneRequestType.Rename, Selected.Name, dialog.Value.Trim());
        }

        private void EliminaButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (Selected == null) return;
            var answer = System.Windows.MessageBox.Show(
                "Eliminare il gruppo \"" + Selected.Name + "\"? Gli elementi del modello non vengono toccati.",
                "Elimina gruppo", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            // Any answer other than Yes leaves the group untouched.
            if (answer == System.Windows.MessageBoxResult.Yes)
                Raise(GruppiSelezioneRequestType.Delete, Selected.Name);
        }
    }
}
