/*
 * Modal dialog that edits drawing-page size, paper size and orientation, block scale factor and
 * four margins, all in inches. The caller sets the public properties before showing it,
 * Window_Loaded copies them into the controls, and btnOK_Click validates every field, then either
 * writes the results back and sets DialogResult to true or shows an error, focuses the offending
 * box and leaves the dialog open. In fit-to-paper mode the drawing page is derived from the
 * oriented paper size minus margins; in custom mode it is typed in. The radio-button handlers
 * update FitToPrinterPage and PaperOrientationIsLandscape as soon as a button is checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;


namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for PageSetupWindow.xaml
    /// </summary>
    public partial class PageSetupWindow : Window
    {
        /// <summary>
        /// Lower bounds for the drawing page in inches, tested in btnOK_Click against the typed
        /// size in custom mode or the oriented paper size in fit-to-paper mode.
        /// </summary>
        protected const double c_dMinPageWidth = 1.0;   // 1 inch is smallest width
        protected const double c_dMinPageHeight = 1.0;   // 1 inch is smallest height
        /// <summary>
        /// Inclusive range for the block scale factor: 0.5 and 2.0 are accepted, 0.49 and 2.01 are
        /// rejected.
        /// </summary>
        protected const double c_dMinBlockScaleFactor = 0.5;   // .5 is smallest scale factor
        protected const double c_dMaxBlockScaleFactor = 2.0;   // 2.0 is largest scale factor

        /// <summary>
        /// Inputs and outputs of the dialog: Window_Loaded reads them to fill the controls, and
        /// btnOK_Click overwrites them only when every check passes, except FitToPrinterPage,
        /// PaperSize and PaperOrientationIsLandscape, which it sets before validating and which the
        /// radio handlers can also change.
        /// </summary>
        public double DrawingPageWidthInches { get; set; }
        public double DrawingPageHeightInches { get; set; }
        public PaperSize PaperSize { get; set; }
        public bool PaperOrientationIsLandscape { get; set; }
        public double BlockScaleFactor { get; set; }
        public bool FitToPrinterPage { get; set; }
        public double MarginLeftInches { get; set; }
        public double MarginTopInches { get; set; }
        public double MarginRightInches { get; set; }
        public double MarginBottomInches { get; set; }

      

        public PageSetupWindow()
        {
            InitializeComponent();
            // The dialog is owned by MainWindow.Window and kept off the taskbar, so it appears as
            // a child of that window.
            Owner = MainWindow.Window;
            Background = SystemColors.ControlBrush;
            ShowInTaskbar = false;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The scale factor box does not get this setting; only the two size boxes and the four
            // margin boxes do.
            txtDrawingPageHeight.MinusAllowed = false;
            txtDrawingPageWidth.MinusAllowed = false;
            txtLeftMargin.MinusAllowed = false;
            txtRightMargin.MinusAllowed = false;
            txtTopMargin.MinusAllowed = false;
            txtBottomMargin.MinusAllowed = false;

            // In fit-to-paper mode the size boxes stay blank because btnOK_Click derives the size
            // from paper and margins; otherwise they show the stored size with two decimals, so 10
            // appears as 10.00.
            if (FitToPrinterPage)
            {
                txtDrawingPageWidth.Text = string.Empty;
                txtDrawingPageHeight.Text = string.Empty;
            }
            else
            {
                txtDrawingPageWidth.Text = string.Format("{0:f2}", DrawingPageWidthInches);
                txtDrawingPageHeight.Text = string.Format("{0:f2}", DrawingPageHeightInches);
            }
            txtBlockScaleFactor.Text = string.Format("{0:f2}", BlockScaleFactor);
            // The combo is filled in SizeList order, so combo index i maps back to SizeList[i] in
            // btnOK_Click; the current PaperSize is preselected only if it compares equal with ==
            // to a list entry, otherwise nothing is selected.
            for (int i = 0; i < PaperSize.SizeList.Count; i++)
            {
                PaperSize ps = PaperSize.SizeList[i];
                cboPaper.Items.Add(ps);
                if (this.PaperSize == ps)
                {
                    cboPaper.SelectedIndex = i;
                }
            }
            rbPortrait.IsChecked = !PaperOrientationIsLandscape;
            rbLandscape.IsChecked = PaperOrientationIsLandscape;
            txtLeftMargin.Text = string.Format("{0:F2}", MarginLeftInches);
            txtRightMargin.Text = string.Format("{0:F2}", MarginRightInches);
            txtTopMargin.Text = string.Format("{0:F2}", MarginTopInches);
            txtBottomMargin.Text = string.Format("{0:F2}", MarginBottomInches);

            // Exactly one of the two mode buttons ends up checked, matching FitToPrinterPage.
            rbCustom.IsChecked = !FitToPrinterPage;
            rbFitToPaper.IsChecked = FitToPrinterPage;
        }


        /// <summary>
        /// Checks run in a fixed order: margins left, right, top and bottom, then scale factor,
        /// then drawing page size, then whether the margins fit the paper. The first failure
        /// focuses and selects its box, shows an error and leaves the dialog open; properties are
        /// written and the dialog closed only when all pass.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Each path below overwrites both values, from the text boxes in custom mode or from
            // the paper in fit-to-paper mode.
            double dBlankPageWidth = 10.0;
            double dBlankPageHeight = 7.5;
            double dBlockScaleFactor;
            // Both start true, so fit-to-paper mode, which parses nothing, passes the parse check.
            bool bDrawingPageWidthOk = true;
            bool bDrawingPageHeightOk = true;

            // Mode, paper and orientation are read from the controls before any check, so they are
            // stored even if validation fails later.
            if (rbCustom.IsChecked == true)
                FitToPrinterPage = false;
            else
                FitToPrinterPage = true;
            this.PaperSize = PaperSize.SizeList[cboPaper.SelectedIndex];
            // IsChecked is a nullable bool; null counts as portrait.
            PaperOrientationIsLandscape = (rbLandscape.IsChecked.HasValue)? rbLandscape.IsChecked.Value: false;

            // The scale factor must parse and lie in the inclusive range, so 2.0 passes and 2.01
            // fails.
            bool bBlockScaleFactorOk = double.TryParse(txtBlockScaleFactor.Text, out dBlockScaleFactor) && dBlockScaleFactor >= c_dMinBlockScaleFactor && dBlockScaleFactor <= c_dMaxBlockScaleFactor;
            // Margins only have to parse here; their size is judged later, by the fit check
            // against the paper.
            bool bLeftMarginOk = double.TryParse(txtLeftMargin.Text, out double dLeftMargin);
            bool bRightMarginOk = double.TryParse(txtRightMargin.Text, out double dRightMargin);
            bool bTopMarginOk = double.TryParse(txtTopMargin.Text, out double dTopMargin);
            bool bBottomMarginOk = double.TryParse(txtBottomMargin.Text, out double dBottomMargin);
            if (!bLeftMarginOk)
            {
                txtLeftMargin.Focus();
                txtLeftMargin.SelectAll();
                System.Windows.MessageBox.Show(String.Format("Please enter a valid number"),
                    "EZ Block Builder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else if (!bRightMarginOk)
            {
                txtRightMargin.Focus();
                txtRightMargin.SelectAll();
                System.Windows.MessageBox.Show(String.Format("Please enter a valid number"),
                    "EZ Block Builder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else if (!bTopMarginOk)
            {
                txtTopMargin.Focus();
                txtTopMargin.SelectAll();
                System.Windows.MessageBox.Show(String.Format("Please enter a valid number"),
                   "EZ Block Builder",
                   MessageBoxButton.OK,
                   MessageBoxImage.Error);
            }
            else if (!bBottomMarginOk)
            {
                txtBottomMargin.Focus();
                txtBottomMargin.SelectAll();
                System.Windows.MessageBox.Show(String.Format("Please enter a valid number"),
                  "EZ Block Builder",
                  MessageBoxButton.OK,
                  MessageBoxImage.Error);
            }
            else if (!bBlockScaleFactorOk)
            {
                txtBlockScaleFactor.Focus();
                txtBlockScaleFactor.SelectAll();
                System.Windows.MessageBox.Show(String.Format("Please enter a valid number >= {0} and <= {1}", c_dMinBlockScaleFactor, c_dMaxBlockScaleFactor),
                    "EZ Block Builder",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            else
            {
                // In custom mode the typed size is parsed; a failed parse leaves 0 in the out
                // variable, but the Ok flags keep that value from being used.
                if (!FitToPrinterPage)
                {
                    bDrawingPageWidthOk = double.TryParse(txtDrawingPageWidth.Text, out dBlankPageWidth);
                    bDrawingPageHeightOk = double.TryParse(txtDrawingPageHeight.Text, out dBlankPageHeight);
                }
                else
                {
                    // In fit-to-paper mode the page starts as the whole paper, with width and
                    // height swapped for landscape; it is this paper size, not the paper minus
                    // margins, that the minimum checks below test.
                    if (PaperOrientationIsLandscape)
                    {
                        dBlankPageWidth = this.PaperSize.HeightInInches;
                        dBlankPageHeight = this.PaperSize.WidthInInches;
                    }
                    else
                    {
                        dBlankPageWidth = this.PaperSize.WidthInInches;
                        dBlankPageHeight = this.PaperSize.HeightInInches;

                    }
                }
                // Width is reported before height, and both branches return so nothing is saved.
                if (!bDrawingPageWidthOk || !bDrawingPageHeightOk)
                {
                    if (!bDrawingPageWidthOk)
                    {
                        txtDrawingPageWidth.Focus();
                        txtDrawingPageWidth.SelectAll();
                        System.Windows.MessageBox.Show(String.Format("Please enter a valid number"),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    else
                    {
                        txtDrawingPageHeight.Focus();
                        txtDrawingPageHeight.SelectAll();
                        System.Windows.MessageBox.Show(String.Format("Please enter a valid number"),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // Sizes below 1 inch are rejected; exactly 1.0 passes.
                    if (dBlankPageWidth < c_dMinPageWidth)
                    {
                        txtDrawingPageWidth.Focus();
                        txtDrawingPageWidth.SelectAll();
                        System.Windows.MessageBox.Show(String.Format("Please enter a valid number > {0}", c_dMinPageWidth),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                    else if (dBlankPageHeight < c_dMinPageHeight)
                    {
                        txtDrawingPageHeight.Focus();
                        txtDrawingPageHeight.SelectAll();
                        System.Windows.MessageBox.Show(String.Format("Please enter a valid number > {0}", c_dMinPageHeight),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                        return;
                    }
                }
                // Paper dimensions as seen in the chosen orientation: paper 8.5 by 11 inches
                // becomes 11 wide and 8.5 high in landscape.
                double dActualPaperWidth;
                double dActualPaperHeight;
                if (!PaperOrientationIsLandscape)
                {
                    dActualPaperWidth = this.PaperSize.WidthInInches;
                    dActualPaperHeight = this.PaperSize.HeightInInches;
                }
                else
                {
                    dActualPaperHeight = this.PaperSize.WidthInInches;
                    dActualPaperWidth = this.PaperSize.HeightInInches;
                }
                // With 8.5-inch-wide paper, margins of 3.5 and 3.5 leave 1.5 inches and fail,
                // while 3.0 and 3.0 leave 2.5 and pass. Focus goes to the larger margin, or to the
                // right one on a tie.
                if ((dActualPaperWidth - (dLeftMargin + dRightMargin)) < 2.0)    //  1 inch free minimum in each direction
                {
                    if (dLeftMargin > dRightMargin)
                    {
                        txtLeftMargin.Focus();
                        txtLeftMargin.SelectAll();
                    }
                    else
                    {
                        txtRightMargin.Focus();
                        txtRightMargin.SelectAll();
                    }
                    System.Windows.MessageBox.Show(String.Format("The margins are too large for the paper size and orientation"),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                }
                else if ((dActualPaperHeight - (dTopMargin + dBottomMargin)) < 2.0)    //  1 inch free minimum in each direction
                {
                    // Same rule vertically; on a tie the bottom margin gets focus.
                    if (dTopMargin > dBottomMargin)
                    {
                        txtTopMargin.Focus();
                        txtTopMargin.SelectAll();
                    }
                    else
                    {
                        txtBottomMargin.Focus();
                        txtBottomMargin.SelectAll();
                    }
                    System.Windows.MessageBox.Show(String.Format("The margins are too large for the paper size and orientation"),
                            "EZ Block Builder",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                }
                else
                {
                    // The page is the oriented paper minus margins: 8.5 by 11 paper with 0.5-inch
                    // margins gives 7.5 by 10 in portrait and 10 by 7.5 in landscape.
                    if (FitToPrinterPage)
                    {
                        if (PaperOrientationIsLandscape)
                        {
                            DrawingPageWidthInches = this.PaperSize.HeightInInches - (dLeftMargin + dRightMargin);
                            DrawingPageHeightInches = this.PaperSize.WidthInInches - (dTopMargin + dBottomMargin);
                        }
                        else
                        {
                            DrawingPageWidthInches = this.PaperSize.WidthInInches - (dLeftMargin + dRightMargin);
                            DrawingPageHeightInches = this.PaperSize.HeightInInches - (dTopMargin + dBottomMargin);
                        }
                    }
                    else
                    {
                        // The custom size is kept as typed; margins are not subtracted from it.
                        DrawingPageWidthInches = dBlankPageWidth;
                        DrawingPageHeightInches = dBlankPageHeight;
                    }
                    BlockScaleFactor = dBlockScaleFactor;
                    MarginLeftInches = dLeftMargin;
                    MarginRightInches = dRightMargin;
                    MarginTopInches = dTopMargin;
                    MarginBottomInches = dBottomMargin;

                    // True is what ShowDialog returns to the caller, telling it the properties now
                    // hold validated values.
                    DialogResult = true;
                    Close();
                }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns false, and this handler writes no property.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Shared by both mode radio buttons: it sets FitToPrinterPage from rbCustom, enables the
        /// size boxes and labels only in custom mode, and either blanks the boxes or refills them
        /// from the stored DrawingPage properties, which replaces any text typed before the switch.
        /// </summary>
        private void UpdateDrawingPageCustomOrFitToPage()
        {
            bool bCustom = (rbCustom.IsChecked == true);
            FitToPrinterPage = !bCustom;
            txtDrawingPageHeight.IsEnabled = bCustom;
            txtDrawingPageWidth.IsEnabled = bCustom;
            lblDrawingPageWidth.IsEnabled = bCustom;
            lblDrawingPageHeight.IsEnabled = bCustom;

            if (FitToPrinterPage)
            {
                txtDrawingPageWidth.Text = string.Empty;
                txtDrawingPageHeight.Text = string.Empty;
            }
            else
            {
                txtDrawingPageWidth.Text = string.Format("{0:f2}", DrawingPageWidthInches);
                txtDrawingPageHeight.Text = string.Format("{0:f2}", DrawingPageHeightInches);
            }
        }

        private void rbCustom_Checked(object sender, RoutedEventArgs e)
        {
            UpdateDrawingPageCustomOrFitToPage();
        }

        private void rbFitToPaper_Checked(object sender, RoutedEventArgs e)
        {
            UpdateDrawingPageCustomOrFitToPage();
        }

        private void txtLeftMargin_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void txtTopMargin_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void txtRightMargin_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void txtBottomMargin_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void cboPaper_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void rbLandscape_Checked(object sender, RoutedEventArgs e)
        {
            // Updates the property at once; btnOK_Click reads rbLandscape again anyway.
            PaperOrientationIsLandscape = true;
        }

        private void rbPortrait_Checked(object sender, RoutedEventArgs e)
        {
            PaperOrientationIsLandscape = false;
        }
    }
}
