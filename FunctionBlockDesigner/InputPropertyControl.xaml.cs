/*
 * Code-behind for a WPF user control; its constructor only loads the markup-defined layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for InputPropertyControl.xaml
    /// </summary>
    public partial class InputPropertyControl : UserControl
    {
        public InputPropertyControl()
        {
            // Named XAML elements stay null until this call.
            InitializeComponent();
        }
    }
}
