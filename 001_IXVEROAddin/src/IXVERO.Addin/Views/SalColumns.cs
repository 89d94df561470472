/*
 * Builds and drives the per-phase SAL columns of a WPF ListView. Each phase gets a cell parsed
 * from XAML with a slider, a percentage box and a date box, and a partial-total column follows the
 * phases. Attach registers routed handlers on the ListView so edits in any cell reach their row.
 * Typed percentages go to the slider, slider moves queue a deferred UpdateRow, and dates are
 * validated on focus loss or Enter. UpdateRow climbs to the ListViewItem, copies slider values
 * into Voce.SalPercentuali, recomputes slider maximums, resyncs date boxes and the total, then
 * invokes the row callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using IXVERO.Core.Prezzario;

namespace IXVERO.Addin.Views;

public static partial class SalColumns
{
    /// <summary>
    /// __IDX__ and __LABEL__ are replaced as plain text in Rebuild. The same index ends up in the
    /// binding path and in each Tag, which UpdateRow and CommitDate parse back as the phase index.
    /// The names SliderVal, SalBox and DateBox are what the Attach handlers match on.
    /// </summary>
    private const string SliderTemplateXaml = """

<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
              xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <StackPanel Orientation="Vertical">
  <StackPanel Orientation="Horizontal">
    <Slider x:Name="SliderVal" Minimum="0" Maximum="100" Width="70" TickFrequency="1"
            IsSnapToTickEnabled="True" SmallChange="1" LargeChange="10" VerticalAlignment="Center"
            Tag="__IDX__"
            Value="{Binding Voce.SalPercentuali[__IDX__], Mode=TwoWay}"
            ToolTip="__LABEL__: percentuale di completamento di questa voce in questa fase"/>
    <TextBox x:Name="SalBox" Width="34" Margin="4,0,0,0" Padding="1" FontSize="11"
             VerticalContentAlignment="Center" HorizontalContentAlignment="Right"
             ToolTip="Digita la percentuale (Invio per confermare); oltre il massimo residuo viene limitata"
             Text="{Binding ElementName=SliderVal, Path=Value, Mode=OneWay, StringFormat={}{0:0}}"/>
    <TextBlock Margin="1,0,0,0" VerticalAlignment="Center" FontSize="11" Text="%"/>
  </StackPanel>
  <StackPanel Orientation="Horizontal" Margin="0,2,0,0">
    <TextBlock VerticalAlignment="Center" FontSize="10" Foreground="#667085" Text="data"/>
    <TextBox x:Name="DateBox" Width="78" Margin="4,0,0,0" Padding="1" FontSize="11" Tag="__IDX__"
             VerticalContentAlignment="Center" HorizontalContentAlignment="Center"
             ToolTip="__LABEL__: data in formato GG/MM/AAAA (Invio per confermare, vuoto per toglierla)"/>
  </StackPanel>
  </StackPanel>
</DataTemplate>
""";

    /// <summary>
    /// The total is bound OneTime, so the binding never refreshes it; UpdateRow rewrites TotaleText
    /// directly after each change.
    /// </summary>
    private const string TotalTemplateXaml = """

<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
  <TextBlock Name="TotaleText" Text="{Binding Voce.TotaleSalPercent, Mode=OneTime, StringFormat={}{0:0}%}"/>
</DataTemplate>
""";

    // Aggancia i gesti che devono valere ovunque appaia uno SAL: commit della data e della
    // percentuale da casella (limitata al massimo residuo) e aggiornamento della riga al
    // movimento dello slider.
    public static void Attach(ListView listView, Action<ISalRow>? onRowChanged)
    {
        // Date digitate nelle caselle "data": validate al lost focus o Invio (vuoto = nessuna
        // data). Non ricalcola il modello mentre si scrive.
        listView.AddHandler(UIElement.LostFocusEvent,
            new RoutedEventHandler((_, e) =>
            {
                // Handlers sit on the ListView and filter by OriginalSource type and name, so a
                // single registration covers the cells of every row.
                if (e.OriginalSource is TextBox box && box.Name == "DateBox") CommitDate(box, onRowChanged);
            }));
        listView.AddHandler(UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) =>
            {
                // Enter commits at once and is marked handled so the key goes no further.
                if (e.Key == Key.Return || e.Key == Key.Enter)
                    if (e.OriginalSource is TextBox box && box.Name == "DateBox")
                    { CommitDate(box, onRowChanged); e.Handled = true; }
            }));
        // Slider value changes bubble up to here; the row update is queued rather than run inside
        // the event.
        listView.AddHandler(System.Windows.Controls.Primitives.RangeBase.ValueChangedEvent,
            new RoutedPropertyChangedEventHandler<double>((_, e) =>
            { if (e.OriginalSource is DependencyObject o) QueueUpdate(o, onRowChanged); }));
        listView.AddHandler(UIElement.LostFocusEvent,
            new RoutedEventHandler((_, e) =>
            {
                if (e.OriginalSource is TextBox box && box.Name == "SalBox") CommitBox(box);
            }));
        listView.AddHandler(UIElement.PreviewKeyDownEvent,
            new KeyEventHandler((_, e) =>
            {
                if (e.Key == Key.Return || e.Key == Key.Enter)
                    if (e.OriginalSource is TextBox box && box.Name == "SalBox")
                    { CommitBox(box); e.Handled = true; }
            }));
    }

    // Ricostruisce le colonne di fase senza toccare le altre colonne del dialog. Le dinamiche
    // vanno inserite prima della colonna di ancoraggio (in fondo se manca).
    public static void Rebuild(
        GridView gridView,
        IReadOnlyList<string> phases,
        List<GridViewColumn> dynamicColumns,
        string? anchorHeader)
    {
        // Only columns recorded in dynamicColumns are removed, so the dialog's own columns
        // survive; the list is then refilled with the new columns.
        foreach (GridViewColumn col in dynamicColumns) gridView.Columns.Remove(col);
        dynamicColumns.Clear();

        // The anchor is matched by string header; with no match or a null header, index is Count
        // and the columns are appended. Example: [A, B, Note] with anchor "Note" and phases F1, F2
        // becomes [A, B, F1, F2, Totale parziale, Note].
        GridViewColumn? anchor = anchorHeader == null ? null
            : gridView.Columns.FirstOrDefault(c => (c.Header as string) == anchorHeader);
        int index = anchor == null ? gridView.Columns.Count : gridView.Columns.IndexOf(anchor);

        for (int i = 0; i < phases.Count; i++)
        {
            // The phase name is XML-escaped because it lands in an attribute of the parsed XAML; a
            // name containing & or a quote would otherwise break parsing.
            string xaml = SliderTemplateXaml
                .Replace("__IDX__", i.ToString(CultureInfo.InvariantCulture))
                .Replace("__LABEL__", SecurityElement.Escape(phases[i]));
            var col = new GridViewColumn
            {
                Header = phases[i],
                Width = 140,
                CellTemplate = (DataTemplate)XamlReader.Parse(xaml)
            };
            // index++ keeps phases in order and leaves index pointing just after the last phase,
            // where the total goes.
            gridView.Columns.Insert(index++, col);
            dynamicColumns.Add(col);
        }

        var totalCol = new GridViewColumn
        {
            Header = "Totale parziale",
            Width = 100,
            CellTemplate = (DataTemplate)XamlReader.Parse(TotalTemplateXaml)
        };
        gridView.Columns.Insert(index, totalCol);
        dynamicColumns.Add(totalCol);
    }

    // Arrotonda le percentuali a interi.
    public static void RoundToIntegers(IList<double> values)
    {
        // Math.Round defaults to banker's rounding: 2.5 becomes 2 and 3.5 becomes 4.
        for (int i = 0; i < values.Count; i++) values[i] = Math.Round(values[i]);
    }

    // L'aggiornamento della riga parte differito (DispatcherPriority.Background), fuori
    // dall'evento di cambio valore dello slider.
    public static void QueueUpdate(DependencyObject inside, Action<ISalRow>? onRowChanged = null)
    {
        // Background priority runs after higher-priority dispatcher work already queued, such as
        // pending binding updates.
        inside.Dispatcher.BeginInvoke(new Action(() => UpdateRow(inside, onRowChanged)),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    public static void UpdateRow(DependencyObject inside, Action<ISalRow>? onRowChanged = null)
    {
        // Walks up the visual tree to the owning ListViewItem; nothing happens unless its
        // DataContext is an ISalRow.
        DependencyObject? current = inside;
        while (current != null && current is not ListViewItem)
            current = VisualTreeHelper.GetParent(current);
        var item = current as ListViewItem;
        if (item?.DataContext is not ISalRow row) return;

        List<double> v = row.Voce.SalPercentuali;
        foreach (Slider slider in FindAll<Slider>(item))
        {
            // Sliders whose Tag is not an index within SalPercentuali are skipped.
            if (slider.Tag is not string tag || !int.TryParse(tag, out int index) || index >= v.Count) continue;
            if (slider.Value != v[index]) v[index] = slider.Value;
            // The maximum is recomputed after each copy, so sliders visited later in the loop see
            // the values already updated.
            double max = SalSliderLimits.MaxFor(v, index);
            if (slider.Maximum != max) slider.Maximum = max;
        }

        // Le caselle date seguono Voce.SalDate; il Text non si tocca mentre si sta scrivendo.
        foreach (TextBox box in FindAll<TextBox>(item).Where(b => b.Name == "DateBox"))
        {
            // A box being typed into is left alone so its text is not overwritten mid-edit.
            if (box.IsKeyboardFocusWithin) continue;
            if (box.Tag is not string tag || !int.TryParse(tag, out int index)) continue;
            // An index past the end of SalDate shows as an empty box.
            string wanted = index < row.Voce.SalDate.Count ? SalDates.ToInput(row.Voce.SalDate[index]) : string.Empty;
            if (box.Text != wanted) box.Text = wanted;
            box.ClearValue(Control.BorderBrushProperty); // via l'avviso "data non valida"
            box.ClearValue(FrameworkElement.ToolTipProperty);
        }

        var totale = FindAll<TextBlock>(item).FirstOrDefault(t => t.Name == "TotaleText");
        if (totale != null) totale.Text = row.Voce.TotaleSalPercent.ToString("0", CultureInfo.InvariantCulture) + "%";

        // The callback runs last, once the model and visuals agree.
        onRowChanged?.Invoke(row);
    }

    private static void CommitDate(TextBox box, Action<ISalRow>? onRowChanged)
    {
        DependencyObject? current = box;
        while (current != null && current is not ListViewItem)
            current = VisualTreeHelper.GetParent(current);
        // Leaves silently if the box is outside an ISalRow row or its Tag is not a number.
        if (current is not ListViewItem item || item.DataContext is not ISalRow row) return;
        if (box.Tag is not string tag || !int.TryParse(tag, out int index)) return;

        if (!SalDates.TryParseInput(box.Text, out DateTime? parsed))
        {
            // Invalid text is flagged with a red border and tooltip, and the model is left
            // unchanged.
            box.BorderBrush = Brushes.Red;
            box.ToolTip = "Data non valida: usa il formato GG/MM/AAAA (es. 31/01/2026).";
            return;
        }
        box.ClearValue(Control.BorderBrushProperty);
        box.ClearValue(FrameworkElement.ToolTipProperty);
        // PadTo makes sure SalDate reaches index + 1 entries before the assignment; parsed may be
        // null.
        SalDates.PadTo(row.Voce.SalDate, index + 1);
        if (row.Voce.SalDate[index] != parsed)
        {
            row.Voce.SalDate[index] = parsed;
            // The row is notified only when the stored date actually changes.
            onRowChanged?.Invoke(row);
        }
        // The text is rewritten even when the date did not change.
        box.Text = SalDates.ToInput(parsed); // forma normalizzata GG/MM/AAAA
    }

    // La percentuale digitata va allo slider affiancato nello stesso pannello; poi la casella
    // si riallinea al valore dello slider, anche se questo non è cambiato. Oltre il massimo
    // residuo della fase il valore viene limitato.
    private static void CommitBox(TextBox box)
    {
        // The slider is found as a sibling in the same panel; without one nothing happens.
        if (VisualTreeHelper.GetParent(box) is not Panel panel
            || panel.Children.OfType<Slider>().FirstOrDefault() is not { } slider) return;
        // The slider's current Maximum is passed to the parser. A null result leaves the slider
        // alone, and equal rounded values skip a redundant set.
        if (SalPercentInput.Parse(box.Text, slider.Maximum) is { } pct && pct != (int)Math.Round(slider.Value))
            slider.Value = pct;
        // SetCurrentValue keeps the OneWay binding to the slider's Value; a plain Text assignment
        // would replace it. This also restores the shown value after rejected input.
        box.SetCurrentValue(TextBox.TextProperty, ((int)Math.Round(slider.Value)).ToString(CultureInfo.InvariantCulture));
    }
}
