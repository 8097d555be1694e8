using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// This class provides a way to setup alternating row background colors for a ListViewItem within a ListView.
    /// </summary>
    public class ListViewItemStyleSelector : StyleSelector
    {
        /// <summary>
        /// This method will be invoked when the ListView has completed a data bind, and will setup the ListViewItem style appropriately.
        /// </summary>
        /// <param name="objItemAssociatedWithContainer">The ListView item associated with the container</param>
        /// <param name="dspobjContainerFullOfLVIs">The Container full of ListViewItems</param>
        /// <returns>A Windows Style object defining how the ListViewItem will appear</returns>
        public override Style SelectStyle(object objItemAssociatedWithContainer, DependencyObject dspobjContainerFullOfLVIs)
        {
            // A new Style is built per container, so each row's background is fixed by the index
            // it held when the style was selected.
            Style stl = new Style();
            stl.TargetType = typeof(ListViewItem);

            Setter stt = new Setter();
            stt.Property = ListViewItem.BackgroundProperty;

            ListView lvi = ItemsControl.ItemsControlFromItemContainer(dspobjContainerFullOfLVIs) as ListView;
            // Index 0 gets LightGray, index 1 White, index 2 LightGray, and so on, giving
            // alternating rows.
            int iIndex = lvi.ItemContainerGenerator.IndexFromContainer(dspobjContainerFullOfLVIs);
            if (iIndex % 2 == 0)
                stt.Value = Brushes.LightGray;
            else
                stt.Value = Brushes.White;

            stl.Setters.Add(stt);

            return stl;
        }
    }
}
