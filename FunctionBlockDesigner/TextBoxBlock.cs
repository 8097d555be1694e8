/*
 * Defines a resizable canvas text box whose settings the property editor exposes through
 * FBConfigurableProperty attributes, ordered by SortOrder. Rendering draws the filled and bordered
 * rectangle, then the base content and the formatted text, then a highlight outline; the text step
 * reads the current canvas scale from the main window. The private fields are shared by the
 * accessors, the draw methods and both serializers. The XML path writes named elements with text
 * forms for flags and colors, while the binary path writes raw values in a fixed sequence that
 * reading must mirror exactly.
 */
using System.ComponentModel;

using System;

using System.Windows;


using System.Windows.Media;

using TorbeFen;

namespace FunctionBlockDesigner {
    /// <summary>
    /// Text annotation block for the canvas. It holds display settings only and takes no part in
    /// signal wiring. Its appearance is saved both to the XML project archive and to the binary
    /// TorbeFen archive, and the two formats must stay in step.
    /// </summary>
    public class TextBoxBlock : FunctionBlock {

        /// <summary>
        /// Each value is the border thickness in device units that RenderBlock draws: None 0, Thin
        /// 1, Medium 3, Thick 6. Both archives store the numeric value.
        /// </summary>
        public enum LineWidth : int {

            [Description("None")]
            None = 0,

            [Description("Thin")]
            Thin = 1,

            [Description("Medium")]
            Medium = 3,

            [Description("Thick")]
            Thick = 6
        }

        /// <summary>
        /// Each value equals its point size, so casting to int gives the unscaled font size
        /// directly; the numbers are not consecutive, since the list skips sizes such as 13 and 15.
        /// </summary>
        public enum TextSize : int {

            [Description("5")]
            Five = 5,

            [Description("6")]
            Six = 6,

            [Description("7")]
            Seven = 7,

            [Description("8")]
            Eight = 8,

            [Description("9")]
            Nine = 9,

            [Description("10")]
            Ten = 10,

            [Description("11")]
            Eleven = 11,

            [Description("12")]
            Twelve = 12,

            [Description("14")]
            Fourteen = 14,

            [Description("16")]
            Sixteen = 16,

            [Description("18")]
            Eightteen = 18,

            [Description("20")]
            Twenty = 20,

            [Description("22")]
            TwentyTwo = 22,

            [Description("24")]
            TwentyFour = 24,

            [Description("26")]
            TwentySix = 26,

            [Description("28")]
            TwentyEight = 28,

            [Description("36")]
            ThirtySix = 36,

            [Description("48")]
            FortyEight = 48,

            [Description("72")]
            SeventyTwo = 72
        }

        /// <summary>
        /// Lets the property editor offer a No/Yes choice for flags that are stored internally as
        /// bool; 0 maps to false and 1 to true.
        /// </summary>
        public enum NoYes : int {

            [Description("No")]
            No = 0,

            [Description("Yes")]
            Yes = 1

        }

        #region Local_Variables

        private string m_strText = "Sample Text";

        private System.Windows.Media.FontFamily m_fontFamily = new System.Windows.Media.FontFamily("Times New Roman");

        private TextSize m_fontSize = TextSize.Eleven;

        private bool m_bBold = false;

        private bool m_bItalic = false;

        private System.Windows.Media.Color m_colorText = System.Windows.Media.Colors.Black;

        private LineWidth m_borderWidth = LineWidth.Thin;

        private System.Windows.Media.Color m_colorBackground = System.Windows.Media.Colors.White;

        private System.Windows.Media.Color m_colorBorder = System.Windows.Media.Colors.Black;

        #endregion

        #region Constructors

        /// <summary>
        /// Sets the base-class fields before Initialize runs, so the block starts with these values
        /// for type, default name, color, resizability and its 144 by 48 size.
        /// </summary>
        public TextBoxBlock() {
            m_strLongNamePrefix = "Txt";
            m_strType = "TextBlock";
            Name = m_strType;
            m_color = System.Windows.Media.Colors.LightSeaGreen;
            m_bResizeable = true;
            m_dWidth = 144;
            m_dHeight = 48;
            Initialize();
        }

        #endregion


        #region Accessors

        [FBConfigurableProperty(NumLines = 10, SortOrder = 2)]
        public string Text {
            get {
                return m_strText;
            }
            set {
                m_strText = value;
            }
        }

        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name {
            get {
                return m_strName;
            }
            set {
                // Surrounding whitespace is dropped, so " Note " is stored as "Note".
                m_strName = value.Trim();
            }
        }

        public override string ImageResourcePath {
            get {
                return @"images\TextBox.gif";
            }
        }

        [FBConfigurableProperty(SortOrder = 4, Description = "Font family")]
        public System.Windows.Media.FontFamily FontFamily {
            get {
                return m_fontFamily;
            }
            set {
                m_fontFamily = value;
            }
        }

        [FBConfigurableProperty(SortOrder = 3, Description = "Font size")]
        public TextSize FontSize {
            get {
                return m_fontSize;
            }
            set {
                m_fontSize = value;
            }
        }

        [FBConfigurableProperty(SortOrder = 10, Description = "Border width")]
        public LineWidth BorderWidth {
            get {
                return m_borderWidth;
            }
            set {
                m_borderWidth = value;
            }
        }

        [FBConfigurableProperty(SortOrder = 8, Description = "Background color")]
        public System.Windows.Media.Color BackgroundColor {
            get {
                return m_colorBackground;
            }
            set {
                m_colorBackground = value;
            }
        }

        [FBConfigurableProperty(SortOrder = 9, Description = "Border color")]
        public System.Windows.Media.Color BorderColor {
            get {
                return m_colorBorder;
            }
            set {
                m_colorBorder = value;
            }
        }

        [FBConfigurableProperty(SortOrder = 7, Description = "Font color")]
        public System.Windows.Media.Color FontColor {
            get {
                return m_colorText;
            }
            set {
                m_colorText = value;
            }
        }

        [FBConfigurableProperty(SortOrder = 5)]
        public NoYes Bold {
            // Converts the stored bool to the enum, true giving Yes (1) and false giving No (0).
            get {
                return (NoYes)(m_bBold == true ? 1 : 0);
            }
            set {
                // Only Yes sets the flag; any other value, including a number outside the enum,
                // clears it.
                if (value == NoYes.Yes) m_bBold = true; else m_bBold = false;
            }
        }

        [FBConfigurableProperty(SortOrder = 6)]
        public NoYes Italic {
            get {
                return (NoYes)(m_bItalic == true ? 1 : 0);
            }
            set {
                if (value == NoYes.Yes) m_bItalic = true; else m_bItalic = false;
            }
        }

        #endregion

        #region Public_Methods

        /// <summary>
        /// The block body and text are drawn only while the shared show-blocks flag is on, but the
        /// highlight outline is drawn for any positive iHighlight even when that flag is off.
        /// </summary>
        internal override void Render(FunctionBlockVisual visual, System.Windows.Media.DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY) {

            if (FunctionBlock.s_bShowBlocks) {
                RenderBlock(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight);
            }

            if (FunctionBlock.s_bShowBlocks) {
                RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);
            }

            if (iHighlight > 0) {
                RenderBlockHighlight(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight, FunctionBlock.s_penHighlight);
            }

        }

        internal override void RenderBlockHighlight(System.Windows.Media.DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight, System.Windows.Media.Pen pen) {
            dc.DrawRectangle(null, pen, new Rect(dX, dY, dBlockWidth, dBlockHeight));
        }

        internal override void RenderBlock(System.Windows.Media.DrawingContext dc, double dX, double dY, double dBlockWidth, double dBlockHeight) {
            Rect rect = new Rect(dX, dY, dBlockWidth, dBlockHeight);

            // Thin is not listed in the switch, so it keeps this 1-unit default.
            float thickness = 1f;
            bool border = true;
            switch (m_borderWidth) {
                case LineWidth.Medium: {
                        thickness = 3f;
                        break;
                    }
                case LineWidth.Thick: {
                        thickness = 6f;
                        break;
                    }
                case LineWidth.None: {
                        thickness = 0f;
                        border = false;
                        break;
                    }
            }

            System.Windows.Media.Pen pen = new System.Windows.Media.Pen(new SolidColorBrush(m_colorBorder), thickness);
            if (FunctionBlock.s_bShowBlocks) {
                System.Windows.Media.Brush back = new SolidColorBrush(m_colorBackground);
                // With a None border no pen is passed, so only the background fill is drawn and no
                // zero-width outline appears.
                if (border)
                    dc.DrawRectangle(back, pen, rect);
                else
                    dc.DrawRectangle(back, null, rect);
            }
        }

        internal override void RenderFunctionBlockVisualContent(System.Windows.Media.DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY) {

            double scale;
            // Font size follows the canvas zoom, so this reads the scale from the main window's
            // current program canvas on every draw.
            scale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

            base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

            Typeface tf = new System.Windows.Media.Typeface(m_fontFamily, (m_bItalic) ? FontStyles.Italic : FontStyles.Normal,
                                                 (m_bBold) ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            Brush textBrush = new SolidColorBrush(m_colorText);
            // The enum's numeric value times the scale gives the drawn size; for example Eleven at
            // scale 1.5 draws at 16.5.
            float iFontSize = (float)((float)(int)m_fontSize * scale);
            // Culture is fixed to en-us and flow to left-to-right, so text layout does not change
            // with the user's locale.
            System.Windows.Media.FormattedText text = new System.Windows.Media.FormattedText(m_strText, System.Globalization.CultureInfo.GetCultureInfo("en-us"), System.Windows.FlowDirection.LeftToRight, tf, iFontSize, textBrush);
            // Text is limited to 95 percent of the block's size and cut with an ellipsis at a
            // character boundary when it overflows.
            text.MaxTextWidth = Width * 0.95;
            text.MaxTextHeight = Height * 0.95;
            text.Trimming = System.Windows.TextTrimming.CharacterEllipsis;

            double dTextWidth = text.Width;

            // Centers the text horizontally and keeps a 2-unit top inset; for example a 144-wide
            // block with 100-wide text starts 22 units right of dOffsetX.
            dc.DrawText(text, new Point(dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + 2));

        }

        public override string HelpString() {
            return "Text box";
        }

        public override int GetHashCode() {
            // Combines the base hash with the text, matching Equals below, which also requires the
            // same text.
            string strTemp = string.Format("{0}{1}", base.GetHashCode(), m_strText);
            return strTemp.GetHashCode();
        }

        public override bool Equals(object obj) {

            Boolean bReturn = false;
            if (obj is TextBoxBlock) {

                // The base comparison must pass first; the text is compared only when it does.
                bReturn = base.Equals(obj);
                if (bReturn == true) {

                    TextBoxBlock txtBlock = obj as TextBoxBlock;
                    if (m_strText == txtBlock.m_strText)
                        bReturn = true;
                    else
                        bReturn = false;

                }

            }

            return bReturn;
        }

        #endregion

        #region Serialization

        public override void SerializeAll(XmlArchive ar, string strInstance) {
            ar.SerializeClass<TextBoxBlock>(strInstance, this);
        }

        public override void SerializeBody(XmlArchive ar) {
            if (ar.IsStoring) {

                // The base fields are written before this block's own fields, and reading below
                // follows the same order.
                base.SerializeBody(ar);

                ar.Write<string>("Text", m_strText);

                ar.Write<string>("FontFamily", m_fontFamily.Source);

                // Stored as the numeric point size, for example 11 for Eleven.
                ar.Write<int>("FontSize", (int)m_fontSize);

                // Flags are written as the words True or False; on reading, any other text, after
                // trimming and upper-casing, gives false.
                ar.Write<string>("Bold", (m_bBold == true) ? "True" : "False");

                ar.Write<string>("Italic", (m_bItalic == true) ? "True" : "False");

                // Color.ToString gives a hex ARGB string such as #FF000000, which ColorConverter
                // parses back when reading.
                ar.Write<string>("TextColor", m_colorText.ToString());

                ar.Write<string>("BackgroundColor", m_colorBackground.ToString());

                ar.Write<string>("BorderColor", m_colorBorder.ToString());

                ar.Write<int>("BorderWidth", (int)m_borderWidth);

            } else {

                // s and i are reused across the successive reads that follow.
                string s = "";
                int i = 0;

                base.SerializeBody(ar);

                ar.Read<string>("Text", ref m_strText);

                ar.Read<string>("FontFamily", ref s);

                // A font family name that cannot be used falls back to Arial.
                try {
                    m_fontFamily = new System.Windows.Media.FontFamily(s);
                } catch {
                    m_fontFamily = new System.Windows.Media.FontFamily("Arial");
                }

                ar.Read<int>("FontSize", ref i);
                try {
                    m_fontSize = (TextSize)i;
                } catch {
                    m_fontSize = TextSize.Twelve;
                }

                ar.Read<string>("Bold", ref s);
                if (s.Trim().ToUpper() == "TRUE")
                    m_bBold = true;
                else
                    m_bBold = false;

                ar.Read<string>("Italic", ref s);
                if (s.Trim().ToUpper() == "TRUE")
                    m_bItalic = true;
                else
                    m_bItalic = false;

                ar.Read<string>("TextColor", ref s);
                // A color string that ColorConverter cannot parse falls back to black.
                try {
                    m_colorText = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s);
                } catch {
                    m_colorText = System.Windows.Media.Colors.Black;
                }

                ar.Read<string>("BackgroundColor", ref s);
                try {
                    m_colorBackground = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s);
                } catch {
                    // The fallback here is black, not the white used as the initial background.
                    m_colorBackground = System.Windows.Media.Colors.Black;
                }

                ar.Read<string>("BorderColor", ref s);
                try {
                    m_colorBorder = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(s);
                } catch {
                    m_colorBorder = System.Windows.Media.Colors.Black;
                }

                ar.Read<int>("BorderWidth", ref i);
                try {
                    m_borderWidth = (LineWidth)i;
                } catch {
                    m_borderWidth = LineWidth.Thin;
                }

            }
        }

        public override void Serialize(TorbeFen.Archive ar) {

            // The base data is read or written first in both directions, so this block's values
            // always follow it in the stream.
            base.Serialize(ar);

            if (ar.IsStoring) {

                // The write sequence here must match the read sequence below field for field,
                // because the binary archive has no element names to match on.
                ar.Write(m_strText);

                ar.Write(m_fontFamily.Source);

                ar.Write((int)m_fontSize);

                ar.Write(m_bBold);

                ar.Write(m_bItalic);

                // Each color is stored as four separate bytes in the order A, R, G, B and rebuilt
                // with Color.FromArgb on reading.
                ar.Write(m_colorText.A);
                ar.Write(m_colorText.R);
                ar.Write(m_colorText.G);
                ar.Write(m_colorText.B);

                ar.Write(m_colorBackground.A);
                ar.Write(m_colorBackground.R);
                ar.Write(m_colorBackground.G);
                ar.Write(m_colorBackground.B);

                ar.Write(m_colorBorder.A);
                ar.Write(m_colorBorder.R);
                ar.Write(m_colorBorder.G);
                ar.Write(m_colorBorder.B);

                ar.Write((int)m_borderWidth);

            } else {

                string s;
                int i;
                byte a;
                byte R, G, B;

                System.Windows.Media.FontFamily ff = null;

                m_strText = ar.ReadString();

                s = ar.ReadString();
                try {
                    ff = new System.Windows.Media.FontFamily(s);
                } catch {
                    ff = new System.Windows.Media.FontFamily("Arial");
                } finally {
                    // Since both the try and the catch assign ff, the previous font family is kept
                    // only if ff is still null here.
                    m_fontFamily = ff ?? m_fontFamily;
                }

                i = ar.ReadInt32();
                // The stored integer is cast straight to the enum without a range check, unlike
                // the XML path.
                m_fontSize = (TextSize)i;

                m_bBold = ar.ReadBool();

                m_bItalic = ar.ReadBool();

                a = ar.ReadByte();
                R = ar.ReadByte();
                G = ar.ReadByte();
                B = ar.ReadByte();
                m_colorText = System.Windows.Media.Color.FromArgb(a, R, G, B);

                a = ar.ReadByte();
                R = ar.ReadByte();
                G = ar.ReadByte();
                B = ar.ReadByte();
                m_colorBackground = System.Windows.Media.Color.FromArgb(a, R, G, B);

                a = ar.ReadByte();
                R = ar.ReadByte();
                G = ar.ReadByte();
                B = ar.ReadByte();
                m_colorBorder = System.Windows.Media.Color.FromArgb(a, R, G, B);

                i = ar.ReadInt32();
                m_borderWidth = (LineWidth)i;

            }
        }

        #endregion
    }

}
