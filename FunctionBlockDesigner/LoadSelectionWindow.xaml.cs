/*
 * Modal dialog that records whether the user chose to load from a file or from registers;
 * LoadSelection stays None if the dialog closes any other way.
 */
using System.Windows.Controls;
using System.Windows;

namespace FunctionBlockDesigner
{
  public partial class LoadSelectionWindow : Window
  {
    public enum eLoadSelection
    {
      File,
      Registers,
      None
    };

    public eLoadSelection LoadSelection { get; set; }

    public LoadSelectionWindow()
    {
      LoadSelection = eLoadSelection.None;
      InitializeComponent();
      this.Owner = MainWindow.Window;
    }

    private void btnLoadFromFile_Click( object sender, RoutedEventArgs e )
    {
      LoadSelection = eLoadSelection.File;
      // Setting DialogResult closes the dialog and makes ShowDialog return true.
      this.DialogResult = true;
    }

    private void btnLoadFromRegisters_Click( object sender, RoutedEventArgs e )
    {
      LoadSelection = eLoadSelection.Registers;
      this.DialogResult = true;
    }
  }
}
