namespace Alnotor.Windows.Controls
{
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Кнопка с контекстным меню, которое можно открыть под ней
    /// </summary>
    public class PopupToolboxButton : Button
    {
        public void OpenContextMenu()
        {
            if (ContextMenu == null)
                return;
            ContextMenu.DataContext = DataContext;
            ContextMenu.PlacementTarget = this;
            ContextMenu.Placement = PlacementMode.Bottom;
            ContextMenu.IsOpen = true;
        }
    }
}
