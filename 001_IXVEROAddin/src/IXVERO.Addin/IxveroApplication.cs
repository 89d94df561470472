/*
 * Builds the Revit ribbon when the add-in loads and wires one model event for the life of the
 * session. OnStartup makes sure the IXVERO tab exists and reuses or creates four panels on it. It
 * fills them with push buttons that point by class name to command types in this same DLL, with
 * icons read from a folder next to the DLL; icon failures go to a text log and never stop startup.
 * It then starts the license manager and subscribes to selection changes, forwarding each new
 * selection to the "Elenco lavorazioni" window only while one is open. OnShutdown removes that
 * same handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace IXVERO.Addin
{
    /// <summary>
    /// Entry point della DLL, la classe registrata nel manifest .addin.
    /// Qui si costruisce il ribbon con il tab IXVERO e i suoi pannelli, poi i comandi.
    /// </summary>
    public class IxveroApplication : IExternalApplication
    {
        /// <summary>
        /// Shared by CreateRibbonTab and every EnsurePanel call; the panels can only be found or
        /// created under a tab that already exists with exactly this name.
        /// </summary>
        private const string TabName = "IXVERO";

        public Result OnStartup(UIControlledApplication application)
        {
            // Revit rejects creating a tab whose name is already present with this
            // ArgumentException; swallowing it lets startup reuse the existing IXVERO tab and go
            // on adding panels instead of failing.
            try
            {
                application.CreateRibbonTab(TabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
            }

            // Panels are created in this sequence: Struttura, Computo, Contabilità,
            // Visualizzazione, Info; EnsurePanel returns an existing panel of the same name rather
            // than adding a second one.
            RibbonPanel structure = EnsurePanel(application, TabName, "Struttura");
            // Arguments are internal name, caption, tooltip, full command class name and icon base
            // name; the "\n" in the caption splits the label over two lines. The class name is a
            // plain string, so a misspelt one is not caught here.
            AddButton(structure,
                "StrutturaCategorie",
                "Struttura\nCategorie",
                "Crea e modifica la classificazione fissa a 3 livelli (Supercategoria/Categoria/Sottocategoria) usata per classificare le voci di elenco prezzi.",
                "IXVERO.Addin.Commands.StrutturaCategorieCommand",
                "StrutturaCategorie");

            AddButton(structure,
                "StrutturaWBS",
                "Struttura\nWBS",
                "Crea e modifica un albero libero (profondita' qualsiasi) per classificare le voci di elenco prezzi, alternativo alla Struttura Categorie a 3 livelli fissi.",
                "IXVERO.Addin.Commands.StrutturaWBSCommand",
                "StrutturaWBS");

            AddButton(structure,
                "Cronoprogramma",
                "Cronoprogramma\ndi progetto",
                "Assegna i periodi di esecuzione alle voci della Struttura WBS su una griglia a giorni, settimane o mesi, li scrive nel parametro EP-PeriodoLavorazione degli elementi ed esporta il cronoprogramma in Excel (.xlsx).",
                "IXVERO.Addin.Commands.CronoprogrammaCommand",
                "Cronoprogramma");

            RibbonPanel estimation = EnsurePanel(application, TabName, "Computo");
            AddButton(estimation,
                "AssegnaVocePrezzario",
                "Assegna\nVoce EP",
                "Carica un prezzario XPWE e assegna una voce di elenco prezzi agli elementi selezionati nel modello.",
                "IXVERO.Addin.Commands.AssegnaVocePrezzarioCommand",
                "AssegnaVocePrezzario");

            AddButton(estimation,
                "GestisciVoci",
                "Gestisci voci\ndella selezione",
                "Controllo delle voci assegnate agli elementi selezionati (o a un gruppo di selezione): codice, descrizione, prezzo, categorie, Quantità/UM del singolo elemento, percentuali SAL; modifica o elimina le voci.",
                "IXVERO.Addin.Commands.GestisciVociCommand",
                "GestisciVoci");

            AddButton(estimation,
                "NavigaVociEP",
                "Naviga\nVoci EP",
                "Finestra che resta aperta con l'elenco di tutte le voci assegnate nel modello: cerca, seleziona nel modello, isola/ripristina la vista.",
                "IXVERO.Addin.Commands.NavigaVociEPCommand",
                "NavigaVociEP");

            AddButton(estimation,
                "GruppiSelezione",
                "Gruppi di\nselezione",
                "Salva nel modello insiemi di elementi con un nome (anche di tipi e categorie diversi) e riprendili in blocco, per assegnare una voce comune a tutto il gruppo.",
                "IXVERO.Addin.Commands.GruppiSelezioneCommand",
                "GruppiSelezione");

            AddButton(estimation,
                "EsportaComputo",
                "Esporta\nComputo",
                "Genera il computo metrico in formato XPWE o Excel (.xlsx), con le voci assegnate accorpate per tariffa.",
                "IXVERO.Addin.Commands.EsportaComputoCommand",
                "EsportaComputo");

            AddButton(estimation,
                "AggiornaQuantita",
                "Aggiorna\nQuantita",
                "Ricalcola EP_ImportoTotale (e gli altri parametri di riepilogo) di tutti gli elementi assegnati dalle quantita' attuali del modello, mostrando un riepilogo delle variazioni.",
                "IXVERO.Addin.Commands.AggiornaQuantitaCommand",
                "AggiornaQuantita");

            AddButton(estimation,
                "MigrazioneComputo",
                "Migrazione\ncomputo",
                "Porta il computo da un modello sorgente alla sua versione aggiornata (aperti entrambi in Revit, attivo quello aggiornato): voci, SAL, varianti e dati di progetto, riassociando gli elementi per ID. Report Excel con gli elementi non riassociati, i nuovi elementi da computare e la variazione del computo.",
                "IXVERO.Addin.Commands.MigrazioneComputoCommand",
                "MigrazioneComputo");

            AddButton(estimation,
                "ReportVociPrezzario",
                "Report\nVoci EP",
                "Genera una dashboard HTML con il dettaglio completo di tutte le voci di elenco prezzi assegnate agli elementi del modello.",
                "IXVERO.Addin.Commands.ReportVociPrezzarioCommand",
                "ReportVociPrezzario");

            AddButton(estimation,
                "NuoviPrezzi",
                "Nuovi\nPrezzi",
                "Elenco di tutti i nuovi prezzi creati con 'Crea nuovo prezzo' in 'Assegna Voce EP' (codice, U.M., prezzo, descrizioni, incidenze, quante volte sono assegnati), da cui si assegnano agli elementi selezionati come in 'Assegna Voce EP'.",
                "IXVERO.Addin.Commands.NuoviPrezziCommand",
                "NuoviPrezzi");

            RibbonPanel contabilita = EnsurePanel(application, TabName, "Contabilità");
            // The icon base name differs from the internal name here, so the files looked up are
            // ElencoLavorazioniContabilita_32.png and ElencoLavorazioniContabilita_16.png, while
            // the button is named IXVERO_ElencoLavorazioni.
            AddButton(contabilita,
                "ElencoLavorazioni",
                "Elenco\nlavorazioni",
                "Finestra unica di gestione del progetto: tutte le voci assegnate, raggruppabili per Struttura WBS o Struttura Categorie, con le percentuali SAL e le relative date (GG/MM/AAAA) modificabili, salvate automaticamente (le stesse di 'Gestisci voci della selezione').",
                "IXVERO.Addin.Commands.ElencoLavorazioniCommand",
                "ElencoLavorazioniContabilita");

            AddButton(contabilita,
                "AvanzamentoEsecuzione",
                "Avanzamento\nesecuzione",
                "Cronoprogramma dei lavori eseguiti, calcolato in automatico dai SAL e dalle date inseriti in 'Elenco lavorazioni': stessa griglia del Cronoprogramma di progetto, in sola lettura, esportabile in Excel (.xlsx).",
                "IXVERO.Addin.Commands.AvanzamentoEsecuzioneCommand",
                "AvanzamentoEsecuzione");

            AddButton(contabilita,
                "AttivaRibasso",
                "Attiva\nRibasso",
                "Imposta il ribasso d'asta offerto dall'impresa: un ribasso generale unico per tutte le voci oppure un ribasso diverso per ciascuna lavorazione. Applicato ai prezzi in Esporta Contabilita' e Report Voci SAL.",
                "IXVERO.Addin.Commands.AttivaRibassoCommand",
                "AttivaRibasso");

            AddButton(contabilita,
                "EsportaContabilita",
                "Esporta\nContabilita",
                "Come Esporta Computo, ma esporta solo la percentuale di ciascuna voce completata in un SAL specifico o complessivamente (percentuali assegnate in 'Gestisci voci della selezione') per la contabilita' lavori/SAL.",
                "IXVERO.Addin.Commands.EsportaContabilitaCommand",
                "EsportaContabilita");

            AddButton(contabilita,
                "ReportVociSal",
                "Report\nVoci SAL",
                "Come Report Voci EP, ma solo con l'avanzamento contabilizzato: scegli il complessivo (somma di tutte le fasi SAL) oppure un SAL specifico. Totali calcolati come in Esporta Contabilita'.",
                "IXVERO.Addin.Commands.ReportVociSalCommand",
                "ReportVociSal");

            RibbonPanel visualizzazione = EnsurePanel(application, TabName, "Visualizzazione");
            AddButton(visualizzazione,
                "VisualizzazioneModello",
                "Visualizzazione\nModello",
                "Colora gli elementi della vista attiva secondo le voci assegnate (presenza, numero, assenza), il SAL di appartenenza, il completamento al 100% o la percentuale realizzata, con colori e trasparenza a scelta. Ripristina toglie solo i colori messi da IXVERO.",
                "IXVERO.Addin.Commands.VisualizzazioneModelloCommand",
                "VisualizzazioneModello");

            AddButton(visualizzazione,
                "SimulazioneCostruzione",
                "Simulazione\nCostruzione",
                "Linea temporale che parte dalla prima data inserita nei SAL: scorrendola, gli elementi compaiono nella vista attiva alla data in cui tutte le loro lavorazioni sono al 100%, per simulare la costruzione.",
                "IXVERO.Addin.Commands.SimulazioneCostruzioneCommand",
                "SimulazioneCostruzione");

            RibbonPanel info = EnsurePanel(application, TabName, "Info");
            AddButton(info,
                "Guida",
                "Guida",
                "Apre la guida utente con la spiegazione di ogni comando.",
                "IXVERO.Addin.Commands.GuidaCommand",
                "Guida");

            AddButton(info,
                "Licenza",
                "Licenza",
                "Attiva la chiave di licenza su questa postazione, controlla piano e scadenza, disattiva la postazione per spostare la licenza su un altro computer.",
                "IXVERO.Addin.Commands.LicenzaCommand",
                "Licenza");

            // Called only after every panel and button has been added, and before the selection
            // handler is attached.
            Licenza.LicenseManager.Avvia();

            // The handler is a static method, so the same delegate can be removed in OnShutdown;
            // startup reports success whether or not any icon was found.
            application.SelectionChanged += OnSelectionChanged;
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            // Unsubscribing the static handler added in OnStartup stops Revit from calling into
            // the window after the application closes.
            application.SelectionChanged -= OnSelectionChanged;
            return Result.Succeeded;
        }

        // Tiene allineata l'ultima selezione del modello alla finestra aperta
        // "Elenco lavorazioni", così il filtro "Solo selezione nel modello" la
        // usa senza dover chiudere la finestra per riselezionare.
        private static void OnSelectionChanged(object sender,
            Autodesk.Revit.UI.Events.SelectionChangedEventArgs e)
        {
            // Current is null when no "Elenco lavorazioni" window is open; in that case every
            // selection change returns at once without touching the selection.
            Views.ElencoLavorazioniWindow window =
                Views.ElencoLavorazioniWindow.Current;
            if (window == null)
            {
                return;
            }
            // Each ElementId is reduced to its numeric Value; an emptied selection still reaches
            // the window, as an empty list.
            List<long> elementIds = e.GetSelectedElements()
                .Select(id => id.Value).ToList();
            // The document title travels with the IDs because element IDs only have meaning inside
            // one document, and the selection can come from any open model.
            window.OnModelSelectionChanged(
                e.GetDocument().Title, elementIds);
        }

        private static RibbonPanel EnsurePanel(UIControlledApplication application,
            string tabName, string panelName)
        {
            // Looks up the panel by exact name among the tab's panels and creates it only when
            // none matches, so a second call with the same name yields the same panel.
            return application.GetRibbonPanels(tabName)
                .FirstOrDefault(p => p.Name == panelName)
                ?? application.CreateRibbonPanel(tabName, panelName);
        }

        /// <summary>
        /// Aggiunge un pulsante al pannello, caricando l'icona dalla cartella
        /// Resources/Icons accanto alla DLL. Se le icone non ci sono, il
        /// pulsante resta presente ma senza immagine.
        /// </summary>
        private static void AddButton(RibbonPanel panel,
            string internalName,
            string text,
            string tooltip,
            string className,
            string iconBaseName)
        {
            // The DLL path is given to the button data so Revit can load className from this
            // assembly when the button is pressed.
            string location = Assembly.GetExecutingAssembly().Location;

            // The "IXVERO_" prefix is applied to every internal name; "Guida" becomes
            // "IXVERO_Guida". Internal names must stay distinct, since they identify the buttons.
            PushButtonData button = new PushButtonData(
                "IXVERO_" + internalName,
                text,
                location,
                className)
            {
                ToolTip = tooltip
            };

            // For base name "Guida" this reads Guida_32.png at 32 pixels as the large image and
            // Guida_16.png at 16 pixels as the small one; if either is missing only that image
            // stays unset.
            BitmapImage largeIcon = LoadIcon(iconBaseName + "_32.png", 32);
            BitmapImage smallIcon = LoadIcon(iconBaseName + "_16.png", 16);
            if (largeIcon != null)
            {
                button.LargeImage = largeIcon;
            }
            if (smallIcon != null)
            {
                button.Image = smallIcon;
            }

            // The images are set on the button data before AddItem, because the ribbon button is
            // built from that data at this point.
            panel.AddItem(button);
        }

        /// <summary>
        /// Carica un'icona dalla cartella Resources/Icons accanto alla DLL,
        /// decodificandola alla dimensione richiesta in pixel.
        /// </summary>
        private static BitmapImage LoadIcon(string fileName, int pixelSize)
        {
            // With the DLL in folder D, the icon path is D\Resources\Icons\<fileName>.
            string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(dllDir, "Resources", "Icons", fileName);
            try
            {
                // A missing file is logged and returns null without raising, so AddButton just
                // leaves that image unset.
                if (!File.Exists(path))
                {
                    LogIconError($"File non trovato: {path}");
                    return null;
                }
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards; Freeze then makes the bitmap immutable.
                img.CacheOption = BitmapCacheOption.OnLoad;
                // Setting both width and height decodes to an exact pixelSize square, so a
                // non-square source image would be stretched rather than scaled proportionally.
                img.DecodePixelWidth = pixelSize;
                img.DecodePixelHeight = pixelSize;
                img.UriSource = new Uri(path, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception ex)
            {
                // Any load failure, such as an unreadable or invalid image, is logged with the
                // full exception text and turned into null, so one bad icon never stops the ribbon
                // from being built.
                LogIconError($"Errore caricando {path}: {ex}");
                return null;
            }
        }

        /// <summary>
        /// Log di testo semplice accanto alle DLL per diagnosticare problemi
        /// di caricamento icone/risorse, senza rotazione.
        /// </summary>
        private static void LogIconError(string message)
        {
            try
            {
                // Both icon helpers write here: the log sits in the DLL folder and each call
                // appends one timestamped entry in round-trip "O" format. An exception message can
                // span several lines.
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string logPath = Path.Combine(dllDir, "icon_debug.log");
                File.AppendAllText(logPath, $"{DateTime.Now:O}  {message}\n");
            }
            catch { /* log è best-effort, niente crash se non scrivibile */ }
        }
    }
}
