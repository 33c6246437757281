/*
 * Lets profile rows be reordered by dragging. A left press records the start point and the row
 * under it, and a move past the system drag distance starts a drag carrying that row. A drop on
 * the list asks the view model to move that row to the index of the row it landed on. A separate
 * small button opens its own context menu on a left click.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ShutterVaultHub.ViewModels;

namespace ShutterVaultHub.Views;

public partial class PeopleHomeView : UserControl
{
    public PeopleHomeView() => InitializeComponent();

    private Point _dragStart;
    private PersonRow? _dragRow;

    private void Profile_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        // Elements whose data context is not a PersonRow leave this null, so no drag starts from
        // them.
        _dragRow = (sender as FrameworkElement)?.DataContext as PersonRow;
    }

    private void ProfileMore_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu == null)
        {
            return;
        }
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    private void Profile_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragRow == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var point = e.GetPosition(this);
        if (Math.Abs(point.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance
            && Math.Abs(point.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance)
        {
            return;
        }
        var row = _dragRow;
        // Cleared before the blocking DoDragDrop so that one press starts at most one drag.
        _dragRow = null;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(PersonRow), row), DragDropEffects.Move);
    }

    private void ProfileList_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(typeof(PersonRow)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void ProfileList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(PersonRow)) is not PersonRow row || DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        var target = FindRow(e.OriginalSource as DependencyObject);
        var order = vm.PeopleRows.ToList();
        // A drop on empty list space targets the last position, for example index 3 of four rows.
        // A row not found in PeopleRows gives -1, and the drop is ignored.
        var index = target == null ? order.Count - 1 : order.IndexOf(target);
        if (index < 0)
        {
            return;
        }
        vm.MoveProfile(row.Id, index);
        e.Handled = true;
    }

    private static PersonRow? FindRow(DependencyObject? d)
    {
        while (d != null)
        {
            if (d is FrameworkElement element && element.DataContext is PersonRow row)
            {
                return row;
            }
            // Elements that are not Visual, such as text content, are walked through their logical
            // parent.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }
}
