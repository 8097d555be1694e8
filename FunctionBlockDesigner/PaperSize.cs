using System.Collections.Generic;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Defines a paper size for printing
    /// </summary>
    public class PaperSize
    {
        /// <summary>
        /// List of the standard paper sizes
        /// </summary>
        public static List<PaperSize> SizeList;

        /// <summary>
        /// Name of the paper size
        /// </summary>
        public string Name
        {
            get { return m_strName; }
            set { m_strName = value; }
        }


        /// <summary>
        /// Label to display paper size
        /// </summary>
        public string Label
        {
            get { return m_strLabel; }
            set { m_strLabel = value; }
        }


        /// <summary>
        /// Width of the paper in inches
        /// </summary>
        public double WidthInInches
        {
            get { return m_dWidth; }
            set { m_dWidth = value; }
        }

        /// <summary>
        /// Width of the paper in WPF structure's units of measurement
        /// </summary>
        public double WidthInWpfPixels
        {
            // WPF measures in device-independent units of 1/96 inch, so Letter width 8.5 in gives
            // 816 units.
            get { return m_dWidth * Constants.WPF_Dpi; }
            set { m_dWidth = value / Constants.WPF_Dpi; }
        }

        /// <summary>
        /// Width of the paper in mm
        /// </summary>
        public double WidthInMillimeters
        {
            // The mm view is derived the same way; A4 is stored as 210 / 25.4 = 8.2677 in and
            // returns 210 here.
            get { return m_dWidth * Constants.MM_perInch; }
            set { m_dWidth = value / Constants.MM_perInch; }
        }



        /// <summary>
        /// Height of the paper in inches
        /// </summary>
        public double HeightInInches
        {
            get { return m_dHeight; }
            set { m_dHeight = value; }
        }

        /// <summary>
        /// Height of the paper in WPF structure's units of measurement
        /// </summary>
        public double HeightInWpfPixels
        {
            get { return m_dHeight * Constants.WPF_Dpi; }
            set { m_dHeight = value / Constants.WPF_Dpi; }
        }

        /// <summary>
        /// Height of the paper in mm
        /// </summary>
        public double HeightInMillimeters
        {
            get { return m_dHeight * Constants.MM_perInch; }
            set { m_dHeight = value / Constants.MM_perInch; }
        }

        /// <summary>
        /// Constructor called when the class is loaded to customize the list of paper sizes
        /// </summary>
        static PaperSize()
        {
            // Define the standard paper sizes
            // 1 inch = 96 pixels on WPF
            //           25.4 mm on a printer
            SizeList = new List<PaperSize>();
            // Only inches are stored, so every entry converts once at construction; the bool picks
            // whether the numbers are read as inches or millimetres.
            SizeList.Add(new PaperSize("Letter", "Letter: 8.5 in. x 11 in.", 8.5, 11, true));
            SizeList.Add(new PaperSize("Legal", "Legal: 8.5 in. x 14 in.", 8.5, 14, true));
            SizeList.Add(new PaperSize("B", "B: 11 in. x 17 in.", 11, 17, true));
            SizeList.Add(new PaperSize("Super B", "Super B: 13 in. x 19 in.", 13, 19, true));
            SizeList.Add(new PaperSize("C", "C: 17 in. x 22 in.", 17, 22, true));
            SizeList.Add(new PaperSize("D", "D: 22 in. x 34 in.", 22, 34, true));
            SizeList.Add(new PaperSize("E", "E: 34 in. x 44 in.", 34, 44, true));
            // Metric entries pass false so the constructor divides by 25.4; A0 becomes 33.11 in x
            // 46.81 in.
            SizeList.Add(new PaperSize("A0", "A0: 841 mm. x 1189 mm.", 841, 1189, false));
            SizeList.Add(new PaperSize("A1", "A1: 594 mm. x 841 mm.", 594, 841, false));
            SizeList.Add(new PaperSize("A2", "A2: 420 mm. x 594 mm.", 420, 594, false));
            SizeList.Add(new PaperSize("A3", "A3: 297 mm. x 420 mm.", 297, 420, false));
            SizeList.Add(new PaperSize("A4", "A4: 210 mm. x 297 mm.", 210, 297, false));
            SizeList.Add(new PaperSize("B0", "B0: 1000 mm. x 1414 mm.", 1000, 1414, false));
            SizeList.Add(new PaperSize("B1", "B1: 707 mm. x 1000 mm.", 707, 1000, false));
            SizeList.Add(new PaperSize("B2", "B2: 500 mm. x 707 mm.", 500, 707, false));
            SizeList.Add(new PaperSize("B3", "B3: 353 mm. x 500 mm.", 353, 500, false));
            SizeList.Add(new PaperSize("B4", "B4: 250 mm. x 353 mm.", 250, 353, false));
        }

        /// <summary>
        /// Creates a paper size; dimensions are given in inches or, if not, in millimeters
        /// </summary>
        public PaperSize(string strName, string strLabel, double dWidth, double dHeight, bool bInInches)
        {
            m_strName = strName;
            m_strLabel = strLabel;

            if (bInInches)
            {
                m_dWidth = dWidth;
                m_dHeight = dHeight;
            }
            else
            {
                // Converting here keeps the inch fields as the single stored unit that every
                // getter and setter reads.
                m_dWidth = dWidth / Constants.MM_perInch;
                m_dHeight = dHeight / Constants.MM_perInch;
            }
        }

        /// <summary>
        /// Overload method to customize how this type will display in the user interface
        /// </summary>
        public override string ToString()
        {
            // Combo boxes and lists show the label because they call ToString when no template is
            // set.
            return m_strLabel;
        }

        #region

        private string m_strName;
        private string m_strLabel;
        private double m_dWidth;
        private double m_dHeight;

        #endregion
    }
}
