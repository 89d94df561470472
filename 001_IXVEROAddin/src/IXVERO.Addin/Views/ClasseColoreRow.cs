/*
 * Wraps a ColorClass for one row of the colouring window. Every edit is written straight into the
 * wrapped object, and PropertyChanged is raised for the derived display properties so the list
 * refreshes. The getters read _color directly, so the row keeps no separate copy of the values.
 */
namespace IXVERO.Addin.Views;

using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using IXVERO.Core.Visualizzazione;
using DrawColor = System.Drawing.Color;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

/// <summary>Riga della finestra "Colorazione voci". Incapsula la classe
/// in modo che ogni modifica sia subito visibile nell'elenco.</summary>
public sealed class ClasseColoreRow : INotifyPropertyChanged
{
    private readonly ColorClass _color;

    public ClasseColoreRow(string key, string label, ColorClass color, bool canDisable)
    {
        Key = key;
        Label = label;
        _color = color;
        CanDisable = canDisable;
        // Mandatory classes cannot be switched off, so they are forced on here, overwriting
        // whatever Enabled value the passed ColorClass carried.
        if (!canDisable)
        {
            _color.Enabled = true;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public string Key { get; }
    public string Label { get; }
    public bool CanDisable { get; }

    /// <summary>Il campo "Attiva" si nasconde per le classi obbligatorie,
    /// che vanno sempre mostrate.</summary>
    public Visibility EnabledVisibility =>
        CanDisable ? Visibility.Visible : Visibility.Collapsed;

    public Visibility EnabledPlaceholderVisibility =>
        CanDisable ? Visibility.Collapsed : Visibility.Visible;

    public bool Enabled
    {
        get => _color.Enabled;
        set => _color.Enabled = value;
    }

    public double Transparency
    {
        get => _color.Transparency;
        set
        {
            // Math.Round uses banker's rounding by default: 42.6 becomes 43, but 42.5 becomes 42,
            // and TransparencyText then reads "42%".
            _color.Transparency = (int)Math.Round(value);
            // Only the text is announced here; Transparency itself raises no notification, and
            // neither does the Enabled setter.
            Notify(nameof(TransparencyText));
        }
    }

    public string TransparencyText =>
        _color.Transparency.ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// A new opaque brush is built from the current R, G and B on every read, so SetColor only has
    /// to announce Campione.
    /// </summary>
    public MediaBrush Campione =>
        new SolidColorBrush(MediaColor.FromRgb(_color.R, _color.G, _color.B));

    /// <summary>
    /// The three-argument FromArgb gives full alpha, and SetColor raises no notification for this
    /// property.
    /// </summary>
    public DrawColor DrawingColor =>
        DrawColor.FromArgb(_color.R, _color.G, _color.B);

    public void SetColor(byte r, byte g, byte b)
    {
        _color.R = r;
        _color.G = g;
        _color.B = b;
        Notify(nameof(Campione));
    }

    private void Notify(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
