/*
 * Edits a WBS tree stored in the Revit document through WbsTreeStorage, using the same cycle as
 * the category window. The tree is read into _nodes at construction, and each button derives a new
 * list with a TreeOperations call. The list is saved in a transaction, and the list box is
 * refreshed only after a successful save. The handlers here never check a node's depth, so rows
 * carry no level label, and sibling insertion, indent and outdent are added. RequireSelection
 * shows the shared "nothing selected" alert for every handler that works on a selected node.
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

public partial class StrutturaWBSWindow : Window
{
    private readonly Document _doc;
    /// <summary>
    /// Kept in the same order as the list box rows. Each operation swaps in the list that
    /// TreeOperations returns, and a failed save reloads it from storage.
    /// </summary>
    private List<TreeNode> _nodes;

    public StrutturaWBSWindow(Document doc)
    {
        InitializeComponent();
        RevitWindowHelper.SetOwnerToRevitMainWindow(this);
        RevitWindowHelper.SetAppIcon(this);
        _doc = doc;
        _nodes = WbsTreeStorage.Read(_doc);
        RefreshList();
    }

    /// <summary>
    /// Rebuilds every row, then reselects selectId if IndexOf still finds it. With no id, the
    /// selection is not restored.
    /// </summary>
    private void RefreshList(string? selectId = null)
    {
        var codes = TreeOperations.ComputeCodes(_nodes);
        var depths = TreeOperations.ComputeDepths(_nodes);
        // A depth-2 node, for example, gets eight spaces before its code and two spaces between
        // code and name.
        var display = _nodes
            .Select(n => new string(' ', depths[n.Id] * 4) + codes[n.Id] + "  " + n.Name)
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

    private TreeNode? SelectedNode()
    {
        int idx = TreeListBox.SelectedIndex;
        // SelectedIndex is -1 with no selection, which gives null. The index is valid in _nodes
        // only because rows are built in _nodes order.
        return idx >= 0 && idx < _nodes.Count ? _nodes[idx] : null;
    }

    /// <summary>
    /// Returns null after showing the alert, so callers simply return on null without their own
    /// message.
    /// </summary>
    private TreeNode? RequireSelection()
    {
        TreeNode? sel = SelectedNode();
        if (sel == null)
        {
            Alert("Seleziona prima un elemento nell'albero.");
        }
        return sel;
    }

    /// <summary>
    /// The write must run inside the started transaction for Revit to accept it. On an exception,
    /// the rollback undoes any partial change and the reread restores _nodes to the stored tree.
    /// Returning false then stops callers from refreshing or updating the status line.
    /// </summary>
    private bool Persist()
    {
        using var t = new Transaction(_doc, "Aggiorna struttura WBS");
        t.Start();
        try
        {
            WbsTreeStorage.Write(_doc, _nodes);
        }
        catch (Exception ex)
        {
            t.RollBack();
            _nodes = WbsTreeStorage.Read(_doc);
            MessageBox.Show("Salvataggio della struttura WBS fallito:\n\n" + ex.Message, "Struttura WBS", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
        t.Commit();
        return true;
    }

    private static void Alert(string message) =>
        MessageBox.Show(message, "Struttura WBS", MessageBoxButton.OK, MessageBoxImage.Information);

    private static string? PromptForString(string prompt, string title, string defaultValue = "")
    {
        var dlg = new PromptDialog(prompt, title, defaultValue);
        return dlg.ShowDialog() == true ? dlg.Value : null;
    }

    private void AddRootButton_Click(object sender, RoutedEventArgs e)
    {
        string? name = PromptForString("Nome del nuovo elemento radice:", "Struttura WBS");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        // Generated up front so the same id can reselect the new node after the refresh.
        string newId = Guid.NewGuid().ToString();
        _nodes = TreeOperations.AddNode(_nodes, null, name, false, newId);
        if (Persist())
        {
            RefreshList(newId);
            StatusTextBlock.Text = "Elemento radice '" + name + "' aggiunto.";
        }
    }

    private void AddSiblingButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
            return;
        }
        string? name = PromptForString("Nome del nuovo elemento (stesso livello):", "Struttura WBS");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        string newId = Guid.NewGuid().ToString();
        // Passes the selected node's id, like the child add below; the two calls differ only in
        // the false flag here versus true there.
        _nodes = TreeOperations.AddNode(_nodes, sel.Id, name, false, newId);
        if (Persist())
        {
            RefreshList(newId);
            StatusTextBlock.Text = "Elemento '" + name + "' aggiunto allo stesso livello.";
        }
    }

    private void AddChildButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
            return;
        }
        string? name = PromptForString("Nome del nuovo sottolivello:", "Struttura WBS");
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        string newId = Guid.NewGuid().ToString();
        _nodes = TreeOperations.AddNode(_nodes, sel.Id, name, true, newId);
        if (Persist())
        {
            RefreshList(newId);
            StatusTextBlock.Text = "Sottolivello '" + name + "' aggiunto.";
        }
    }

    private void RenameButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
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
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
            return;
        }
        if (MessageBox.Show("Eliminare '" + sel.Name + "' e tutti i suoi sottolivelli?", "Struttura WBS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // removed is the list DeleteNode reports as taken out, and it feeds the count in the
        // status text. The later refresh passes no id because the deleted node cannot be
        // reselected.
        var (newNodes, removed) = TreeOperations.DeleteNode(_nodes, sel.Id);
        _nodes = newNodes;
        if (Persist())
        {
            RefreshList();
            StatusTextBlock.Text = $"Eliminati {removed.Count} elemento/i.";
        }
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
            return;
        }
        // The returned list is kept even when ok is false. Nothing is written then, and the status
        // line only says the node is already first among its siblings.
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
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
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

    private void OutdentButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
            return;
        }
        // A false result means the node is already at root level. The list is still assigned, but
        // no save happens.
        var (newNodes, ok) = TreeOperations.OutdentNode(_nodes, sel.Id);
        _nodes = newNodes;
        if (!ok)
        {
            StatusTextBlock.Text = "E' gia' un elemento radice.";
            return;
        }
        if (Persist())
        {
            RefreshList(sel.Id);
            StatusTextBlock.Text = "Elemento promosso di livello.";
        }
    }

    private void IndentButton_Click(object sender, RoutedEventArgs e)
    {
        TreeNode? sel = RequireSelection();
        if (sel == null)
        {
            return;
        }
        // A false result means there is no previous sibling to nest the node under. As with the
        // other moves, nothing is saved in that case.
        var (newNodes, ok) = TreeOperations.IndentNode(_nodes, sel.Id);
        _nodes = newNodes;
        if (!ok)
        {
            StatusTextBlock.Text = "Non c'e' un fratello precedente sotto cui annidarlo.";
            return;
        }
        if (Persist())
        {
            RefreshList(sel.Id);
            StatusTextBlock.Text = "Elemento spostato di un livello inferiore.";
        }
    }
}
