/*
 * Print preview window that shows the current drawing page, split by DrawingPagePaginator into
 * printer-sized pages, and lets the user step through them with Previous and Next.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;


namespace FunctionBlockDesigner
{
  public partial class PrintPreviewWindow : Window
  {
    /// <summary>
    /// DependencyProperty of CurrentPage-Property.
    /// </summary>
    public static readonly DependencyProperty CurrentPageProperty =
        DependencyProperty.Register("CurrentPage", typeof(int),
        typeof(PrintPreviewWindow));

    /// <summary>
    /// Dependency property reached through DataContext = this; it holds the 1-based page number
    /// shown to the user, while m_iPageIndex is 0-based.
    /// </summary>
    public int CurrentPage
    {
      get { return (int)GetValue(CurrentPageProperty); }
      set { SetValue(CurrentPageProperty, value); }
    }

    private DrawingPagePaginator m_paginator;
    private int m_iPageIndex = 0;

    public PrintPreviewWindow()
    {
      this.InitializeComponent();

      // The page Print uses.
      Size pagesize = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.PrinterPageSize;

      // Set the data context for the page indicator.
      this.DataContext = this;

      m_paginator = new DrawingPagePaginator(
        MainWindow.Window.CurrentProgramControl.Canvas.DrawingPage.Clone(), pagesize );
      pageViewer.DocumentPaginator = m_paginator;

      this.Owner = MainWindow.Window;

      ChangePage( 0 );
    }


    private void PreviousClick( object sender, RoutedEventArgs e )
    {
      ChangePage( m_iPageIndex - 1 );
    }

    private void NextClick( object sender, RoutedEventArgs e )
    {
      ChangePage( m_iPageIndex + 1 );
    }


    /// <summary>
    /// A request outside 0 to PageCount-1 leaves m_iPageIndex unchanged, so the view stays where it
    /// is; for example, with 3 pages on index 2, Next asks for 3 and page 3 stays shown.
    /// </summary>
    private void ChangePage( int iPage )
    {
      if (iPage < 0)
        iPage = 0;
      else if (iPage >= pageViewer.DocumentPaginator.PageCount)
        iPage = pageViewer.DocumentPaginator.PageCount - 1;
      else
        m_iPageIndex = iPage;

      pageViewer.PageNumber = m_iPageIndex;
      this.CurrentPage = m_iPageIndex + 1;
    }
  }
}
