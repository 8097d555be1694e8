/*
 * Models a container block that holds child blocks and the connectors between them, and shows some
 * of those children to the outside as its own pins. Child blocks enter through AddFunctionBlock,
 * which stamps instance and register numbers, picks a unique name and raises FunctionBlockAdded.
 * On load, the blocks come in through AddFunctionBlocks, which resolves pin assignments and
 * rebuilds every connector from them. DeleteFunctionBlock and the selection methods keep the child
 * list, the selection list and the events in step. Render and RenderPins size and draw the block
 * using the block scale of the canvas's current top-level container. The serialize methods store
 * page, paper, margin and view settings in inches alongside the child collection.
 */
namespace FunctionBlockDesigner
{
    using TorbeFen;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;

    /// <summary>
    /// A block whose FunctionBlocks list is its content. Children of type ComplexValueInput,
    /// ComplexReferenceInput, ComplexValueOutput and ComplexReferenceOutput each add one pin to
    /// m_lstInputs or m_lstOutputs, so those lists follow the order in which such children were
    /// added or loaded.
    /// </summary>
    public class ComplexFunctionBlock : FunctionBlock
    {
        /// <summary>
        /// Used as the default margin when loading from XML. It is multiplied by WPF_Dpi like a
        /// stored value, so with 96 units per inch it gives 48, the same as the field defaults
        /// below.
        /// </summary>
        private const double c_dDefaultMarginInches = 0.5;
        /// <summary>
        /// List order is z-order. BringFunctionBlockToFront moves a block to the end and
        /// SendFunctionBlockToBack moves it to index 0. After AddFunctionBlocks runs, all
        /// connectors sit after the other blocks.
        /// </summary>
        public List<FunctionBlock> FunctionBlocks = new List<FunctionBlock>();
        /// <summary>
        /// Look-at point in WPF pixels. SerializeBody and Serialize store it divided by WPF_Dpi and
        /// multiply it back on load.
        /// </summary>
        protected double m_dLookAtX;
        protected double m_dLookAtY;
        /// <summary>
        /// Private so callers only get copies. AddBlockToSelection does not check for an existing
        /// entry, so the same block can appear twice, and RemoveBlockFromSelection then takes out
        /// one copy.
        /// </summary>
        private List<FunctionBlock> m_listSelectedFunctionBlocks = new List<FunctionBlock>();
        /// <summary>
        /// The viewed bounds are overwritten by ResetMinAndMaxViewed in the constructor, so these
        /// initializers never take effect there.
        /// </summary>
        protected double m_dMaxViewedX = 0.0;
        protected double m_dMaxViewedY = 0.0;
        protected double m_dMinViewedX = 1000.0;
        protected double m_dMinViewedY = 1000.0;
        /// <summary>
        /// Cache of register numbers per block type string, filled on first use by
        /// RecalculateRegister from the whole program tree. After that, entries are only ever
        /// added, so numbers of deleted blocks stay in it.
        /// </summary>
        protected Dictionary<string, List<int>> m_dictUsedRegisters = new Dictionary<string, List<int>>();
        /// <summary>
        /// Stored and serialized as a plain factor with no DPI conversion, like m_dBlockScale.
        /// </summary>
        protected double m_dZoomFactor = 1.0;
        /// <summary>
        /// Changed through the BlockScale setter, which also rescales the children and the canvas
        /// grid.
        /// </summary>
        protected double m_dBlockScale = 1.0;
        /// <summary>
        /// When true, UpdateDrawingPageSizeBasedOnFitToPaperSetting replaces the page size with the
        /// paper size minus the margins.
        /// </summary>
        protected bool m_bFitToPaperSize = true;
        protected bool m_bPrinterPageIsLandscape = true;
        /// <summary>
        /// Margins are in WPF pixels. They are subtracted from the paper size when the page fits
        /// the paper, and serialized in inches.
        /// </summary>
        protected double m_dMarginBottom = 48.0;
        protected double m_dMarginLeft = 48.0;
        protected double m_dMarginRight = 48.0;
        protected double m_dMarginTop = 48.0;
        /// <summary>
        /// Starting page size. With fit-to-paper on by default, the constructor recalculates it
        /// from m_paperSize and the margins.
        /// </summary>
        protected double m_dDrawingPageWidth = 1056.0;
        protected double m_dDrawingPageHeight = 816.0;
        /// <summary>
        /// Only used when this container has no parent; nested containers take their program from
        /// the parent through AssignedProgram.
        /// </summary>
        protected Program m_program = null;
        /// <summary>
        /// Also the fallback paper size when a loaded name matches no entry in PaperSize.SizeList.
        /// </summary>
        protected PaperSize m_paperSize = PaperSize.SizeList[0];

        /// <summary>
        /// Raised by AddFunctionBlock after the block is named, added and has had its interface pin
        /// registered.
        /// </summary>
        public event FunctionBlockHandler FunctionBlockAdded;

        /// <summary>
        /// Raised once for each block that DeleteFunctionBlock removes, after it has left the list
        /// and the selection.
        /// </summary>
        public event FunctionBlockHandler FunctionBlockDeleted;

        /// <summary>
        /// Gets the blocks that left the selection, then the blocks that joined it. Either argument
        /// can be null, depending on which selection method raised the event.
        /// </summary>
        public event SelectionChangedHandler SelectionChanged;

        /// <summary>
        /// The page size is set first because the look-at centre and the viewed bounds are both
        /// derived from it. Initialize, from the base class, runs last.
        /// </summary>
        public ComplexFunctionBlock()
        {
            this.m_strLongNamePrefix = "Cpx";
            this.m_strType = "Complex";
            this.Name = "Block";
            this.m_color = Colors.Red;
            this.m_colorFont = Colors.White;
            this.UpdateDrawingPageSizeBasedOnFitToPaperSetting();
            this.m_dLookAtX = this.m_dDrawingPageWidth / 2.0;
            this.m_dLookAtY = this.m_dDrawingPageHeight / 2.0;
            this.ResetMinAndMaxViewed();
            this.Initialize();
        }

        /// <summary>
        /// Lets the viewed area reach 480 pixels past each page edge. For a page 960 wide, x runs
        /// from -480 to 1440.
        /// </summary>
        public void ResetMinAndMaxViewed()
        {
            this.m_dMinViewedX = -480.0;
            this.m_dMinViewedY = -480.0;
            this.m_dMaxViewedX = this.m_dDrawingPageWidth + 480.0;
            this.m_dMaxViewedY = this.m_dDrawingPageHeight + 480.0;
        }

        /// <summary>
        /// Takes its scale from the canvas's current top-level container, not from this block. The
        /// block must be at least 96 units square at that scale, and wider or taller when its
        /// labels or pins need the room. It then draws the body, title, pins, content and an
        /// optional highlight.
        /// </summary>
        internal override void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            // The same canvas-wide lookup appears in RenderPins and the pin Y methods, so every
            // part of one block is measured and placed with the same factor.
            double zoomFactor = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            double dMaxInputLabelWidth = 0.0;
            double dMaxOutputLabelWidth = 0.0;
            // Input labels are measured in bold because RenderPins draws them in bold.
            for (int i = 0; i < this.m_lstInputs.Count; i++)
            {
                FormattedText text = FormatText(this.m_lstInputs[i].Label, FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultBoldTypeFace);
                if (text.Width > dMaxInputLabelWidth)
                {
                    dMaxInputLabelWidth = text.Width;
                }
            }
            for (int j = 0; j < this.m_lstOutputs.Count; j++)
            {
                FormattedText textLabel = FormatText(this.m_lstOutputs[j].Label, FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultTypeFace);
                FormattedText textWidest;
                // With array register notation on, supplier outputs also show the address of the
                // pin they resolve to, so the wider of the label and that address sets the column
                // width.
                if (MainWindow.IsAppArrayRegisterNotationEnabled && (this.m_lstOutputs[j].HasPinMask(PinType.ReferenceSupplier) || this.m_lstOutputs[j].HasPinMask(PinType.ValueSupplier)))
                {
                    // Falls back to the pin's own address when dereferencing finds nothing.
                    Pin pin = Program.GetDeferencedPin(this.m_lstOutputs[j]);
                    if (pin == null)
                    {
                        pin = this.m_lstOutputs[j];
                    }
                    FormattedText textAddress = FormatText(pin.Address.ThreeTupleAddressFormattedForUI(), FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultBoldTypeFace);
                    textWidest = (textLabel.Width > textAddress.Width) ? textLabel : textAddress;
                }
                else
                {
                    // Plain outputs are measured with the bold face that RenderPins uses for them.
                    textWidest = FormatText(this.m_lstOutputs[j].Label, FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultBoldTypeFace);
                }
                if (textWidest.Width > dMaxOutputLabelWidth)
                {
                    dMaxOutputLabelWidth = textWidest.Width;
                }
            }
            // A base height of 96 units. For example, 4 inputs at factor 1 put the last pin at 36
            // + 3 × 24 = 108, which is over 96, so the height becomes 108 + 12 × m_dBlockScale.
            this.m_dHeight = 96.0 * zoomFactor;
            double dLastPinY = 0.0;
            for (int k = 0; k < this.m_lstInputs.Count; k++)
            {
                double inputPinYValue = this.GetInputPinYValue(k);
                if (inputPinYValue > dLastPinY)
                {
                    dLastPinY = inputPinYValue;
                }
            }
            for (int m = 0; m < this.m_lstOutputs.Count; m++)
            {
                double outputPinYValue = this.GetOutputPinYValue(m);
                if (outputPinYValue > dLastPinY)
                {
                    dLastPinY = outputPinYValue;
                }
            }
            if (dLastPinY > this.m_dHeight)
            {
                // The padding below the last pin uses this block's own m_dBlockScale, not the
                // canvas factor used for the pins.
                this.m_dHeight = dLastPinY + (12.0 * this.m_dBlockScale);
            }
            // Width is the two widest label columns plus 16 units of gap, never less than 96 ×
            // factor. For example, 40 + 50 + 16 = 106 gives 106; 30 + 30 + 16 = 76 gives 96.
            if (((dMaxInputLabelWidth + dMaxOutputLabelWidth) + 16.0) > (96.0 * zoomFactor))
            {
                this.m_dWidth = (dMaxInputLabelWidth + dMaxOutputLabelWidth) + 16.0;
            }
            else
            {
                this.m_dWidth = 96.0 * zoomFactor;
            }
            FormattedText title;
            FormattedText titleSecondLine;
            bool bTitleOnTwoLines;
            // A title split into two lines is drawn higher and closer together.
            this.ResizeToFitTitle(this.LongName, zoomFactor, out title, out titleSecondLine, out bTitleOnTwoLines);
            if (FunctionBlock.s_bShowBlocks)
            {
                this.RenderBlock(dc, dOffsetX, dOffsetY, this.m_dWidth, this.m_dHeight);
                if (bTitleOnTwoLines)
                {
                    // A two-line title starts slightly above the block's top edge, at −0.06 × line
                    // height, and the second line starts 0.7 line heights lower.
                    dc.DrawText(title, new Point(dOffsetX + (5.0 * zoomFactor), (dOffsetY - (title.Height * 0.06))));
                    dc.DrawText(titleSecondLine, new Point(dOffsetX + (5.0 * zoomFactor), dOffsetY + (title.Height * 0.7)));
                }
                else
                {
                    dc.DrawText(title, new Point(dOffsetX + (5.0 * zoomFactor), dOffsetY + (5.0 * zoomFactor)));
                }
            }
            // Runs even when blocks are hidden, so the pin child visuals used for hit testing
            // always exist. It needs m_dWidth from above, because output pins are placed at the
            // right edge.
            this.RenderPins(dc, visual, dOffsetX, dOffsetY);
            if (FunctionBlock.s_bShowBlocks)
            {
                this.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);
            }
            // Any positive highlight level draws the same outline; zero or negative draws none.
            if (iHighlight > 0)
            {
                this.RenderBlockHighlight(dc, dOffsetX, dOffsetY, this.m_dWidth, this.m_dHeight, FunctionBlock.s_penHighlight);
            }
        }

        /// <summary>
        /// Each pin gets its own child visual, which carries the block, the pin and its index, so
        /// the pin can be hit-tested on its own. Labels are drawn into the block's DrawingContext
        /// instead, so they belong to the block visual.
        /// </summary>
        internal override void RenderPins(DrawingContext dc, FunctionBlockVisual visual, double dOffsetX, double dOffsetY)
        {
            double zoomFactor = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            for (int i = 0; i < this.m_lstInputs.Count; i++)
            {
                // A new pin visual is created on every render. Cleanup of earlier children is not
                // done here.
                InputPinVisual child = new InputPinVisual(this, this.m_lstInputs[i], i);
                DrawingContext context = child.RenderOpen();
                try
                {
                    // An invisible hit area 27 × 12 units, reaching 9 units outside the left edge.
                    // It is wider than the drawn pin, so clicks near the pin still land on it.
                    context.DrawRectangle(FunctionBlock.s_brushTransparent, null, new Rect(dOffsetX - (((3.0 * zoomFactor) * 6.0) / 2.0), dOffsetY + this.GetInputPinYValue(i) - (6.0 * zoomFactor), 27.0 * zoomFactor, 12.0 * zoomFactor));
                    if (FunctionBlock.s_bShowPins)
                    {
                        // A 12 × 12 glow square sharing the hit area's left edge, with a 6 × 6
                        // black square just outside the block's left edge.
                        context.DrawRectangle(FunctionBlock.s_brushGlowBadPin, null, new Rect(dOffsetX - (((3.0 * zoomFactor) * 6.0) / 2.0), dOffsetY + this.GetInputPinYValue(i) - (6.0 * zoomFactor), 12.0 * zoomFactor, 12.0 * zoomFactor));
                        context.DrawRectangle(Brushes.Black, null, new Rect(dOffsetX - (6.0 * zoomFactor), (dOffsetY + this.GetInputPinYValue(i)) - ((6.0 * zoomFactor) / 2.0), 6.0 * zoomFactor, 6.0 * zoomFactor));
                    }
                }
                finally
                {
                    // The finally block closes the pin's drawing context even if drawing throws. A
                    // context left open leaves the visual's content unfinished.
                    if (context != null)
                    {
                        context.Close();
                    }
                }
                visual.Children.Add(child);
                FormattedText text = FormatText(this.m_lstInputs[i].Label, FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultBoldTypeFace);
                if (FunctionBlock.s_bShowBlocks)
                {
                    // Input labels start 2 units inside the left edge and are centred on the pin's
                    // Y.
                    dc.DrawText(text, new Point(dOffsetX + (2.0 * zoomFactor), (dOffsetY + this.GetInputPinYValue(i)) - (text.Height / 2.0)));
                }
            }
            for (int j = 0; j < this.m_lstOutputs.Count; j++)
            {
                FormattedText textLabel;
                string strAddress = "";
                OutputPinVisual child = new OutputPinVisual(this, this.m_lstOutputs[j], j);
                DrawingContext context = child.RenderOpen();
                try
                {
                    // The output hit area runs from 15 units inside the right edge to 9 units
                    // outside it.
                    context.DrawRectangle(FunctionBlock.s_brushTransparent, null, new Rect(dOffsetX + this.m_dWidth - (15.0 * zoomFactor), dOffsetY + this.GetOutputPinYValue(j) - (6.0 * zoomFactor), 24.0 * zoomFactor, 12.0 * zoomFactor));
                    if (FunctionBlock.s_bShowPins)
                    {
                        // The glow starts 3 units inside the right edge, and the black pin square
                        // sits just outside it.
                        context.DrawRectangle(FunctionBlock.s_brushGlowGoodPin, null, new Rect((dOffsetX + this.m_dWidth) - ((6.0 * zoomFactor) / 2.0), dOffsetY + this.GetOutputPinYValue(j) - (6.0 * zoomFactor), 12.0 * zoomFactor, 12.0 * zoomFactor));
                        context.DrawRectangle(Brushes.Black, null, new Rect(dOffsetX + this.m_dWidth, (dOffsetY + this.GetOutputPinYValue(j)) - ((6.0 * zoomFactor) / 2.0), 6.0 * zoomFactor, 6.0 * zoomFactor));
                    }
                }
                finally
                {
                    if (context != null)
                    {
                        context.Close();
                    }
                }
                visual.Children.Add(child);
                // A supplier output with array notation shows its label, or its own address when
                // the label is empty, and under that the address of the pin it resolves to.
                if (MainWindow.IsAppArrayRegisterNotationEnabled && (this.m_lstOutputs[j].HasPinMask(PinType.ReferenceSupplier) || this.m_lstOutputs[j].HasPinMask(PinType.ValueSupplier)))
                {
                    string strLabel = "";
                    if (this.m_lstOutputs[j].Label.Length > 0)
                    {
                        strLabel = this.m_lstOutputs[j].Label;
                    }
                    else
                    {
                        strLabel = this.m_lstOutputs[j].Address.ThreeTupleAddressFormattedForUI();
                    }
                    textLabel = FormatText(strLabel, FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultBoldTypeFace);
                    Pin pin = Program.GetDeferencedPin(this.m_lstOutputs[j]);
                    if (pin == null)
                    {
                        pin = this.m_lstOutputs[j];
                    }
                    strAddress = string.Format("{0}", pin.Address.ThreeTupleAddressFormattedForUI());
                }
                else
                {
                    textLabel = FormatText(this.m_lstOutputs[j].Label, FunctionBlock.s_dPinFontSize * zoomFactor, FunctionBlock.s_defaultBoldTypeFace);
                    strAddress = "";
                }
                // The address line is drawn at 80% of the pin font size. It is an empty string for
                // outputs that are not suppliers.
                FormattedText textAddress = FormatText(strAddress, (FunctionBlock.s_dPinFontSize * zoomFactor) * 0.8, FunctionBlock.s_defaultTypeFace);
                if (FunctionBlock.s_bShowBlocks)
                {
                    // Labels are right-aligned 2 units inside the right edge and centred on the
                    // pin's Y.
                    dc.DrawText(textLabel, new Point((dOffsetX + this.m_dWidth) - textLabel.Width - 2.0, (dOffsetY + this.GetOutputPinYValue(j)) - (textLabel.Height / 2.0)));
                    // The address line appears only when there is a real label. Otherwise the
                    // label slot already shows an address.
                    if (this.m_lstOutputs[j].Label.Length > 0)
                    {
                        dc.DrawText(textAddress, new Point((dOffsetX + this.m_dWidth) - textAddress.Width - 2.0, (dOffsetY + this.GetOutputPinYValue(j)) + (textLabel.Height / 3.5)));
                    }
                }
            }
        }

        /// <summary>
        /// Pins start 36 units down and are 24 apart, times the canvas block scale. For example,
        /// index 2 at scale 1.5 gives (36 + 48) × 1.5 = 126.
        /// </summary>
        protected override double GetInputPinYValue(int uiZeroBasedPinLocation)
        {
            double zoomFactor = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            return (36 + (uiZeroBasedPinLocation * 24)) * zoomFactor;
        }

        /// <summary>
        /// Same formula as for inputs, so input i and output i share a row.
        /// </summary>
        protected override double GetOutputPinYValue(int uiZeroBasedPinLocation)
        {
            double zoomFactor = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            return (36 + (uiZeroBasedPinLocation * 24)) * zoomFactor;
        }

        /// <summary>
        /// Only direct children are scaled. Whatever happens below that is up to each child's Scale
        /// method.
        /// </summary>
        public void ScaleBlocks(double dOldScale, double dNewScale)
        {
            foreach (FunctionBlock block in this.FunctionBlocks)
            {
                block.Scale(dOldScale, dNewScale);
            }
        }

        /// <summary>
        /// Returns a copy, so callers can change it without touching the selection.
        /// </summary>
        public List<FunctionBlock> GetSelectedFunctionBlocks()
        {
            return new List<FunctionBlock>(this.m_listSelectedFunctionBlocks);
        }

        public int GetSelectedFunctionBlockCount()
        {
            return this.m_listSelectedFunctionBlocks.Count;
        }

        /// <summary>
        /// Replaces the selection with one block, or clears it when block is null. The previous
        /// selection is passed as the deselected list, and the event fires in both cases.
        /// </summary>
        public void SelectBlock(FunctionBlock block)
        {
            List<FunctionBlock> listDeselect = new List<FunctionBlock>(this.m_listSelectedFunctionBlocks);
            this.m_listSelectedFunctionBlocks.Clear();
            if (block != null)
            {
                this.m_listSelectedFunctionBlocks.Add(block);
                // With either Shift key held, every connector that has an endpoint on the selected
                // block joins the selection.
                if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                {
                    foreach (FunctionBlock child in this.FunctionBlocks)
                    {
                        if (child is Connector)
                        {
                            Connector connector = child as Connector;
                            if (((connector.Endpoint1 != null) && (connector.Endpoint1.FunctionBlock == block)) || ((connector.Endpoint2 != null) && (connector.Endpoint2.FunctionBlock == block)))
                            {
                                this.m_listSelectedFunctionBlocks.Add(connector);
                            }
                        }
                    }
                }
            }
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(listDeselect, new List<FunctionBlock>(this.m_listSelectedFunctionBlocks));
            }
        }

        /// <summary>
        /// A null list changes nothing and raises no event. Otherwise the selection becomes a copy
        /// of the list, entries in the list's order.
        /// </summary>
        public void SelectBlocks(List<FunctionBlock> list)
        {
            if (list != null)
            {
                List<FunctionBlock> listDeselect = new List<FunctionBlock>(this.m_listSelectedFunctionBlocks);
                this.m_listSelectedFunctionBlocks.Clear();
                foreach (FunctionBlock block in list)
                {
                    this.m_listSelectedFunctionBlocks.Add(block);
                }
                if (this.SelectionChanged != null)
                {
                    this.SelectionChanged(listDeselect, new List<FunctionBlock>(this.m_listSelectedFunctionBlocks));
                }
            }
        }

        /// <summary>
        /// Appends without clearing or checking for duplicates. The event gets null as its deselect
        /// list, so handlers must accept null there.
        /// </summary>
        public void AddBlockToSelection(FunctionBlock block)
        {
            if (block != null)
            {
                List<FunctionBlock> listSelect = new List<FunctionBlock>();
                this.m_listSelectedFunctionBlocks.Add(block);
                listSelect.Add(block);
                if (this.SelectionChanged != null)
                {
                    this.SelectionChanged(null, listSelect);
                }
            }
        }

        /// <summary>
        /// Entries are added as given; nulls and duplicates are not filtered. A null list does
        /// nothing and raises no event.
        /// </summary>
        public void AddBlocksToSelection(List<FunctionBlock> list)
        {
            if (list != null)
            {
                List<FunctionBlock> listSelect = new List<FunctionBlock>();
                foreach (FunctionBlock block in list)
                {
                    this.m_listSelectedFunctionBlocks.Add(block);
                    listSelect.Add(block);
                }
                if (this.SelectionChanged != null)
                {
                    this.SelectionChanged(null, listSelect);
                }
            }
        }

        /// <summary>
        /// Removes the first matching entry. The event fires even for a null block or one that was
        /// not selected, with null as its select list.
        /// </summary>
        public void RemoveBlockFromSelection(FunctionBlock block)
        {
            List<FunctionBlock> listDeselect = new List<FunctionBlock>();
            if (block != null)
            {
                this.m_listSelectedFunctionBlocks.Remove(block);
                listDeselect.Add(block);
            }
            if (this.SelectionChanged != null)
            {
                this.SelectionChanged(listDeselect, null);
            }
        }

        /// <summary>
        /// Compares entries to the block with ==, not with the overridden Equals.
        /// </summary>
        public bool IsSelected(FunctionBlock block)
        {
            bool bSelected = false;
            foreach (FunctionBlock selected in this.m_listSelectedFunctionBlocks)
            {
                if (block == selected)
                {
                    bSelected = true;
                    break;
                }
            }
            return bSelected;
        }

        /// <summary>
        /// Returns the earliest selected block that is not a connector, or null when the selection
        /// is empty or holds only connectors.
        /// </summary>
        public FunctionBlock GetFirstSelectedNonConnector()
        {
            FunctionBlock block = null;
            foreach (FunctionBlock selected in this.m_listSelectedFunctionBlocks)
            {
                if (!(selected is Connector))
                {
                    block = selected;
                    break;
                }
            }
            return block;
        }

        /// <summary>
        /// Only appends. Unlike the overloads below, it does not set the parent, stamp numbers,
        /// pick a name, register interface pins or raise FunctionBlockAdded.
        /// </summary>
        public void AddFunctionBlock(FunctionBlock block)
        {
            this.FunctionBlocks.Add(block);
        }

        /// <summary>
        /// Gives a block a register number for its type. In each branch the number is the lowest
        /// non-negative value missing from a sorted list of numbers in use. For example, [0, 1, 1,
        /// 2, 4] gives 3 and [1, 2] gives 0. The mode of this container's AssignedProgram, not
        /// prog's, picks which list is used. prog is dereferenced whenever the type is not yet
        /// cached or the branch scans the tree.
        /// </summary>
        protected void RecalculateRegister(Program prog, FunctionBlock block)
        {
            List<int> lstUsedRegisters = new List<int>();
            // The first block of a type fills the cache from the whole program tree. Later calls
            // reuse it.
            if (!this.m_dictUsedRegisters.ContainsKey(block.Type))
            {
                lstUsedRegisters = this.GetRegistersInUseByFBType(prog.ComplexFunctionBlock, block.Type);
                lstUsedRegisters.Sort();
                this.m_dictUsedRegisters.Add(block.Type, lstUsedRegisters);
            }
            eOperationalModes assignedProgram = this.AssignedProgram.OperationalMode;
            // Optimize mode, or a block not yet on the device, always searches the live tree and
            // ignores the cache. This can reuse a number that the cache still holds.
            if ((assignedProgram == eOperationalModes.Optimize) || !block.IsUploadedToDevice())
            {
                lstUsedRegisters = this.GetRegistersInUseByFBType(prog.ComplexFunctionBlock, block.Type);
                lstUsedRegisters.Sort();
                int iFree = 0;
                // The gap search works only on a sorted list: each value equal to the running
                // candidate moves the candidate up, and duplicates or negative values are skipped.
                foreach (int iUsed in lstUsedRegisters)
                {
                    if (iUsed == iFree)
                    {
                        iFree++;
                    }
                }
                block.Register = iFree;
                // The cache keeps one entry for the number, so a number already present is not
                // added twice.
                if (!this.m_dictUsedRegisters[block.Type].Contains(block.Register))
                {
                    this.m_dictUsedRegisters[block.Type].Add(block.Register);
                }
            }
            else if (assignedProgram == eOperationalModes.Preserve)
            {
                this.m_dictUsedRegisters[block.Type].Sort();
                int iFree = 0;
                foreach (int iUsed in this.m_dictUsedRegisters[block.Type])
                {
                    if (iUsed == iFree)
                    {
                        iFree++;
                    }
                }
                block.Register = iFree;
                this.m_dictUsedRegisters[block.Type].Add(block.Register);
            }
            else if (assignedProgram == eOperationalModes.Prompt)
            {
                lstUsedRegisters = this.GetRegistersInUseByFBType(prog.ComplexFunctionBlock, block.Type);
                lstUsedRegisters.Sort();
                int iFree = 0;
                foreach (int iUsed in lstUsedRegisters)
                {
                    if (iUsed == iFree)
                    {
                        iFree++;
                    }
                }
                if (this.m_dictUsedRegisters[block.Type].Contains(iFree))
                {
                    RegisterPromptWindow window = new RegisterPromptWindow(block.Type, iFree);
                    bool? bAccepted = window.ShowDialog();
                    if (bAccepted == true)
                    {
                        // An accepted number is already in the cache, so nothing is added.
                        block.Register = iFree;
                    }
                    else
                    {
                        // A declined number is replaced by the lowest gap in the cache, which is
                        // then recorded.
                        iFree = 0;
                        this.m_dictUsedRegisters[block.Type].Sort();
                        foreach (int iUsed in this.m_dictUsedRegisters[block.Type])
                        {
                            if (iUsed == iFree)
                            {
                                iFree++;
                            }
                        }
                        block.Register = iFree;
                        this.m_dictUsedRegisters[block.Type].Add(block.Register);
                    }
                }
                else
                {
                    // Any other mode value leaves block.Register as it was.
                    block.Register = iFree;
                    this.m_dictUsedRegisters[block.Type].Add(block.Register);
                }
            }
        }

        /// <summary>
        /// Stamps the program's instance on every pin address of one block. Instances outside
        /// 0..255 are skipped because they are stored as a byte, and external locations keep the
        /// instance they were given.
        /// </summary>
        protected void RecalculateInstance(Program prog, FunctionBlock block)
        {
            if (((prog != null) && (block != null) && !(block is ExternalLocationFunctionBlock)) && ((prog.Instance >= 0) && (prog.Instance <= 0xff)))
            {
                List<Pin> pinList = block.GetPinList(true);
                foreach (Pin pin in pinList)
                {
                    if (pin.Address != null)
                    {
                        // The cast is safe because the guard above limits the instance to 0..255.
                        pin.Address.Instance = (byte)prog.Instance;
                        pin.Address.InstanceSetByDevice = true;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the instance recursively. For a nested complex block only its children's pins
        /// are touched, not the pins it exposes itself, and external locations keep the instance
        /// they were given. Values outside 0..255 change nothing.
        /// </summary>
        public void SetAllInstances(int iInstance)
        {
            if ((iInstance >= 0) && (iInstance <= 0xff))
            {
                foreach (FunctionBlock block in this.FunctionBlocks)
                {
                    if (block is ComplexFunctionBlock)
                    {
                        (block as ComplexFunctionBlock).SetAllInstances(iInstance);
                    }
                    else if (!(block is ExternalLocationFunctionBlock))
                    {
                        List<Pin> pinList = block.GetPinList(true);
                        foreach (Pin pin in pinList)
                        {
                            if (pin.Address != null)
                            {
                                pin.Address.Instance = (byte)iInstance;
                                pin.Address.InstanceSetByDevice = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same as the four-argument overload with register recalculation on.
        /// </summary>
        public void AddFunctionBlock(Program prog, FunctionBlock block, NamingStrategy ns)
        {
            this.AddFunctionBlock(prog, block, ns, true);
        }

        /// <summary>
        /// Adds a child fully. It marks the program modified, sets the parent, optionally stamps
        /// instance and register numbers, picks a unique name, adds the child to the list,
        /// registers any interface pin and raises FunctionBlockAdded.
        /// </summary>
        public void AddFunctionBlock(Program prog, FunctionBlock block, NamingStrategy ns, bool bRecalculateRegisterValues)
        {
            if (prog != null)
            {
                prog.Modified = true;
            }
            block.Parent = this;
            if (bRecalculateRegisterValues)
            {
                // For a nested container, only its direct children get new numbers, not the
                // container itself.
                if (block is ComplexFunctionBlock)
                {
                    ComplexFunctionBlock cfb = block as ComplexFunctionBlock;
                    if (cfb.FunctionBlocks != null)
                    {
                        foreach (FunctionBlock child in (block as ComplexFunctionBlock).FunctionBlocks)
                        {
                            this.RecalculateInstance(prog, child);
                            this.RecalculateRegister(prog, child);
                        }
                    }
                }
                else
                {
                    this.RecalculateInstance(prog, block);
                    this.RecalculateRegister(prog, block);
                }
            }
            // The name is chosen before the block is added, so the block cannot clash with itself.
            // A nested container's Name setter also passes the value through EnsureUniqueName.
            block.Name = GenerateUniqueName(this, block, block.Name, ns);
            this.FunctionBlocks.Add(block);
            // Interface children hand their pin to this container, so the pin belongs to this
            // block on the outside. Pins are appended, so their index is the order in which they
            // were added.
            if (block is ComplexValueInput)
            {
                ComplexValueInput valueInput = block as ComplexValueInput;
                valueInput.ComplexInputPin.FunctionBlock = this;
                this.m_lstInputs.Add(valueInput.ComplexInputPin);
            }
            else if (block is ComplexReferenceInput)
            {
                ComplexReferenceInput referenceInput = block as ComplexReferenceInput;
                referenceInput.ComplexInputPin.FunctionBlock = this;
                this.m_lstInputs.Add(referenceInput.ComplexInputPin);
            }
            else if (block is ComplexValueOutput)
            {
                ComplexValueOutput valueOutput = block as ComplexValueOutput;
                valueOutput.ComplexOutputPin.FunctionBlock = this;
                this.m_lstOutputs.Add(valueOutput.ComplexOutputPin);
            }
            else if (block is ComplexReferenceOutput)
            {
                ComplexReferenceOutput referenceOutput = block as ComplexReferenceOutput;
                referenceOutput.ComplexOutputPin.FunctionBlock = this;
                this.m_lstOutputs.Add(referenceOutput.ComplexOutputPin);
            }
            if (this.FunctionBlockAdded != null)
            {
                this.FunctionBlockAdded(block);
            }
        }

        /// <summary>
        /// Load-time attach. Every child in FunctionBlocks goes through these steps, not only the
        /// new ones. First pin assignments and connector endpoints are resolved, and interface pins
        /// are rebuilt. Then all loaded connectors are removed and recreated from the pin
        /// assignments, reusing a loaded connector when its endpoints match.
        /// </summary>
        public void AddFunctionBlocks(List<FunctionBlock> blocks)
        {
            List<Connector> lstLoadedConnectors = new List<Connector>();
            foreach (FunctionBlock block in blocks)
            {
                block.Parent = this;
            }
            // The blocks are added before resolving, so pins can find sources among all the new
            // blocks.
            this.FunctionBlocks.AddRange(blocks);
            foreach (FunctionBlock child in this.FunctionBlocks)
            {
                List<Pin> pinList = child.GetPinList(false);
                foreach (Pin pin in pinList)
                {
                    pin.ResolveAssignment(this);
                }
                if (child is Connector)
                {
                    Connector connector = child as Connector;
                    lstLoadedConnectors.Add(connector);
                    connector.ResolveEndpoints();
                }
                if (child is ComplexValueInput)
                {
                    ComplexValueInput valueInput = child as ComplexValueInput;
                    if (valueInput.ComplexInputPin == null)
                    {
                        // Pins missing from the archive are created by type: value input as
                        // ValueConsumer, reference input as ReferenceSupplier, reference output as
                        // ReferenceConsumer. The child's name becomes the label, which is how
                        // DeleteFunctionBlock and GetComplexValueFromPin find the pin again.
                        valueInput.ComplexInputPin = new Pin(this, PinType.ValueConsumer, child.Name);
                    }
                    valueInput.ComplexInputPin.FunctionBlock = this;
                    this.m_lstInputs.Add(valueInput.ComplexInputPin);
                    continue;
                }
                if (child is ComplexReferenceInput)
                {
                    ComplexReferenceInput referenceInput = child as ComplexReferenceInput;
                    if (referenceInput.ComplexInputPin == null)
                    {
                        referenceInput.ComplexInputPin = new Pin(this, PinType.ReferenceSupplier, child.Name);
                    }
                    referenceInput.ComplexInputPin.FunctionBlock = this;
                    this.m_lstInputs.Add(referenceInput.ComplexInputPin);
                    continue;
                }
                if (child is ComplexValueOutput)
                {
                    ComplexValueOutput valueOutput = child as ComplexValueOutput;
                    // A value output always gets a new ValueSupplier pin, even if it already has
                    // one, unlike the other three kinds.
                    Pin outputPin = new Pin(this, PinType.ValueSupplier, child.Name);
                    valueOutput.ComplexOutputPin = outputPin;
                    this.m_lstOutputs.Add(outputPin);
                    continue;
                }
                if (child is ComplexReferenceOutput)
                {
                    ComplexReferenceOutput referenceOutput = child as ComplexReferenceOutput;
                    if (referenceOutput.ComplexOutputPin == null)
                    {
                        referenceOutput.ComplexOutputPin = new Pin(this, PinType.ReferenceConsumer, child.Name);
                    }
                    else
                    {
                        referenceOutput.ComplexOutputPin.FunctionBlock = this;
                    }
                    this.m_lstOutputs.Add(referenceOutput.ComplexOutputPin);
                }
            }
            List<Connector> lstUnresolved = new List<Connector>();
            Dictionary<string, Connector> dictResolved = new Dictionary<string, Connector>();
            foreach (Connector connector in lstLoadedConnectors)
            {
                if ((connector.Endpoint1 == null) || (connector.Endpoint2 == null))
                {
                    lstUnresolved.Add(connector);
                }
                else
                {
                    // The key is source full name plus target full name. Two loaded connectors
                    // with the same pair make Dictionary.Add throw.
                    dictResolved.Add(connector.Endpoint1.ToFullName() + connector.Endpoint2.ToFullName(), connector);
                }
            }
            // Every loaded connector is removed now. Resolved ones come back below only if a pin
            // assignment still refers to them.
            foreach (Connector connector in lstLoadedConnectors)
            {
                this.FunctionBlocks.Remove(connector);
            }
            List<FunctionBlock> lstConnectors = new List<FunctionBlock>();
            int iConnector = 0;
            foreach (FunctionBlock child in this.FunctionBlocks)
            {
                List<Pin> lstPins = child.GetPinList(true);
                foreach (Pin pin in lstPins)
                {
                    // Only visible pins with an assignment count. On a consumer pin the assignment
                    // produces a connector; on any other pin type it is cleared.
                    if ((pin.Assignment != null) && pin.IsVisible(child))
                    {
                        if ((pin.Assignment != null) && ((pin.PinType == PinType.ValueConsumer) || (pin.PinType == PinType.ReferenceConsumer)))
                        {
                            Connector connector;
                            // The key is built in source-then-target order, to match the keys made
                            // from Endpoint1 and Endpoint2 above. For an input pin the assigned
                            // pin is the source; otherwise this pin is.
                            if (pin.IsInputPin())
                            {
                                string strKey = pin.Assignment.ToFullName() + pin.ToFullName();
                                if (dictResolved.ContainsKey(strKey))
                                {
                                    connector = dictResolved[strKey];
                                }
                                else
                                {
                                    connector = new Connector();
                                    connector.Parent = this;
                                    connector.Endpoint1 = pin.Assignment;
                                    connector.Endpoint2 = pin;
                                }
                                // Connectors are renamed Connector0, Connector1 and so on in
                                // rebuild order, whatever names they were loaded with.
                                connector.Name = string.Format("Connector{0}", iConnector++);
                            }
                            else
                            {
                                string strKey = pin.ToFullName() + pin.Assignment.ToFullName();
                                if (dictResolved.ContainsKey(strKey))
                                {
                                    connector = dictResolved[strKey];
                                }
                                else
                                {
                                    connector = new Connector();
                                    connector.Parent = this;
                                    connector.Endpoint1 = pin;
                                    connector.Endpoint2 = pin.Assignment;
                                }
                                connector.Name = string.Format("Connector{0}", iConnector++);
                            }
                            connector.Route(MainWindow.Window.CurrentProgramControl.Canvas.Plane, true);
                            lstConnectors.Add(connector);
                        }
                        else
                        {
                            pin.Assignment = null;
                        }
                    }
                }
                child.GetOutputs(true);
            }
            // Connectors with a missing endpoint are kept and numbered after the rebuilt ones.
            foreach (Connector connector in lstUnresolved)
            {
                connector.Name = string.Format("Connector{0}", iConnector++);
                connector.Parent = this;
                connector.Route(MainWindow.Window.CurrentProgramControl.Canvas.Plane, true);
                lstConnectors.Add(connector);
            }
            // Connectors are added last, so they come after every block in z-order.
            foreach (FunctionBlock connector in lstConnectors)
            {
                this.FunctionBlocks.Add(connector);
            }
        }

        /// <summary>
        /// Same as the full overload with all clean-up flags on.
        /// </summary>
        public void DeleteFunctionBlock(Program prog, FunctionBlock block)
        {
            this.DeleteFunctionBlock(prog, block, true, true);
        }

        public void DeleteFunctionBlock(Program prog, FunctionBlock block, bool bDeleteAttachedConnectors, bool bNullReferencesToDeletedBlock)
        {
            this.DeleteFunctionBlock(prog, block, bDeleteAttachedConnectors, bNullReferencesToDeletedBlock, true);
        }

        /// <summary>
        /// Finds what to remove while iterating and removes it afterwards, because changing
        /// FunctionBlocks during the foreach would break the enumeration. Even if the block is not
        /// a child, references to it are still cleared and attached connectors are still removed.
        /// </summary>
        public void DeleteFunctionBlock(Program prog, FunctionBlock block, bool bDeleteAttachedConnectors, bool bNullReferencesToDeletedBlock, bool bCleanupConnectorReferences)
        {
            if (block != null)
            {
                if (prog != null)
                {
                    prog.Modified = true;
                }
                List<FunctionBlock> lstToRemove = new List<FunctionBlock>();
                List<Pin> lstPins = null;
                foreach (FunctionBlock child in this.FunctionBlocks)
                {
                    if (child == block)
                    {
                        // An interface child's pin is found by label matching the child's name,
                        // and only the first match is removed.
                        if ((block is ComplexValueInput) || (block is ComplexReferenceInput))
                        {
                            foreach (Pin pin in this.m_lstInputs)
                            {
                                if (pin.Label == block.Name)
                                {
                                    this.m_lstInputs.Remove(pin);
                                    // The break stops the loop right after the removal, before the
                                    // changed list is enumerated again.
                                    break;
                                }
                            }
                        }
                        else if ((block is ComplexValueOutput) || (block is ComplexReferenceOutput))
                        {
                            foreach (Pin pin in this.m_lstOutputs)
                            {
                                if (pin.Label == block.Name)
                                {
                                    this.m_lstOutputs.Remove(pin);
                                    break;
                                }
                            }
                        }
                        else if ((block is Connector) && bCleanupConnectorReferences)
                        {
                            Connector connector = block as Connector;
                            if (connector.Endpoint1 != null)
                            {
                                connector.Endpoint1.ClearConsumerPinAssignment();
                            }
                            if (connector.Endpoint2 != null)
                            {
                                connector.Endpoint2.ClearConsumerPinAssignment();
                            }
                        }
                        lstToRemove.Add(child);
                        continue;
                    }
                    if (!(child is Connector))
                    {
                        if (bNullReferencesToDeletedBlock)
                        {
                            lstPins = child.GetPinList(false);
                            FunctionBlock assignedFunctionBlockNEW = null;
                            foreach (Pin pin in lstPins)
                            {
                                // Any pin on another block that is fed by the deleted block loses
                                // its assignment.
                                assignedFunctionBlockNEW = pin.GetAssignedFunctionBlockNEW();
                                if (assignedFunctionBlockNEW == block)
                                {
                                    pin.Assignment = null;
                                }
                            }
                        }
                    }
                    else if (bDeleteAttachedConnectors)
                    {
                        Connector connector = child as Connector;
                        if (((connector.Endpoint1 != null) && (connector.Endpoint1.FunctionBlock == block)) || ((connector.Endpoint2 != null) && (connector.Endpoint2.FunctionBlock == block)))
                        {
                            lstToRemove.Add(connector);
                        }
                    }
                }
                // Each removal also takes the block out of the selection and then raises
                // FunctionBlockDeleted, in that order.
                foreach (FunctionBlock removed in lstToRemove)
                {
                    this.FunctionBlocks.Remove(removed);
                    this.RemoveBlockFromSelection(removed);
                    if (this.FunctionBlockDeleted != null)
                    {
                        this.FunctionBlockDeleted(removed);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first occurrence, then appends. A block not in the list is still appended,
        /// so this adds it.
        /// </summary>
        public void BringFunctionBlockToFront(FunctionBlock block)
        {
            if (block != null)
            {
                for (int i = 0; i < this.FunctionBlocks.Count; i++)
                {
                    if (this.FunctionBlocks[i] == block)
                    {
                        this.FunctionBlocks.RemoveAt(i);
                        break;
                    }
                }
                this.FunctionBlocks.Add(block);
            }
        }

        /// <summary>
        /// Removes the first occurrence, then inserts at index 0. A block not in the list is
        /// inserted as well.
        /// </summary>
        public void SendFunctionBlockToBack(FunctionBlock block)
        {
            if (block != null)
            {
                for (int i = 0; i < this.FunctionBlocks.Count; i++)
                {
                    if (this.FunctionBlocks[i] == block)
                    {
                        this.FunctionBlocks.RemoveAt(i);
                        break;
                    }
                }
                this.FunctionBlocks.Insert(0, block);
            }
        }

        /// <summary>
        /// Renames blocks in the list until no two share a name; blocks are checked in list order.
        /// A trailing _number is bumped: "Gain_2" clashing becomes "Gain_3". Other names get _1:
        /// "Add" becomes "Add_1", and "A_b" becomes "A_b_1". With two blocks named "Add", the first
        /// becomes "Add_1" and the second keeps "Add".
        /// </summary>
        public static void EnforceUniqueNames(List<FunctionBlock> lstBlocks, NamingStrategy ns)
        {
            if (lstBlocks != null)
            {
                // Any strategy except UseNameGiven renames.
                if (ns != NamingStrategy.UseNameGiven)
                {
                    foreach (FunctionBlock toChange in lstBlocks)
                    {
                        bool bClash = true;
                        string strName = toChange.Name;
                        string strBase = strName;
                        int iSuffix = 1;
                        string newValue = string.Empty;
                        while (bClash)
                        {
                            bClash = false;
                            // Renames made earlier in the outer loop are already visible here.
                            foreach (FunctionBlock fb in lstBlocks)
                            {
                                if ((fb.Name == strName) && (fb != toChange))
                                {
                                    // Only the last underscore part is checked for a number. The
                                    // parts before it are joined back with underscores, so "A_b_4"
                                    // becomes base "A_b" with suffix 5.
                                    string[] strArray = strName.Split(new char[] { '_' });
                                    if (strArray.Length > 1)
                                    {
                                        int iLast = 0;
                                        if (int.TryParse(strArray[strArray.Length - 1], out iLast))
                                        {
                                            iSuffix = iLast + 1;
                                            strBase = strArray[0];
                                            for (int i = 1; i < (strArray.Length - 1); i++)
                                            {
                                                strBase = string.Format("{0}_{1}", strBase, strArray[i]);
                                            }
                                        }
                                    }
                                    newValue = string.Format("_{0}", iSuffix);
                                    strName = string.Format("{0}{1}", strBase, newValue);
                                    iSuffix++;
                                    bClash = true;
                                }
                            }
                        }
                        toChange.Name = strName;
                    }
                }
            }
        }

        /// <summary>
        /// Returns a name that no other child of cfb uses, with the same suffix rules as
        /// EnforceUniqueNames. It returns the proposed name unchanged for UseNameGiven, and an
        /// empty string when cfb, block or cfb's list is null.
        /// </summary>
        public static string GenerateUniqueName(ComplexFunctionBlock cfb, FunctionBlock block, string strProposedName, NamingStrategy ns)
        {
            string strResult;
            if ((cfb != null) && (block != null) && (cfb.FunctionBlocks != null))
            {
                if (ns == NamingStrategy.UseNameGiven)
                {
                    return strProposedName;
                }
                bool bClash = true;
                string name = strProposedName;
                int iSuffix = 1;
                string newValue = string.Empty;
                while (bClash)
                {
                    bClash = false;
                    // The clash loop starts over after each rename, until a full pass finds no
                    // clash.
                    foreach (FunctionBlock fb in cfb.FunctionBlocks)
                    {
                        if ((fb.Name == name) && (fb != block))
                        {
                            string[] strArray = name.Split(new char[] { '_' });
                            if (strArray.Length > 1)
                            {
                                int iLast = 0;
                                if (int.TryParse(strArray[strArray.Length - 1], out iLast))
                                {
                                    iSuffix = iLast + 1;
                                    // The base name is reused: it is replaced by the name without
                                    // its numeric suffix, so later tries build on that.
                                    strProposedName = strArray[0];
                                    for (int i = 1; i < (strArray.Length - 1); i++)
                                    {
                                        strProposedName = string.Format("{0}_{1}", strProposedName, strArray[i]);
                                    }
                                }
                            }
                            newValue = string.Format("_{0}", iSuffix);
                            name = string.Format("{0}{1}", strProposedName, newValue);
                            iSuffix++;
                            bClash = true;
                        }
                    }
                }
                strResult = name;
            }
            else
            {
                strResult = string.Empty;
            }
            return strResult;
        }

        /// <summary>
        /// Returns the first child with an exact, case-sensitive name match, or null. Any exception
        /// while iterating is written to the console, and null is returned.
        /// </summary>
        public FunctionBlock GetFunctionBlock(string strFunctionBlockName)
        {
            try
            {
                foreach (FunctionBlock block in this.FunctionBlocks)
                {
                    if (block.Name == strFunctionBlockName)
                    {
                        return block;
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception while trying to get block instance by name: {0}", exception.ToString());
            }
            return null;
        }

        /// <summary>
        /// Direct children only; connectors inside nested containers are not included.
        /// </summary>
        public List<Connector> GetConnectors()
        {
            List<Connector> lstConnectors = new List<Connector>();
            foreach (FunctionBlock block in this.FunctionBlocks)
            {
                if (block is Connector)
                {
                    lstConnectors.Add(block as Connector);
                }
            }
            return lstConnectors;
        }

        /// <summary>
        /// Returns an empty list unless the target's parent is this container. A connector matches
        /// when either endpoint is on the target.
        /// </summary>
        public List<Connector> GetConnectorsConnectedToFunctionBlock(FunctionBlock blockTarget)
        {
            List<Connector> lstConnectors = new List<Connector>();
            if (blockTarget.Parent == this)
            {
                List<Connector> lstAll = this.GetConnectors();
                foreach (Connector connector in lstAll)
                {
                    if (((connector.Endpoint1 != null) && (connector.Endpoint1.FunctionBlock == blockTarget)) || ((connector.Endpoint2 != null) && (connector.Endpoint2.FunctionBlock == blockTarget)))
                    {
                        lstConnectors.Add(connector);
                    }
                }
            }
            return lstConnectors;
        }

        /// <summary>
        /// Returns the text after the first colon: "Fb:Pin" gives "Pin", and "A:B:C" gives "B:C".
        /// It returns an empty string when there is no colon or the colon is the first character.
        /// </summary>
        public string GetPinNameFromAddress(string strColonSeparatedAddress)
        {
            string str = "";
            int index = strColonSeparatedAddress.IndexOf(':');
            if (index > 0)
            {
                str = strColonSeparatedAddress.Substring(index + 1);
            }
            return str;
        }

        /// <summary>
        /// Returns the text before the first colon, or the whole string when there is no colon or
        /// the colon comes first, so ":X" comes back unchanged.
        /// </summary>
        public string GetFunctionBlockNameFromAddress(string strColonSeparatedAddress)
        {
            string str = strColonSeparatedAddress;
            int index = strColonSeparatedAddress.IndexOf(':');
            if (index > 0)
            {
                str = strColonSeparatedAddress.Substring(0, index);
            }
            return str;
        }

        public FunctionBlock GetFunctionBlockFromAddress(string strColonSeparatedAddress)
        {
            return this.GetFunctionBlock(this.GetFunctionBlockNameFromAddress(strColonSeparatedAddress));
        }

        /// <summary>
        /// Flattens the outputs of direct children into one list, skipping this container in case
        /// it appears in its own list.
        /// </summary>
        public List<Pin> GetAvailableChildOutputs()
        {
            IEnumerable<Pin> enumerable = (from fbs in FunctionBlocks.AsEnumerable<FunctionBlock>()
                                           where !(fbs == this)
                                           select fbs).SelectMany(fbs => fbs.GetOutputs(false).AsEnumerable<Pin>(), (fbs, outputs) => outputs);
            return enumerable.ToList<Pin>();
        }

        public List<Pin> GetAvailableChildInputs()
        {
            IEnumerable<Pin> enumerable = (from fbs in FunctionBlocks.AsEnumerable<FunctionBlock>()
                                           where !(fbs == this)
                                           select fbs).SelectMany(fbs => fbs.GetInputs(false).AsEnumerable<Pin>(), (fbs, inputs) => inputs);
            return enumerable.ToList<Pin>();
        }

        public List<Pin> GetAvailableChildPeriodicOutputs()
        {
            IEnumerable<Pin> enumerable = (from fbs in FunctionBlocks.AsEnumerable<FunctionBlock>()
                                           where !(fbs == this)
                                           select fbs).SelectMany(fbs => fbs.GetPeriodicOutputPins().AsEnumerable<Pin>(), (fbs, pops) => pops);
            return enumerable.ToList<Pin>();
        }

        /// <summary>
        /// The exact-type test drops plain nested containers but keeps any subclass of
        /// ComplexFunctionBlock.
        /// </summary>
        public List<FunctionBlock> GetAvailableFunctionBlocks()
        {
            IEnumerable<FunctionBlock> enumerable = from fbs in FunctionBlocks.AsEnumerable<FunctionBlock>()
                                                    where fbs.GetType() != typeof(ComplexFunctionBlock)
                                                    select fbs;
            return enumerable.ToList<FunctionBlock>();
        }

        /// <summary>
        /// Recursively adds leaf blocks to lstFBs and returns that same list. Nested containers are
        /// walked but not added.
        /// </summary>
        public static List<FunctionBlock> GetAllFunctionBlocks(ComplexFunctionBlock cfbInitial, List<FunctionBlock> lstFBs)
        {
            foreach (FunctionBlock block in cfbInitial.FunctionBlocks)
            {
                if (block is ComplexFunctionBlock)
                {
                    GetAllFunctionBlocks((ComplexFunctionBlock)block, lstFBs);
                }
                else
                {
                    lstFBs.Add(block);
                }
            }
            return lstFBs;
        }

        /// <summary>
        /// Tries the input lookup first. An input that fails the filter falls through to the output
        /// lookup. PinType.None accepts any pin.
        /// </summary>
        public Pin GetPin(string strColonSeparatedFBName, PinType pinTypeFilter)
        {
            Pin inputPin = this.GetInputPin(strColonSeparatedFBName);
            if (inputPin != null)
            {
                if ((pinTypeFilter == PinType.None) || inputPin.HasPinMask(pinTypeFilter))
                {
                    return inputPin;
                }
            }
            Pin outputPin = this.GetOutputPin(strColonSeparatedFBName);
            if (outputPin != null)
            {
                if ((pinTypeFilter == PinType.None) || outputPin.HasPinMask(pinTypeFilter))
                {
                    return outputPin;
                }
            }
            return null;
        }

        /// <summary>
        /// "Fb:Pin" finds the pin by name on that child and then tries "Src", "T" or "S" for
        /// "Source", "Trigger" or "Select". A bare "Fb" gives the single input of the child kinds
        /// listed below. Three or more parts give null.
        /// </summary>
        public Pin GetInputPin(string strColonSeparatedFBName)
        {
            Pin pinByName = null;
            if (!string.IsNullOrEmpty(strColonSeparatedFBName))
            {
                string[] strArray = strColonSeparatedFBName.Split(new char[] { ':' });
                if (strArray.Length == 2)
                {
                    FunctionBlock functionBlock = this.GetFunctionBlock(strArray[0]);
                    if (functionBlock != null)
                    {
                        pinByName = functionBlock.GetPinByName(strArray[1]);
                        if (pinByName == null)
                        {
                            if (strArray[1] == "Source")
                            {
                                pinByName = functionBlock.GetPinByName("Src");
                            }
                            else if (strArray[1] == "Trigger")
                            {
                                pinByName = functionBlock.GetPinByName("T");
                            }
                            else if (strArray[1] == "Select")
                            {
                                pinByName = functionBlock.GetPinByName("S");
                            }
                        }
                    }
                }
                else if (strArray.Length == 1)
                {
                    FunctionBlock functionBlock2 = this.GetFunctionBlock(strArray[0]);
                    if (functionBlock2 is ExternalLocationFunctionBlock)
                    {
                        pinByName = (functionBlock2 as ExternalLocationFunctionBlock).Input;
                    }
                    else if (functionBlock2 is VariableFunctionBlock)
                    {
                        pinByName = (functionBlock2 as VariableFunctionBlock).Input;
                    }
                    else if (functionBlock2 is ComplexValueInput)
                    {
                        pinByName = (functionBlock2 as ComplexValueInput).ComplexInputPin;
                    }
                    else if (functionBlock2 is ComplexReferenceInput)
                    {
                        pinByName = (functionBlock2 as ComplexReferenceInput).ComplexInputPin;
                    }
                    else if (functionBlock2 is ComplexReferenceOutput)
                    {
                        pinByName = (functionBlock2 as ComplexReferenceOutput).Input;
                    }
                }
            }
            return pinByName;
        }

        /// <summary>
        /// For output-side interface children, the result is the pin feeding the child's Input,
        /// whatever pin name is given. Otherwise a bare name gives the first output, and "Fb:Pin"
        /// matches an output by Label. Parts after the second are ignored.
        /// </summary>
        public Pin GetOutputPin(string strColonSeparatedFBName)
        {
            Pin item = null;
            if (!string.IsNullOrEmpty(strColonSeparatedFBName))
            {
                string[] strArray = strColonSeparatedFBName.Split(new char[] { ':' });
                FunctionBlock functionBlock = this.GetFunctionBlock(strArray[0]);
                if (functionBlock != null)
                {
                    if (functionBlock is ComplexValueOutput)
                    {
                        ComplexValueOutput output = functionBlock as ComplexValueOutput;
                        if ((output.Input != null) && (output.Input.Assignment != null))
                        {
                            return output.Input.Assignment;
                        }
                        return null;
                    }
                    if (functionBlock is ComplexReferenceOutput)
                    {
                        ComplexReferenceOutput output2 = functionBlock as ComplexReferenceOutput;
                        if ((output2.Input != null) && (output2.Input.Assignment != null))
                        {
                            return output2.Input.Assignment;
                        }
                        return null;
                    }
                    List<Pin> outputs = functionBlock.GetOutputs(false);
                    if (strArray.Length == 1)
                    {
                        if (outputs.Count > 0)
                        {
                            item = outputs[0];
                        }
                    }
                    else if (strArray.Length > 1)
                    {
                        foreach (Pin output in outputs)
                        {
                            if (output.Label == strArray[1])
                            {
                                item = output;
                                break;
                            }
                        }
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Finds the interface child of the pin's container whose name equals the pin's label, as
        /// linked when AddFunctionBlocks creates the pin. It returns null when the pin is null, its
        /// owner is not a container, nothing matches, or the match is not a T.
        /// </summary>
        public static T GetComplexValueFromPin<T>(Pin pin) where T: class
        {
            T item = default(T);
            if ((pin != null) && (pin.FunctionBlock is ComplexFunctionBlock))
            {
                ComplexFunctionBlock cfb = pin.FunctionBlock as ComplexFunctionBlock;
                if (cfb.FunctionBlocks != null)
                {
                    FunctionBlock complexValueInput = (from s in cfb.FunctionBlocks
                                                       where s.Name == pin.Label
                                                       select s).FirstOrDefault<FunctionBlock>();
                    if ((complexValueInput != null) && (complexValueInput is T))
                    {
                        item = complexValueInput as T;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Reference pins are never lockable, so only value pins are returned.
        /// </summary>
        public override List<Pin> GetLockableInputs(bool bRefresh)
        {
            List<Pin> list = new List<Pin>();
            foreach (Pin pin in this.m_lstInputs)
            {
                if ((pin.PinType != PinType.ReferenceConsumer) && (pin.PinType != PinType.ReferenceSupplier))
                {
                    list.Add(pin);
                }
            }
            return list;
        }

        public override List<Pin> GetLockableOutputs(bool bRefresh)
        {
            List<Pin> list = new List<Pin>();
            foreach (Pin pin in this.m_lstOutputs)
            {
                if ((pin.PinType != PinType.ReferenceConsumer) && (pin.PinType != PinType.ReferenceSupplier))
                {
                    list.Add(pin);
                }
            }
            return list;
        }

        /// <summary>
        /// Returns a copy, so callers can't change the pin list through it.
        /// </summary>
        public override List<Pin> GetInputs(bool bRefresh)
        {
            return new List<Pin>(this.m_lstInputs);
        }

        public override List<Pin> GetOutputs(bool bRefresh)
        {
            return new List<Pin>(this.m_lstOutputs);
        }

        public Pin SearchForPin(string strFullyQualifiedName)
        {
            return this.SearchForPin(this, strFullyQualifiedName);
        }

        /// <summary>
        /// Depth first: a nested container's contents are searched before its own pins. The first
        /// match in list order is returned, or null.
        /// </summary>
        protected Pin SearchForPin(ComplexFunctionBlock cfb, string strFullyQualifiedName)
        {
            Pin item = null;
            foreach (FunctionBlock block in cfb.FunctionBlocks)
            {
                if (block is ComplexFunctionBlock)
                {
                    ComplexFunctionBlock cfbChild = block as ComplexFunctionBlock;
                    item = this.SearchForPin(cfbChild, strFullyQualifiedName);
                    if (item != null)
                    {
                        return item;
                    }
                }
                List<Pin> pinList = block.GetPinList(true);
                foreach (Pin pin in pinList)
                {
                    if (pin.FullyQualifiedName == strFullyQualifiedName)
                    {
                        return pin;
                    }
                }
            }
            return item;
        }

        /// <summary>
        /// Containers always report not uploaded.
        /// </summary>
        public override bool IsUploadedToDevice()
        {
            return false;
        }

        /// <summary>
        /// Each child's own problems come first. A nested container with problems among its
        /// children also adds a summary item pointing at it, followed by those problems.
        /// </summary>
        public List<ValidationItem> ValidateChildren()
        {
            List<ValidationItem> lstItems = new List<ValidationItem>();
            if (this.FunctionBlocks != null)
            {
                foreach (FunctionBlock block in this.FunctionBlocks)
                {
                    List<ValidationItem> lstBlockItems = block.ValidateFunctionBlock();
                    if (lstBlockItems.Count > 0)
                    {
                        lstItems.AddRange(lstBlockItems);
                    }
                    if (block is ComplexFunctionBlock)
                    {
                        List<ValidationItem> lstChildItems = (block as ComplexFunctionBlock).ValidateChildren();
                        if (lstChildItems.Count > 0)
                        {
                            ValidationItem item = new ValidationItem(block, null, true, "Child blocks have potential configuration problems");
                            lstItems.Add(item);
                            lstItems.AddRange(lstChildItems);
                        }
                    }
                }
            }
            return lstItems;
        }

        /// <summary>
        /// Collects the variable of every variable block at every depth. The same variable is
        /// listed once per block that uses it.
        /// </summary>
        public List<InternalVariable> FindUsedInternalVariables()
        {
            List<InternalVariable> lstVariables = new List<InternalVariable>();
            if (this.FunctionBlocks != null)
            {
                foreach (FunctionBlock block in this.FunctionBlocks)
                {
                    if (block is VariableFunctionBlock)
                    {
                        VariableFunctionBlock variableBlock = block as VariableFunctionBlock;
                        lstVariables.Add(variableBlock.Variable);
                    }
                    if (block is ComplexFunctionBlock)
                    {
                        lstVariables.AddRange((block as ComplexFunctionBlock).FindUsedInternalVariables());
                    }
                }
            }
            return lstVariables;
        }

        public void UpdateOutputValues()
        {
        }

        public void UpdateDebugValues(object oDebugStruct, Pin pin)
        {
        }

        public override void UpdateDebugValues(object oDebugStruct)
        {
        }

        /// <summary>
        /// Recursively lists the register numbers of all leaf blocks of the given type, duplicates
        /// included. Nested containers are walked but their own numbers are not counted.
        /// </summary>
        private List<int> GetRegistersInUseByFBType(ComplexFunctionBlock cfb, string strFBType)
        {
            List<int> list = new List<int>();
            foreach (FunctionBlock block in cfb.FunctionBlocks)
            {
                if (block is ComplexFunctionBlock)
                {
                    list.AddRange(this.GetRegistersInUseByFBType((ComplexFunctionBlock)block, strFBType));
                }
                else if (block.Type == strFBType)
                {
                    list.Add(block.Register);
                }
            }
            return list;
        }

        public void SynchronizePinAddresses()
        {
            this.SynchronizePinAddressesWorker(this);
        }

        /// <summary>
        /// Leaf blocks sync in list order. An exception stops the walk right there, so blocks after
        /// it are not synced, and the exception is written to the console.
        /// </summary>
        public void SynchronizePinAddressesWorker(ComplexFunctionBlock cfb)
        {
            try
            {
                foreach (FunctionBlock block in cfb.FunctionBlocks)
                {
                    if (block is ComplexFunctionBlock)
                    {
                        this.SynchronizePinAddressesWorker((ComplexFunctionBlock)block);
                    }
                    else
                    {
                        block.SynchAppIDandArrayValues();
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("Unable to synchronize CFB pin addresses: {0}", exception.ToString());
            }
        }

        public override string HelpString()
        {
            return "Complex blocks may encapsulate other blocks.  Double-click the block to examine its contents.";
        }

        /// <summary>
        /// Builds a string from the base hash and the child list's hash, then hashes that string.
        /// List&lt;T&gt; does not override GetHashCode, so the second part depends on which list
        /// object it is, not on its contents.
        /// </summary>
        public override int GetHashCode()
        {
            string strHash = string.Format("{0}{1}", base.GetHashCode(), this.FunctionBlocks.GetHashCode());
            return strHash.GetHashCode();
        }

        /// <summary>
        /// Two containers are equal when their names match and HasSameConfigurationAs holds.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool bEqual = false;
            if (obj is ComplexFunctionBlock)
            {
                ComplexFunctionBlock block = obj as ComplexFunctionBlock;
                bEqual = (block.Name == this.Name) && this.HasSameConfigurationAs(block);
            }
            return bEqual;
        }

        /// <summary>
        /// Child counts must match, connectors included. Then every non-connector child must equal
        /// some child of the other container. Connectors are compared only by count, and how many
        /// times a child matches is not checked. Two empty containers match; containers holding
        /// only connectors return false.
        /// </summary>
        public bool HasSameConfigurationAs(object obj)
        {
            bool bSame = false;
            if (obj is ComplexFunctionBlock)
            {
                ComplexFunctionBlock cfbOther = obj as ComplexFunctionBlock;
                if (this.FunctionBlocks.Count == cfbOther.FunctionBlocks.Count)
                {
                    if (this.FunctionBlocks.Count == 0)
                    {
                        bSame = true;
                    }
                    else
                    {
                        foreach (FunctionBlock child in this.FunctionBlocks)
                        {
                            if (!(child is Connector))
                            {
                                bool bFound = false;
                                foreach (FunctionBlock otherChild in cfbOther.FunctionBlocks)
                                {
                                    if (otherChild.Equals(child))
                                    {
                                        bFound = true;
                                        bSame = true;
                                    }
                                }
                                if (!bFound)
                                {
                                    bSame = false;
                                    return bSame;
                                }
                            }
                        }
                    }
                }
            }
            return bSame;
        }

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<ComplexFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// Does nothing when fit-to-paper is off. In landscape the paper's height becomes the page
        /// width. For example, paper H pixels tall with 48-pixel side margins gives a page width of
        /// H − 96.
        /// </summary>
        private void UpdateDrawingPageSizeBasedOnFitToPaperSetting()
        {
            if (this.m_bFitToPaperSize)
            {
                if (this.m_bPrinterPageIsLandscape)
                {
                    this.m_dDrawingPageWidth = this.m_paperSize.HeightInWpfPixels - (this.m_dMarginLeft + this.m_dMarginRight);
                    this.m_dDrawingPageHeight = this.m_paperSize.WidthInWpfPixels - (this.m_dMarginTop + this.m_dMarginBottom);
                }
                else
                {
                    this.m_dDrawingPageWidth = this.m_paperSize.WidthInWpfPixels - (this.m_dMarginLeft + this.m_dMarginRight);
                    this.m_dDrawingPageHeight = this.m_paperSize.HeightInWpfPixels - (this.m_dMarginTop + this.m_dMarginBottom);
                }
            }
        }

        /// <summary>
        /// Storing recalculates the page size first, so the stored values match the paper. Lengths
        /// go out in inches, divided by WPF_Dpi. Zoom and block scale are stored as they are.
        /// Loading reverses this and then reads the children with this container as the archive's
        /// current container.
        /// </summary>
        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                this.UpdateDrawingPageSizeBasedOnFitToPaperSetting();
                ar.Write("PageWidth", this.m_dDrawingPageWidth / Constants.WPF_Dpi);
                ar.Write("PageHeight", this.m_dDrawingPageHeight / Constants.WPF_Dpi);
                ar.Write("PaperSize", this.m_paperSize.Name);
                ar.Write("LookAtX", this.m_dLookAtX / Constants.WPF_Dpi);
                ar.Write("LookAtY", this.m_dLookAtY / Constants.WPF_Dpi);

                ar.Write("ZoomFactor", this.m_dZoomFactor);
                ar.Write("BlockScale", this.m_dBlockScale);
                ar.Write("FitToPage", this.m_bFitToPaperSize);
                ar.Write("PrinterPageIsLandscape", this.m_bPrinterPageIsLandscape);
                ar.Write("MarginLeft", this.m_dMarginLeft / Constants.WPF_Dpi);
                ar.Write("MarginRight", this.m_dMarginRight / Constants.WPF_Dpi);
                ar.Write("MarginTop", this.m_dMarginTop / Constants.WPF_Dpi);
                ar.Write("MarginBottom", this.m_dMarginBottom / Constants.WPF_Dpi);
                ar.WriteCollection<FunctionBlock>("FunctionBlockCollection", this.FunctionBlocks);
            }
            else
            {
                base.SerializeBody(ar);
                // AssignedProgram only takes the value when this container has no parent.
                this.AssignedProgram = ar.ArchiveProg;
                ar.Read<double>("PageWidth", ref this.m_dDrawingPageWidth);
                this.m_dDrawingPageWidth *= Constants.WPF_Dpi;
                ar.Read<double>("PageHeight", ref this.m_dDrawingPageHeight);
                this.m_dDrawingPageHeight *= Constants.WPF_Dpi;
                string strPaperSize = "";
                bool bPaperSizeFound = false;
                ar.Read<string>("PaperSize", ref strPaperSize);
                // A paper name that matches no list entry falls back to the first entry.
                for (int i = 0; i < PaperSize.SizeList.Count; i++)
                {
                    if (PaperSize.SizeList[i].Name == strPaperSize)
                    {
                        this.m_paperSize = PaperSize.SizeList[i];
                        bPaperSizeFound = true;
                        break;
                    }
                }
                if (!bPaperSizeFound)
                {
                    this.m_paperSize = PaperSize.SizeList[0];
                }
                ar.Read<double>("LookAtX", ref this.m_dLookAtX);
                this.m_dLookAtX *= Constants.WPF_Dpi;
                ar.Read<double>("LookAtY", ref this.m_dLookAtY);
                this.m_dLookAtY *= Constants.WPF_Dpi;
                ar.Read<double>("ZoomFactor", ref this.m_dZoomFactor);
                ar.Read<double>("BlockScale", ref this.m_dBlockScale);
                // Each default is set just before its Read, so a value that Read leaves untouched
                // ends up as the default. Fit-to-page defaults to off for loaded files, and
                // landscape to on.
                this.m_bFitToPaperSize = false;
                ar.Read<bool>("FitToPage", ref this.m_bFitToPaperSize);
                this.m_bPrinterPageIsLandscape = true;
                ar.Read<bool>("PrinterPageIsLandscape", ref this.m_bPrinterPageIsLandscape);
                // Margin defaults are in inches because the next lines multiply each value by
                // WPF_Dpi.
                this.m_dMarginLeft = c_dDefaultMarginInches;
                this.m_dMarginRight = c_dDefaultMarginInches;
                this.m_dMarginTop = c_dDefaultMarginInches;
                this.m_dMarginBottom = c_dDefaultMarginInches;
                ar.Read<double>("MarginLeft", ref this.m_dMarginLeft);
                this.m_dMarginLeft *= Constants.WPF_Dpi;
                ar.Read<double>("MarginRight", ref this.m_dMarginRight);
                this.m_dMarginRight *= Constants.WPF_Dpi;
                ar.Read<double>("MarginTop", ref this.m_dMarginTop);
                this.m_dMarginTop *= Constants.WPF_Dpi;
                ar.Read<double>("MarginBottom", ref this.m_dMarginBottom);
                this.m_dMarginBottom *= Constants.WPF_Dpi;
                // Runs after the margins are read, so a page that fits the paper is recalculated
                // from the loaded margins.
                this.UpdateDrawingPageSizeBasedOnFitToPaperSetting();
                // A static value, set before the children are read so they are read with this
                // container's scale. Nested containers set it in turn and give it back below.
                FunctionBlock.SerializeInBlockScaleFactor = this.m_dBlockScale;
                ar.ArchiveCFB = this;
                List<FunctionBlock> lstBlocks = (List<FunctionBlock>)ar.ReadCollection<FunctionBlock>("FunctionBlockCollection");
                // Unlike the binary path, names are not made unique before attaching.
                this.AddFunctionBlocks(lstBlocks);
                // The blocks read after this one belong to its parent again.
                ar.ArchiveCFB = this.Parent;
                if (this.Parent != null)
                {
                    FunctionBlock.SerializeInBlockScaleFactor = this.Parent.BlockScale;
                }
            }
        }

        /// <summary>
        /// Binary archive with no field names, so loading must read in exactly the order storing
        /// writes: page size, paper name, look-at, zoom, scale, flags, margins, then the block
        /// count followed by each block.
        /// </summary>
        public override void Serialize(Archive ar)
        {
            if (ar.IsStoring)
            {
                base.Serialize(ar);
                this.UpdateDrawingPageSizeBasedOnFitToPaperSetting();
                ar.Write(this.m_dDrawingPageWidth / Constants.WPF_Dpi);
                ar.Write(this.m_dDrawingPageHeight / Constants.WPF_Dpi);
                ar.Write(this.m_paperSize.Name);
                ar.Write(this.m_dLookAtX / Constants.WPF_Dpi);
                ar.Write(this.m_dLookAtY / Constants.WPF_Dpi);

                ar.Write(this.m_dZoomFactor);
                ar.Write(this.m_dBlockScale);
                ar.Write(this.m_bFitToPaperSize);
                ar.Write(this.m_bPrinterPageIsLandscape);
                ar.Write(this.m_dMarginLeft / Constants.WPF_Dpi);
                ar.Write(this.m_dMarginRight / Constants.WPF_Dpi);
                ar.Write(this.m_dMarginTop / Constants.WPF_Dpi);
                ar.Write(this.m_dMarginBottom / Constants.WPF_Dpi);
                ar.Write(this.FunctionBlocks.Count);
                foreach (FunctionBlock block in this.FunctionBlocks)
                {
                    ar.Write(block);
                }
            }
            else
            {
                // Unlike the XML path, the program is assigned before the base class reads its
                // fields.
                this.AssignedProgram = ar.ArchiveProg;
                base.Serialize(ar);
                this.m_dDrawingPageWidth = ar.ReadDouble();
                this.m_dDrawingPageWidth *= Constants.WPF_Dpi;
                this.m_dDrawingPageHeight = ar.ReadDouble();
                this.m_dDrawingPageHeight *= Constants.WPF_Dpi;
                string strPaperSize = ar.ReadString();
                bool bPaperSizeFound = false;
                for (int i = 0; i < PaperSize.SizeList.Count; i++)
                {
                    if (PaperSize.SizeList[i].Name == strPaperSize)
                    {
                        this.m_paperSize = PaperSize.SizeList[i];
                        bPaperSizeFound = true;
                        break;
                    }
                }
                if (!bPaperSizeFound)
                {
                    this.m_paperSize = PaperSize.SizeList[0];
                }
                this.m_dLookAtX = ar.ReadDouble();
                this.m_dLookAtX *= Constants.WPF_Dpi;
                this.m_dLookAtY = ar.ReadDouble();
                this.m_dLookAtY *= Constants.WPF_Dpi;
                this.m_dZoomFactor = ar.ReadDouble();
                this.m_dBlockScale = ar.ReadDouble();
                this.m_bFitToPaperSize = ar.ReadBool();
                this.m_bPrinterPageIsLandscape = ar.ReadBool();
                this.m_dMarginLeft = ar.ReadDouble();
                this.m_dMarginLeft *= Constants.WPF_Dpi;
                this.m_dMarginRight = ar.ReadDouble();
                this.m_dMarginRight *= Constants.WPF_Dpi;
                this.m_dMarginTop = ar.ReadDouble();
                this.m_dMarginTop *= Constants.WPF_Dpi;
                this.m_dMarginBottom = ar.ReadDouble();
                this.m_dMarginBottom *= Constants.WPF_Dpi;
                this.UpdateDrawingPageSizeBasedOnFitToPaperSetting();
                int iBlockCount = ar.ReadInt32();
                List<FunctionBlock> lstBlocks = new List<FunctionBlock>();
                for (int j = 0; j < iBlockCount; j++)
                {
                    FunctionBlock item = ar.Read<FunctionBlock>();
                    lstBlocks.Add(item);
                }
                // Duplicate names in a loaded file are resolved before attaching, so the name
                // lookups in AddFunctionBlocks find one block for each name.
                EnforceUniqueNames(lstBlocks, NamingStrategy.UseNameGivenIfAvailable);
                this.AddFunctionBlocks(lstBlocks);
            }
        }

        public double DrawingPageWidth
        {
            get
            {
                return this.m_dDrawingPageWidth;
            }
            set
            {
                // Setting this does not stop fit-to-paper: the next save or load recalculates it
                // when that setting is on.
                this.m_dDrawingPageWidth = value;
            }
        }

        public double DrawingPageHeight
        {
            get
            {
                return this.m_dDrawingPageHeight;
            }
            set
            {
                this.m_dDrawingPageHeight = value;
            }
        }

        public PaperSize PaperSize
        {
            get
            {
                return this.m_paperSize;
            }
            set
            {
                this.m_paperSize = value;
            }
        }

        public bool FitToPrinterPaper
        {
            get
            {
                return this.m_bFitToPaperSize;
            }
            set
            {
                this.m_bFitToPaperSize = value;
            }
        }

        public bool PrinterPageIsLandscape
        {
            get
            {
                return this.m_bPrinterPageIsLandscape;
            }
            set
            {
                this.m_bPrinterPageIsLandscape = value;
            }
        }

        /// <summary>
        /// The printed page in WPF pixels: the paper size, width and height swapped in landscape.
        /// </summary>
        public Size PrinterPageSize
        {
            get
            {
                if (this.m_bPrinterPageIsLandscape)
                {
                    return new Size(this.m_paperSize.HeightInWpfPixels, this.m_paperSize.WidthInWpfPixels);
                }
                return new Size(this.m_paperSize.WidthInWpfPixels, this.m_paperSize.HeightInWpfPixels);
            }
        }

        public double PrintMarginLeft
        {
            get
            {
                return this.m_dMarginLeft;
            }
            set
            {
                this.m_dMarginLeft = value;
            }
        }

        public double PrintMarginRight
        {
            get
            {
                return this.m_dMarginRight;
            }
            set
            {
                this.m_dMarginRight = value;
            }
        }

        public double PrintMarginTop
        {
            get
            {
                return this.m_dMarginTop;
            }
            set
            {
                this.m_dMarginTop = value;
            }
        }

        public double PrintMarginBottom
        {
            get
            {
                return this.m_dMarginBottom;
            }
            set
            {
                this.m_dMarginBottom = value;
            }
        }

        /// <summary>
        /// Setting it scales the canvas grid by new ÷ old and rescales the children from the old
        /// value to the new one before storing it. For example, going from 1 to 1.5 makes a grid of
        /// 10 into 15.
        /// </summary>
        public double BlockScale
        {
            get
            {
                return this.m_dBlockScale;
            }
            set
            {
                double blockScale = value / this.BlockScale;
                MainWindow.Window.CurrentProgramControl.Canvas.GridSize = MainWindow.Window.CurrentProgramControl.Canvas.GridSize * blockScale;
                // Must run before the field changes, because ScaleBlocks needs the old scale.
                this.ScaleBlocks(this.m_dBlockScale, value);
                this.m_dBlockScale = value;
            }
        }

        public double LookAtX
        {
            get
            {
                return this.m_dLookAtX;
            }
            set
            {
                this.m_dLookAtX = value;
            }
        }

        public double LookAtY
        {
            get
            {
                return this.m_dLookAtY;
            }
            set
            {
                this.m_dLookAtY = value;
            }
        }

        public double ZoomFactor
        {
            get
            {
                return this.m_dZoomFactor;
            }
            set
            {
                this.m_dZoomFactor = value;
            }
        }

        public double MinViewedX
        {
            get
            {
                return this.m_dMinViewedX;
            }
            set
            {
                this.m_dMinViewedX = value;
            }
        }

        public double MinViewedY
        {
            get
            {
                return this.m_dMinViewedY;
            }
            set
            {
                this.m_dMinViewedY = value;
            }
        }

        public double MaxViewedX
        {
            get
            {
                return this.m_dMaxViewedX;
            }
            set
            {
                this.m_dMaxViewedX = value;
            }
        }

        public double MaxViewedY
        {
            get
            {
                return this.m_dMaxViewedY;
            }
            set
            {
                this.m_dMaxViewedY = value;
            }
        }

        /// <summary>
        /// Only the top-level container holds the program. Nested ones ask their parent, and
        /// setting the value on a nested container is ignored.
        /// </summary>
        public override Program AssignedProgram
        {
            get
            {
                if (this.m_parent == null)
                {
                    return this.m_program;
                }
                else
                {
                    return this.m_parent.AssignedProgram;
                }
            }
            set
            {
                if (this.m_parent == null)
                {
                    this.m_program = value;
                }
            }
        }

        /// <summary>
        /// The setter trims the value and passes it through EnsureUniqueName.
        /// </summary>
        [FBConfigurableProperty(SortOrder=-9999)]
        public override string Name
        {
            get
            {
                return this.m_strName;
            }
            set
            {
                this.m_strName = this.EnsureUniqueName(value.Trim());
            }
        }

        public override string ImageResourcePath
        {
            get
            {
                return @"images\Complex.gif";
            }
        }

        /// <summary>
        /// Signature of FunctionBlockAdded and FunctionBlockDeleted.
        /// </summary>
        public delegate void FunctionBlockHandler(FunctionBlock block);

        /// <summary>
        /// Either list may be null: additions pass null for the deselected list, and removals pass
        /// null for the selected list.
        /// </summary>
        public delegate void SelectionChangedHandler(List<FunctionBlock> listDeselect, List<FunctionBlock> listSelect);
    }
}
