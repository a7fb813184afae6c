namespace Alnotor.Windows.Controls
{
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Implemented by controls that expose a single selected item.
    /// </summary>
    public interface ISelector
    {
        object SelectedItem { get; set; }
    }
}
