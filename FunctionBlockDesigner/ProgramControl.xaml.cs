/*
 * Hosts a PageCanvas that draws one program's complex function block, together with its own
 * scrollbars and a context menu. Setting Program points the canvas at that program's top-level
 * complex block, and ViewUp moves the canvas to the parent of the block on display. When the
 * control loads, menu items are given their commands, and command bindings send each command
 * either to a canvas operation or to a handler on MainWindow.Window, so that window must exist by
 * then. Copy and paste pass the selected blocks through an Archive as a byte array on the
 * clipboard. Before the context menu opens, its named items are enabled or disabled with
 * explaining tooltips, based on the loaded program, the debug state and the current selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows.Input;
using System.IO;
using TorbeFen;
 
namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for ProgramControl.xaml
    /// </summary>
    public partial class ProgramControl : UserControl
    {
        /// <summary>
        /// Backing field for Program; the Program setter also repoints the canvas, so assign
        /// through the property to keep the two in step.
        /// </summary>
        private Program m_Program = null;
 
        /// <summary>
        /// Exposes the same command instance that the Loaded handler binds, so other code that
        /// invokes it reaches the MainWindow.Window.OnViewUp binding.
        /// </summary>
        public RoutedUICommand ViewUpCommand
        {
            get { return m_cmdViewUp; }
        }
 
        public Program Program
        {
            get 
            { 
                return m_Program; 
            }
 
            set
            {
                // A null program clears the canvas; otherwise the canvas shows the program's
                // top-level complex block, not any nested block that was on display before.
                m_Program = value;
                if (m_Program != null)
                {
                    canvasArea.ComplexFunctionBlock = m_Program.ComplexFunctionBlock;
                }
                else
                {
                    canvasArea.ComplexFunctionBlock = null;
                }
            }
        }
 
        /// <summary>
        /// Returns the same object as canvasArea. Assigning replaces only the field, so the
        /// scrollbar wiring done in the constructor and the bindings made on Loaded are not redone
        /// for the new canvas.
        /// </summary>
        public PageCanvas Canvas
        {
            get 
            { 
                return canvasArea;
            }
 
            set
            {
                canvasArea = value;
            }
        }
 
        /// <summary>
        /// Each ProgramControl creates its own command objects, so the CommandBindings added on
        /// Loaded match only this instance's commands and not those of another ProgramControl.
        /// </summary>
        protected RoutedUICommand m_cmdZoomPage = new RoutedUICommand("Zoom Page", "ZoomPage", typeof(Window));
        protected RoutedUICommand m_cmdBringToFront = new RoutedUICommand("Bring to Front", "BringToFront", typeof(Window));
        protected RoutedUICommand m_cmdSendToBack = new RoutedUICommand("Send to Back", "SendToBack", typeof(Window));
        protected RoutedUICommand m_cmdResetConnector = new RoutedUICommand("Reset Connector", "ResetConnector", typeof(Window));
        protected RoutedUICommand m_cmdViewUp = new RoutedUICommand("Up", "ViewUp", typeof(Window));
        protected RoutedUICommand m_cmdCollapseComplexBlock = new RoutedUICommand("Collapse", "Collapse", typeof(Window));
        protected RoutedUICommand m_cmdExpandComplexBlock = new RoutedUICommand("Expand", "Expand", typeof(Window));
 
        public ProgramControl()
        {
            // Must run first, because it creates canvasArea and both scrollbars from the XAML
            // before they are wired together below.
            InitializeComponent();
 
            // Give the Canvas control pointers to the scrollbars
            canvasArea.HorizontalScrollBar = horizontalScrollbar;
            // The canvas holds these scrollbars so it can work with them itself, while the Scroll
            // handlers below carry the user's scrolling back into the displayed block.
            canvasArea.VerticalScrollBar = verticalScrollbar;
        }
        
        private void ProgramControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Initialize the context menu as all of our commands have been loaded now
            menuItemCut.Command = ApplicationCommands.Cut;
            menuItemCopy.Command = ApplicationCommands.Copy;
            menuItemPaste.Command = ApplicationCommands.Paste;
            menuItemDelete.Command = ApplicationCommands.Delete;
            menuItemZoomPage.Command = m_cmdZoomPage;
            menuItemBringToFront.Command = m_cmdBringToFront;
            menuItemSendToBack.Command = m_cmdSendToBack;
            menuItemResetConnector.Command = m_cmdResetConnector;
            menuItemUp.Command = m_cmdViewUp;
            menuItemCollapseComplexBlock.Command = m_cmdCollapseComplexBlock;
            menuItemExpandComplexBlock.Command = m_cmdExpandComplexBlock;
            // The debug items use static commands owned by MainWindow; no binding for them is
            // added here, so they run wherever MainWindow handles them.
            menuItemDebugAddWatch.Command = MainWindow.AddWatch;
            menuItemDebugLockPins.Command = MainWindow.LockPins;
            menuItemDebugExecuteBlock.Command = MainWindow.ExecuteBlock;
            
            // Assign some commands
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Cut, new ExecutedRoutedEventHandler(OnEditCut)));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Copy, new ExecutedRoutedEventHandler(OnEditCopy)));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, new ExecutedRoutedEventHandler(OnEditPaste)));
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, new ExecutedRoutedEventHandler(OnEditDelete)));
            CommandBindings.Add(new CommandBinding(m_cmdBringToFront, new ExecutedRoutedEventHandler(OnBringToFront)));
            CommandBindings.Add(new CommandBinding(m_cmdSendToBack, new ExecutedRoutedEventHandler(OnSendToBack)));
            CommandBindings.Add(new CommandBinding(m_cmdResetConnector, new ExecutedRoutedEventHandler(OnResetConnector)));
            // View Up and Zoom Page go to handlers on MainWindow.Window rather than to this
            // control's ViewUp and ZoomPage methods, so MainWindow.Window must be non-null when
            // Loaded fires.
            CommandBindings.Add(new CommandBinding(m_cmdViewUp, new ExecutedRoutedEventHandler(MainWindow.Window.OnViewUp)));
            CommandBindings.Add(new CommandBinding(m_cmdZoomPage, new ExecutedRoutedEventHandler(MainWindow.Window.OnViewZoomPage)));
            CommandBindings.Add(new CommandBinding(m_cmdCollapseComplexBlock, new ExecutedRoutedEventHandler(OnCollapseComplexBlock)));
            CommandBindings.Add(new CommandBinding(m_cmdExpandComplexBlock, new ExecutedRoutedEventHandler(OnExpandComplexBlock)));
 
            // Preferences
            MainWindow.Window.InitializeCanvas(canvasArea);
        }
        
        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // Set again on every focus gain, after the base handling; the Track comes from the
            // scrollbar's template.
            verticalScrollbar.Track.IsDirectionReversed = true;
        }
 
        /// <summary>
        /// Copy runs before delete; in the reverse order the selection would already be gone and
        /// nothing would reach the clipboard.
        /// </summary>
        private void OnEditCut(object sender, ExecutedRoutedEventArgs e)
        {
            OnEditCopy(sender, e);
            canvasArea.DeleteSelected();
        }
 
        /// <summary>
        /// The clipboard is replaced even when nothing is selected; in that case block is null and
        /// an empty DataObject is set, so earlier clipboard content is lost.
        /// </summary>
        private void OnEditCopy(object sender, ExecutedRoutedEventArgs e)
        {
            // First, create a data object depending on the format(s) available
            DataObject clipboardData = new DataObject();
 
            // Get Visual FBD selections as a new complex function block...
            ComplexFunctionBlock block = canvasArea.CreateComplexFunctionBlockFromSelectedBlocks();
            if (block != null)
            {
                // Make a copy of the blocks so they will go away when application is closed down
                MemoryStream ms = new MemoryStream(4096);
                ms.SetLength(0);
 
                // Built with true and then written to here, while OnEditPaste builds with false
                // and reads; both sides set the same ArchiveCFB and ArchiveProg context from the
                // current Program, which therefore must be non-null.
                Archive ar = new Archive(ms, true);
                ar.ArchiveCFB = Program.ComplexFunctionBlock;
                ar.ArchiveProg = Program;
 
                ar.Write(block);
                // The bytes are taken from the stream before the archive is closed.
                byte[] buffer = ms.ToArray();
                ar.Close();
 
                // The format key is typeof(byte[]), which is exactly what OnEditPaste checks for
                // with GetDataPresent.
                clipboardData.SetData(typeof(byte[]), buffer);
            }
 
            // Now put the dataobject in the clipboard
            System.Windows.Clipboard.SetDataObject(clipboardData);
        }
 
        /// <summary>
        /// Each paste reads new blocks from the same clipboard bytes, so one copy can be pasted
        /// many times. The blocks are read into the context of the program shown now, which may
        /// differ from the one they were copied from.
        /// </summary>
        void OnEditPaste(object sender, ExecutedRoutedEventArgs e)
        {
            // First, get a data object from the clipboard
            DataObject clipboardData = (DataObject)System.Windows.Clipboard.GetDataObject();
 
            // Now add Visual FBD format blocks if present...
            if (clipboardData != null && clipboardData.GetDataPresent(typeof(byte[])))
            {
                byte[] buffer = (byte[])clipboardData.GetData(typeof(byte[]));
                MemoryStream ms = new MemoryStream(buffer);
                Archive ar = new Archive(ms, false);
                ar.ArchiveCFB = Program.ComplexFunctionBlock;
                ar.ArchiveProg = Program;
 
                ComplexFunctionBlock block = ar.Read<ComplexFunctionBlock>();
                ar.Close();
                canvasArea.InsertExpandedComplexBlock(block);
            }
        }
 
        private void OnEditDelete(object sender, ExecutedRoutedEventArgs e)
        {
            canvasArea.DeleteSelected();
        }
 
        /// <summary>
        /// Does nothing when no block is shown or the shown block is already top level (Parent is
        /// null). Otherwise it switches to the parent and then refreshes the appearance of the
        /// block it just left, which is now drawn as an item inside the parent.
        /// </summary>
        public void ViewUp()
        {
            // Make sure we have a valid complex block to begin with
            if (canvasArea.ComplexFunctionBlock != null && canvasArea.ComplexFunctionBlock.Parent != null)
            {
                ComplexFunctionBlock OldComplexFunctionBlock = Canvas.ComplexFunctionBlock;
                canvasArea.ComplexFunctionBlock = canvasArea.ComplexFunctionBlock.Parent;
                Canvas.UpdateFunctionBlockAppearance(OldComplexFunctionBlock);
            }
        }
 
        public void ZoomIn()
        {
            // ZoomIn and ZoomOut both pass the same step of 10.0 to the canvas.
            canvasArea.ZoomIn(10.0);
        }
 
        public void OnBringToFront(object sender, ExecutedRoutedEventArgs e)
        {
            canvasArea.BringSelectedToFront();
        }
 
        public void OnSendToBack(object sender, ExecutedRoutedEventArgs e)
        {
            canvasArea.SendSelectedToBack();
        }
 
        public void OnResetConnector(object sender, ExecutedRoutedEventArgs e)
        {
            canvasArea.ResetSelectedConnectors();
        }
 
        public void OnCollapseComplexBlock(object sender, ExecutedRoutedEventArgs e)
        {
            canvasArea.CollapseSelectedBlocksIntoComplexBlock();
        }
 
        public void OnExpandComplexBlock(object sender, ExecutedRoutedEventArgs e)
        {
            canvasArea.ExpandComplexBlock();
        }
 
        public void ZoomPage()
        {
            canvasArea.ZoomPage();
        }
 
        public void ZoomOut()
        {
            canvasArea.ZoomOut(10.0);
        }
 
        /// <summary>
        /// Each view toggle writes the same value to this canvas and to MainWindow.Window, so both
        /// hold the same setting; other canvases are not changed here.
        /// </summary>
        public void ShowGrid(bool bShow)
        {
            canvasArea.ShowGrid = bShow;
            MainWindow.Window.ShowGrid = bShow;
        }
 
        public void SnapToGrid(bool bSnap)
        {
            canvasArea.SnapToGrid = bSnap;
            MainWindow.Window.SnapToGrid = bSnap;
        }
 
        public void ShowPageBreaks(bool bShow)
        {
            canvasArea.ShowPageBreaks = bShow;
            MainWindow.Window.ShowPageBreaks = bShow;
        }
 
        public void ShowPins(bool bShow)
        {
            canvasArea.ShowPins = bShow;
            MainWindow.Window.ShowPins = bShow;
        }
 
        public void ShowBlockDetails(bool bShow)
        {
            canvasArea.ShowBlockDetails = bShow;
            MainWindow.Window.ShowBlockDetails = bShow;
        }
 
        /// <summary>
        /// This routine will redraw all of the function blocks that contain custom visuals.
        /// This is required if we are updating the underlying program (i.e. using it in the
        /// runtime engine) and the visual result needs to be updated.  For instance, the gauge
        /// block will update the starting and ending positions of the needle based on the 
        /// loaded program.
        /// </summary>
        public void Redraw()
        {
            // For each block that has a custom renderer call a special method to update object
            if (canvasArea.ComplexFunctionBlock != null)
            {
                // Only the blocks directly inside the displayed complex block are refreshed;
                // blocks nested inside child complex blocks are not visited here.
                foreach (FunctionBlock fb in canvasArea.ComplexFunctionBlock.FunctionBlocks)
                {
                    // Special case the external location FB as we need to fix the size parameter
                    if (fb is ExternalLocationFunctionBlock)
                    {
                        (fb as ExternalLocationFunctionBlock).RecalculateInstance();
                    }
 
                    // Runs after RecalculateInstance for external location blocks, so the
                    // refreshed appearance uses the newly computed values.
                    canvasArea.UpdateFunctionBlockAppearance(fb);
                }
            }
        }
 
        private void canvasArea_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Any change in the canvas size makes the canvas recompute its drawing transform.
            canvasArea.UpdateDrawingTransform();
        }
 
        private void verticalScrollbar_Scroll(object sender, ScrollEventArgs e)
        {
            if (canvasArea.ComplexFunctionBlock != null)
            {
                // The scroll position is stored on the displayed complex block itself, so each
                // block keeps its own view position; scrolling is ignored when no block is shown.
                canvasArea.ComplexFunctionBlock.LookAtY = e.NewValue;
                canvasArea.UpdateDrawingTransform();
            }
        }
 
        private void horizontalScrollbar_Scroll(object sender, ScrollEventArgs e)
        {
            if (canvasArea.ComplexFunctionBlock != null)
            {
                // Works like the vertical case, storing the horizontal position in LookAtX before
                // the transform is recomputed.
                canvasArea.ComplexFunctionBlock.LookAtX = e.NewValue;
                canvasArea.UpdateDrawingTransform();
            }
        }
 
        /// <summary>
        /// Recomputes item states each time the menu opens. Selection is read from
        /// MainWindow.Window.CurrentProgramControl rather than from this control. Items whose names
        /// match no branch below, such as Paste and Zoom Page, keep whatever state they already
        /// have.
        /// </summary>
        private void canvasArea_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // First find the source of this event...  
            FrameworkElement fe = e.Source as FrameworkElement;
 
            // Figure out if we want to show items or not in the context menu
            foreach(Control c in fe.ContextMenu.Items)
            {
                if (c is MenuItem)
                {
                    MenuItem mi = (MenuItem)c;
                    // Starts as false, so any path that does not set it true, such as debugging a
                    // different program, leaves the item disabled.
                    bool bEnabled = false;
 
                    // With no current program, every MenuItem is disabled with this tooltip,
                    // before any name is checked.
                    if (MainWindow.Window.CurrentProgram == null)
                    {
                        mi.ToolTip = "No program loaded";
                        mi.IsEnabled = false;
                        continue;
                    }
                    else if (mi.Name == "menuItemDebugAddWatch")
                    {
                        // Disable the add watch command if the current program is not being debugged
                        if (MainWindow.Window.ProgramBeingDebugged != null)
                        {
                            if (MainWindow.Window.ProgramBeingDebugged == MainWindow.Window.CurrentProgram)
                            {
                                // Add Watch is enabled for any selection count other than one,
                                // zero included. For exactly one block it depends on the type: a
                                // single Connector disables it, while a single ordinary block
                                // enables it.
                                int nbrSelected = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlockCount();
                                if (nbrSelected == 1)
                                {
                                    FunctionBlock fb = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlocks()[0];
                                    if ((fb is ExternalLocationFunctionBlock) || (fb is VariableFunctionBlock) || (fb is Connector) || (fb is TextBoxBlock) ||
                                        (fb is ComplexReferenceOutput) || (fb is ComplexReferenceInput))
                                    {
                                        mi.IsEnabled = false;
                                        mi.ToolTip = null;
                                    }
                                    else
                                    {
                                        bEnabled = true;
                                        mi.ToolTip = null;
                                    }
                                }
                                else
                                {
                                    bEnabled = true;
                                    mi.ToolTip = null;
                                }
                            }
                            else
                            {
                                // The tooltip names the program under debug by adding ".xml" to
                                // its ProgramName.
                                mi.ToolTip = "Currently debugging another program (" + MainWindow.Window.ProgramBeingDebugged.ProgramName + ".xml)";
                            }
                        }
                        else
                        {
                            mi.ToolTip = "Not currently debugging";
                        }
 
                        mi.IsEnabled = bEnabled;
                        continue;
                    }
                    else if ((mi.Name == "menuItemDebugLockPins") || (mi.Name == "menuItemDebugExecuteBlock"))
                    {
                        // Disable the prebind and execute commands if the current program is not being debugged
                        if (MainWindow.Window.ProgramBeingDebugged != null)
                        {
                            if (MainWindow.Window.ProgramBeingDebugged == MainWindow.Window.CurrentProgram)
                            {
                                // Unlike Add Watch, these commands need exactly one selected
                                // block; zero or several leave them disabled. The list of excluded
                                // types is also wider, adding complex blocks, complex value pins
                                // and periodic blocks.
                                int nbrSelected = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlockCount();
                                if (nbrSelected == 1)
                                {
                                    FunctionBlock fb = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlocks()[0];
                                    if ((fb is ComplexFunctionBlock) || (fb is ComplexReferenceInput) || (fb is ComplexReferenceOutput) || (fb is ComplexValueOutput) || (fb is ComplexValueInput) || (fb is ExternalLocationFunctionBlock) || (fb is VariableFunctionBlock) || (fb is Connector) || (fb is TextBoxBlock) || (fb is PeriodicFunctionBlock))
                                    {
                                        mi.IsEnabled = false;
                                        mi.ToolTip = null;
                                    }
                                    else
                                    {
                                        bEnabled = true;
                                        mi.ToolTip = null;
                                    }
                                }
                                else
                                {
                                    bEnabled = false;
                                    mi.ToolTip = null;
                                }
                            }
                            else
                            {
                                mi.ToolTip = "Currently debugging another program (" + MainWindow.Window.ProgramBeingDebugged.ProgramName + ".xml)";
                            }
                        }
                        else
                        {
                            mi.ToolTip = "Not currently debugging";
                        }
 
                        mi.IsEnabled = bEnabled;
                        continue;
                    }
                    else if ((mi.Name == "menuItemCut") || (mi.Name == "menuItemCopy") || (mi.Name == "menuItemDelete") || (mi.Name == "menuItemBringToFront") || (mi.Name == "menuItemSendToBack") || (mi.Name == "menuItemCollapseComplexBlock") || (mi.Name == "menuItemExpandComplexBlock"))
                    {
                        // Cut, Copy, Delete, the ordering commands and Collapse/Expand only need
                        // at least one selected block; the type is not checked.
                        int nbrSelected = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlockCount();
                        if (nbrSelected > 0)
                        {
                            mi.ToolTip = null;
                            mi.IsEnabled = true;
                        }
                        else
                        {
                            mi.ToolTip = "No items selected";
                            mi.IsEnabled = false;
                        }
                        continue;
                    }
                    else if (mi.Name == "menuItemResetConnector")
                    {
                        // Reset Connector is enabled as soon as any selected block is a Connector,
                        // even in a mixed selection; with an empty selection it stays disabled.
                        List<FunctionBlock> lstFB = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.GetSelectedFunctionBlocks();
 
                        // Enable the reset connector command only if a connector is selected
                        bool bFoundConnector = false;
                        foreach (FunctionBlock fb in lstFB)
                        {
                            if (fb is Connector)
                            {
                                bFoundConnector = true;
                                break;
                            }
                        }
 
                        if (bFoundConnector == true)
                        {
                            mi.ToolTip = null;
                            mi.IsEnabled = true;
                        }
                        else
                        {
                            mi.ToolTip = "No Connectors selected";
                            mi.IsEnabled = false;
                        }
                        continue;
                    }
                    else if (mi.Name == "menuItemUp")
                    {
                        // Up is disabled at the top level, where the shown block has no Parent,
                        // which matches the case that ViewUp skips.
                        if (MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.Parent == null)
                        {
                            mi.ToolTip = "Already at top level";
                            mi.IsEnabled = false;
                        }
                        else
                        {
                            mi.ToolTip = null;
                            mi.IsEnabled = true;
                        }
                        continue;
                    }
                }
            }
        }
    }
}
