/*
 * Contract for anything exposing a readable and writable selected item.
 */
namespace Alnotor.Windows.Controls
{
    public interface ISelector
    {
        object SelectedItem { get; set; }
    }
}
