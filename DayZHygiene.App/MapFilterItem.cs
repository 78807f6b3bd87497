/*
 * Models one entry of a bindable map filter list. The shared Any item has a null key and stands
 * for no filter, the shared Separator item divides groups, and every other item carries a map key
 * and a favourite flag. Only IsChosen changes after construction, and it raises PropertyChanged;
 * the star members are computed and are hidden for Any and the separator.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DayZHygiene.Core;

namespace DayZHygiene.App;

public sealed class MapFilterItem : System.ComponentModel.INotifyPropertyChanged
{
    public static MapFilterItem Any { get; } = new(null, false);
    public static MapFilterItem Separator { get; } = CreateSeparator();

    private bool _isChosen;

    public string? MapKey { get; }
    public string Display { get; }
    public bool IsFavourite { get; }
    public bool IsSeparator { get; }

    public bool IsChosen
    {
        get => _isChosen;
        set
        {
            // Raises no event when the value is unchanged.
            if (_isChosen == value) return;
            _isChosen = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChosen)));
        }
    }

    /// <summary>
    /// Empty for the separator and Any; otherwise a filled star marks a favourite and a hollow star
    /// marks the rest.
    /// </summary>
    public string StarGlyph => IsSeparator || MapKey is null ? "" : IsFavourite ? "★" : "☆";
    public System.Windows.Visibility StarVisibility =>
        IsSeparator || MapKey is null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public MapFilterItem(string? mapKey, bool isFavourite)
    {
        MapKey = mapKey;
        Display = mapKey ?? "Any map";
        IsFavourite = isFavourite;
        IsSeparator = false;
    }

    /// <summary>
    /// Reached only through CreateSeparator, which passes true.
    /// </summary>
    private MapFilterItem(bool separator)
    {
        MapKey = null;
        Display = "";
        IsFavourite = false;
        IsSeparator = separator;
    }

    private static MapFilterItem CreateSeparator() => new(true);
    /// <summary>
    /// Text-based display shows a dash for the separator.
    /// </summary>
    public override string ToString() => IsSeparator ? "—" : Display;
}
