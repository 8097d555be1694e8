/*
 * Splits one drawing page into a grid of printed pages. At construction it subtracts the block's
 * positive print margins from the page size. It then divides the drawing's width and height by the
 * remaining area, rounding up, to get the number of columns and rows. Each GetPage call clips the
 * shared drawing page to one grid tile and shifts it so that the tile starts at the left and top
 * margins. It then wraps that same visual in the returned page.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Implements a paginator that splits a drawing page across printed pages.
    /// </summary>
    internal class DrawingPagePaginator : DocumentPaginator
    {
        private DrawingPage m_drawingPage;
        private int m_iPageCount;
        private int m_iRows;
        private int m_iColumns;
        private Size m_sizePage;
        private double m_dPrintableWidth;
        private double m_dPrintableHeight;

        #region Construction
        public DrawingPagePaginator(DrawingPage drawingPage, Size sizePage)
        {
            m_drawingPage = drawingPage;
            m_sizePage = sizePage;

            PaginateData();
        }
        #endregion Construction

        #region Update

        /// <summary>
        /// The setter only stores the size; columns, rows and page count stay as the constructor
        /// computed them.
        /// </summary>
        public override Size PageSize
        {
            get
            {
                return m_sizePage;
            }
            set
            {
                m_sizePage = value;
            }
        }

        public override IDocumentPaginatorSource Source
        {
            get { return null; }
        }

        public override int PageCount
        {
            get
            {
                return m_iPageCount;
            }
        }

        /// <summary>
        /// Always true, because the page count is fully computed in the constructor.
        /// </summary>
        public override bool IsPageCountValid
        {
            get
            {
                return true;
            }
        }

        public override DocumentPage GetPage(int pageNumber)
        {
            // Pages run along a row first. With 3 columns, page 4 gives row 4 / 3 = 1 and column 4
            // % 3 = 1, the middle tile of the second row.
            int iRow = pageNumber / m_iColumns;
            int iColumn = pageNumber % m_iColumns;

            if (m_iRows == 1) iRow = 0;
            if (m_iColumns == 1) iColumn = 0;

            ComplexFunctionBlock cfb = m_drawingPage.ComplexFunctionBlock;
            double dMarginLeft = 0;
            double dMarginTop = 0;

            dMarginLeft = cfb.PrintMarginLeft;
            dMarginTop = cfb.PrintMarginTop;

            Rect rectShow = new Rect(m_dPrintableWidth * iColumn, m_dPrintableHeight * iRow, m_dPrintableWidth, m_dPrintableHeight);
            m_drawingPage.Clip = new RectangleGeometry(rectShow);

            // Moving left and up by the tile's origin puts the clipped tile at 0,0, and adding the
            // left and top margins then places it inside the margins.
            TranslateTransform transform = new TranslateTransform(-iColumn * m_dPrintableWidth + dMarginLeft, -iRow * m_dPrintableHeight + dMarginTop);
            m_drawingPage.Transform = transform;

            DocumentPage dp = new DocumentPage(m_drawingPage);

            return dp;
        }

        private void PaginateData()
        {
            m_dPrintableWidth = m_sizePage.Width;
            m_dPrintableHeight = m_sizePage.Height;

            ComplexFunctionBlock cfb = m_drawingPage.ComplexFunctionBlock;

            // Only positive margins are subtracted. A page 800 wide with margins of 50 and 50
            // leaves 700, so a drawing 1500 wide needs Ceiling(2.14) = 3 columns.
            if (cfb.PrintMarginLeft > 0) m_dPrintableWidth -= cfb.PrintMarginLeft;
            if (cfb.PrintMarginRight > 0) m_dPrintableWidth -= cfb.PrintMarginRight;
            m_iColumns = (int)Math.Ceiling(cfb.DrawingPageWidth / m_dPrintableWidth);

            if (cfb.PrintMarginTop > 0) m_dPrintableHeight -= cfb.PrintMarginTop;
            if (cfb.PrintMarginBottom > 0) m_dPrintableHeight -= cfb.PrintMarginBottom;
            m_iRows = (int)Math.Ceiling(m_drawingPage.ComplexFunctionBlock.DrawingPageHeight / m_dPrintableHeight);
         
            m_iPageCount = m_iColumns * m_iRows;
        }

        #endregion Update
    }
}
