/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content through
 * InitializeComponent.
 */
using System.Windows;
using System.Windows.Controls;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for OutputPropertyControl.xaml
    /// </summary>
    public partial class OutputPropertyControl : UserControl
    {
        public OutputPropertyControl()
        {
            InitializeComponent();
        }
    }
}
