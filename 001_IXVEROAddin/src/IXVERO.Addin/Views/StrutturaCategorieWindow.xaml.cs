/*
 * Edits a three-level category tree (Supercategoria, Categoria, Sottocategoria) kept in the Revit
 * document through CategorieTreeStorage. The constructor reads the flat node list into _nodes.
 * Each button handler builds a replacement list with a TreeOperations call and saves it with
 * Persist inside a Revit transaction. Only when the save succeeds does it rebuild the list box and
 * reselect the affected node. List box rows are built in the same order as _nodes, so a row index
 * is also an index into _nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Autodesk.Revit.DB;

using IXVERO.Addin.ExtensibleStorage;
using IXVERO.Addin.Revit;
using IXVERO.Core.Trees;

namespace IXVERO.Addin.Views;

public partial class StrutturaCategorieWindow : Window
{
    private readonly Document _doc;
    /// <summary>
    /// Every node in display order. TreeOperations calls replace the whole list rather than editing
    /// it in place, and a failed save reloads it from storage.
    /// </summary>
    private List<TreeNode> _nodes;

    public StrutturaCategorieWindow(Document doc)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _doc = doc;
        _nodes = CategorieTreeStorage.Read(_doc);
        RefreshList();
    }

    /// <summary>
    /// Indexed by node depth: depth 0 shows Supercategoria, 1 Categoria, 2 Sottocategoria. The add
    /// handlers here only accept a parent at depth 0 or 1, matching these three entries.
    /// </summary>
    private static readonly string[] LevelNames = { "Supercategoria", "Categoria", "Sottocategoria" };

    /// <summary>
    /// Rebuilds every row from scratch, recomputing codes and depths for the whole list. It then
    /// selects the node with selectId if IndexOf still finds it; with no id, or a result of -1, no
    /// selection is restored.
    /// </summary>
    private void RefreshList(string? selectId = null)
    {
        var codes = TreeOperations.ComputeCodes(_nodes);
        var depths = TreeOperations.ComputeDepths(_nodes);
        // Each row is four spaces per depth level, then the code, the level label and the name.
        // For example, a depth-1 node gets four leading spaces, its code, "  [Categoria]  " and
        // its name.
        var display = _nodes
            .Select(n => new string(' ', depths[n.Id] * 4) + codes[n.Id] + "  [" + LevelNames[depths[n.Id]] + "]  " + n.Name)
            .ToList();
        TreeListBox.ItemsSource = display;
        if (selectId != null)
        {
            int idx = TreeOperations.IndexOf(_nodes, selectId);
            if (idx >= 0)
            {
                TreeListBox.SelectedIndex = idx;
            }
        }
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected, which yields null. Mapping the row to _nodes
    /// works only because rows are built in _nodes order.
    /// </summary>
    private TreeNode? SelectedNode()
    {
        int idx = TreeListBox.SelectedIndex;
        return idx >= 0 && idx < _nodes.Count ? _nodes[idx] : null;
    }

    private int DepthOf(TreeNode node) => TreeOperations.ComputeDepths(_nodes)[node.Id];

    /// <summary>
    /// Revit accepts document changes only inside a started transaction, so the write sits between
    /// Start and Commit. On any exception, the rollback undoes the write and _nodes is reread so
    /// memory matches the stored tree. Returning false makes callers skip the refresh and the
    /// status message.
    /// </summary>
    private bool Persist()
    {
        using var t = new Transaction(_doc, "Aggiorna struttura categorie");
        t.Start();
        try
        {
            CategorieTreeStorage.Write(_doc, _nodes);
        }
        catch (Exception ex)
        {
            t.RollBack();
            _nodes = CategorieTreeStorage.Read(_doc);
            MessageBox.Show("Salvataggio della struttura categorie fallito:\n\n" + ex.Message, "Struttura Categorie", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        t.Commit();
        return true;
    }

    private static void Alert(string message) =>
        MessageBox.Show(message, "Struttura Categorie", MessageBoxButton.OK, MessageBoxImage.Information);

    private void AddSupercategoriaButton_Click(object sender, RoutedEventArgs e)
    {
        string? name = PromptForString("Nome della nuova Supercategoria:", "Struttura Categorie");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // The id is created here, not inside AddNode, so the same id can be passed to RefreshList
        // to select the new node.
        string newId = Guid.NewGuid().ToString();
        _nodes = TreeOperations.AddNode(_nodes, null, name, false, newId);
        if (Persist())
        {
            RefreshList(newId);
            StatusTextBlock.Text = "Supercategoria '" + name + "' aggiunta.";
        }
    }

    private void AddCategoriaButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = SelectedNode();
        // A new Categoria may only go under a depth-0 node. Any other selection, or none, shows
        // the hint and stops before prompting.
        if (sel == null || DepthOf(sel) != 0)
        {
            Alert("Seleziona prima una Supercategoria nell'elenco: la nuova Categoria verra' creata al suo interno.");
            return;
        }
        string? name = PromptForString("Nome della nuova Categoria (dentro '" + sel.Name + "'):", "Struttura Categorie");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        string newId = Guid.NewGuid().ToString();
        _nodes = TreeOperations.AddNode(_nodes, sel.Id, name, true, newId);
        if (Persist())
        {
            RefreshList(newId);
            StatusTextBlock.Text = "Categoria '" + name + "' aggiunta.";
        }
    }

    private void AddSottocategoriaButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = SelectedNode();
        if (sel == null || DepthOf(sel) != 1)
        {
            Alert("Seleziona prima una Categoria nell'elenco: la nuova Sottocategoria verra' creata al suo interno.");
            return;
        }
        string? name = PromptForString("Nome della nuova Sottocategoria (dentro '" + sel.Name + "'):", "Struttura Categorie");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        string newId = Guid.NewGuid().ToString();
        _nodes = TreeOperations.AddNode(_nodes, sel.Id, name, true, newId);
        if (Persist())
        {
            RefreshList(newId);
            StatusTextBlock.Text = "Sottocategoria '" + name + "' aggiunta.";
        }
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = SelectedNode();
        if (sel == null)
        {
            Alert("Seleziona prima un elemento nell'elenco.");
            return;
        }
        string? name = PromptForString("Nuovo nome:", "Rinomina elemento", sel.Name);
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        _nodes = TreeOperations.RenameNode(_nodes, sel.Id, name);
        if (Persist())
        {
            RefreshList(sel.Id);
            StatusTextBlock.Text = "Elemento rinominato in '" + name + "'.";
        }
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = SelectedNode();
        if (sel == null)
        {
            Alert("Seleziona prima un elemento nell'elenco.");
            return;
        }
        if (MessageBox.Show("Eliminare '" + sel.Name + "' e tutti i suoi sottolivelli?", "Struttura Categorie", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        var (newNodes, removed) = TreeOperations.DeleteNode(_nodes, sel.Id);
        _nodes = newNodes;
        if (Persist())
        {
            RefreshList();
            // The count is the length of the removed list returned by DeleteNode.
            StatusTextBlock.Text = $"Eliminati {removed.Count} elemento/i.";
        }
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = SelectedNode();
        if (sel == null)
        {
            Alert("Seleziona prima un elemento nell'elenco.");
            return;
        }
        // The returned list is assigned even when ok is false; in that case nothing is saved and
        // only the status line changes.
        var (newNodes, ok) = TreeOperations.MoveNode(_nodes, sel.Id, MoveDirection.Up);
        _nodes = newNodes;
        if (!ok)
        {
            StatusTextBlock.Text = "Gia' il primo tra i fratelli.";
            return;
        }
        if (Persist())
        {
            RefreshList(sel.Id);
            StatusTextBlock.Text = "Elemento spostato su.";
        }
    }

    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = SelectedNode();
        if (sel == null)
        {
            Alert("Seleziona prima un elemento nell'elenco.");
            return;
        }
        var (newNodes, ok) = TreeOperations.MoveNode(_nodes, sel.Id, MoveDirection.Down);
        _nodes = newNodes;
        if (!ok)
        {
            StatusTextBlock.Text = "Gia' l'ultimo tra i fratelli.";
            return;
        }
        if (Persist())
        {
            RefreshList(sel.Id);
            StatusTextBlock.Text = "Elemento spostato giu'.";
        }
    }

    private static string? PromptForString(string prompt, string title, string defaultValue = "")
    {
        var dlg = new PromptDialog(prompt, title, defaultValue);
        // ShowDialog returns a nullable bool, and only true returns the entered text. Cancelling
        // or closing gives null, which handlers treat like an empty name.
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }
}
