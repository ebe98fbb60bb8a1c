/*
 * Changes mouse selection in a list. A press on an already selected item without Shift or Ctrl
 * leaves the selection alone until the button is released. A click that reaches the list itself
 * while something is selected clears the selection. NyListView creates NyListViewItem containers,
 * so its items get this behavior.
 */
namespace Obreno
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    
    public class NyListView : ListView
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // A click handled here while there is a selection clears it and goes no further.
            if (this.SelectedIndex != -1)
            {
                this.SelectedItem = null;
                e.Handled = true;
            }
            else base.OnMouseLeftButtonDown(e);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new NyListViewItem();
        }
    }

    public class NyListViewItem : ListViewItem
    {
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if (this.IsSelected &&
                !Keyboard.IsKeyDown(Key.LeftShift) &&
                !Keyboard.IsKeyDown(Key.LeftCtrl) &&
                !Keyboard.IsKeyDown(Key.RightShift) &&
                !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Marked handled so the press does not collapse a multiple selection.
                e.Handled = true;
            }
            else base.OnMouseLeftButtonDown(e);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            // The default left button down handling will clear multiple
            // selections when you click and release without moving the mouse.
            if (this.IsSelected &&
                !Keyboard.IsKeyDown(Key.LeftShift) &&
                !Keyboard.IsKeyDown(Key.LeftCtrl) &&
                !Keyboard.IsKeyDown(Key.RightShift) &&
                !Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Running the base down handler on release applies the selection change held back
                // at press time.
                base.OnMouseLeftButtonDown(e);
            }
            else base.OnMouseLeftButtonUp(e);
        }
    }
}
