/*
 * A user control that shows a table of rows bound through Rows and exposes ProfileWidth for
 * binding a profile column's width, which is recomputed whenever ShowProfile changes.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace ShutterVaultHub.Views;

/// <summary>A table of activity rows, with an optional profile column.</summary>
public partial class ActivityTable : UserControl
{
    public static readonly DependencyProperty RowsProperty =
        DependencyProperty.Register(nameof(Rows), typeof(IEnumerable), typeof(ActivityTable));

    /// <summary>
    /// Only changes to ShowProfile recompute the width; its default of false already matches
    /// ProfileWidth's default of zero, so nothing needs recomputing at construction.
    /// </summary>
    public static readonly DependencyProperty ShowProfileProperty =
        DependencyProperty.Register(nameof(ShowProfile), typeof(bool), typeof(ActivityTable),
            new PropertyMetadata(false, (d, _) => ((ActivityTable)d).SetProfileWidth()));

    public static readonly DependencyProperty ProfileWidthProperty =
        DependencyProperty.Register(nameof(ProfileWidth), typeof(GridLength), typeof(ActivityTable),
            new PropertyMetadata(new GridLength(0)));

    public IEnumerable Rows
    {
        get => (IEnumerable)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public bool ShowProfile
    {
        get => (bool)GetValue(ShowProfileProperty);
        set => SetValue(ShowProfileProperty, value);
    }

    public GridLength ProfileWidth
    {
        get => (GridLength)GetValue(ProfileWidthProperty);
        private set => SetValue(ProfileWidthProperty, value);
    }

    /// <summary>
    /// Example: ShowProfile true gives a 2* star width that shares leftover space with other star
    /// columns; false gives a fixed width of zero.
    /// </summary>
    private void SetProfileWidth() =>
        ProfileWidth = ShowProfile ? new GridLength(2, GridUnitType.Star) : new GridLength(0);

    public ActivityTable()
    {
        InitializeComponent();
    }
}
