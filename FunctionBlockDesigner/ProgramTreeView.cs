/*
 * Shows a program's nesting of complex function blocks as a tree and keeps it in step with the
 * canvas of the current program control. Setting Program rebuilds the tree, storing each node's
 * ComplexFunctionBlock in its Tag, and hooks the canvas's ComplexFunctionBlockSet event once per
 * program control. Selecting a node puts its block on the canvas; when the canvas changes block,
 * the matching node is selected and that block's add and delete events are followed so child
 * complex blocks appear and vanish in the tree.
 */
using System.Windows.Controls;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Media.Effects;

namespace FunctionBlockDesigner
{
    public class ProgramTreeView : TreeView
    {
        /// <summary>
        /// Get/set the program 
        /// </summary>
        public Program Program
        {
            get
            {
                return m_program;
            }
            // A different program while a program control exists clears m_bInitialized, so
            // PopulateTreeview hooks the canvas of the control that is current now.
            set
            {
                // Kind of dumb: if we add or remove a program, the current program control resets, so we need to rebuild
                if (MainWindow.Window.CurrentProgramControl != null && value != m_program)
	            {
		            m_bInitialized = false;
	            }

                m_program = value;
                PopulateTreeview();
            }
        }
 
      #region Protected Methods
        private void PopulateTreeview()
        {            
            // m_bInitialized stays false while no program control exists, so the hookup is retried
            // on each later rebuild.
            if (!m_bInitialized && MainWindow.Window.CurrentProgramControl != null)
            {                
                // Hookup sync with canvas changes
                MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlockSet -= new PageCanvas.ComplexFunctionBlockSetHandler(OnCanvasComplexFunctionBlockSet);
                // The removal on the line before keeps this handler from being attached twice when
                // the same canvas is hooked again.
                MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlockSet += new PageCanvas.ComplexFunctionBlockSetHandler(OnCanvasComplexFunctionBlockSet);

                m_bInitialized = true;
            }

            // BeginInit and EndInit bracket the clear and rebuild as one initialization of the
            // control.
            BeginInit();   

            Items.Clear();
            if (m_program != null)
            {
                if (m_program.ComplexFunctionBlock != null)
                {                                    
                    TreeViewItem childNode = new TreeViewItem();
                    // The root node is titled with the current program's name from MainWindow
                    // rather than its block's name.
                    AddComplexBlock(m_program.ComplexFunctionBlock, childNode, MainWindow.Window.CurrentProgram.ProgramName);                    
                    Items.Add(childNode);
                }
            }
            EndInit(); 
        }
        /// <summary>
        /// Fills item for complexBlock and recurses into every child that is itself a
        /// ComplexFunctionBlock, so simple blocks get no node. A null strName uses the block's own
        /// name, so only the root passes one.
        /// </summary>
        private void AddComplexBlock(ComplexFunctionBlock complexBlock, TreeViewItem item, string strName)
        {
            if (complexBlock != null)
            {
                if (strName == null)
                    item.Header = complexBlock.Name;
                else
                    item.Header = strName;        
                item.IsExpanded = true;
                item.Tag = complexBlock;

                // Getcomplex blocks            
                TreeViewItem childNode;
                foreach (FunctionBlock block in complexBlock.FunctionBlocks)
                {
                    if (block is ComplexFunctionBlock)
                    {
                        ComplexFunctionBlock childBlock = (ComplexFunctionBlock)block;
                        //we have a child complex block
                        childNode = new TreeViewItem();
                        AddComplexBlock(childBlock, childNode, null);
                        item.Items.Add(childNode);
                    }
                }
            }
        }
        /// <summary>
        /// Builds the subtree for complexBlock and appends it as the last child of item, as done
        /// when a block is added on the canvas.
        /// </summary>
        private void AddChildComplexBlock(ComplexFunctionBlock complexBlock, TreeViewItem item)
        {
            TreeViewItem childNode = new TreeViewItem();
            AddComplexBlock(complexBlock, childNode, null);
            item.Items.Add(childNode);
        }
        protected override void OnSelectedItemChanged(RoutedPropertyChangedEventArgs<object> e)
        {
            base.OnSelectedItemChanged(e);
            TreeView senderTree = (TreeView)e.Source;
            TreeViewItem item = (TreeViewItem)(senderTree.SelectedItem);
            if (item != null && MainWindow.Window.CurrentProgramControl != null)
            {
                // Moving to another page leaves no block of the page left in the property editor.
                if (MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock != (ComplexFunctionBlock)item.Tag)
                {
                    MainWindow.Window.OnFunctionBlockSelected(null);
                }
                MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock = (ComplexFunctionBlock)item.Tag;
            }
        }
        #endregion
        #region Interface Methods
        // Syncs treeview with canvas proper complex block
        public void OnCanvasComplexFunctionBlockSet(ComplexFunctionBlock complexBlock)
        {
            if (m_currentCFB != null)
            {
                m_currentCFB.FunctionBlockAdded -= new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockAdded);
                m_currentCFB.FunctionBlockDeleted -= new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockDeleted);
            }

            m_currentCFB = complexBlock;
            if (m_currentCFB != null)
            {
                m_currentCFB.FunctionBlockAdded += new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockAdded);
                m_currentCFB.FunctionBlockDeleted += new ComplexFunctionBlock.FunctionBlockHandler(OnFunctionBlockDeleted);
            }

            if (complexBlock != null && Items.Count > 0)
            {
                TreeViewItem nodeStart = (TreeViewItem)(Items[0]);
                SelectNode(nodeStart, complexBlock);               
            }
        }
        // Adds child complex block node to list
        public void OnFunctionBlockAdded(FunctionBlock block)
        {
            // The new node goes under m_currentCFB's node, so the block is taken to have been
            // added to the block shown on the canvas; nothing happens if that node is not in the
            // tree.
            if (block is ComplexFunctionBlock)
            {
                ComplexFunctionBlock childComplexFB = (ComplexFunctionBlock)block;
                if (m_currentCFB != null && childComplexFB != null && Items.Count > 0)
                {
                    TreeViewItem itemParent = FindNode((TreeViewItem)(Items[0]), m_currentCFB);
                    if (itemParent != null)
                    {
                        // We found a complex function block - add it...
                        AddChildComplexBlock(childComplexFB, itemParent);
                    }
                }
            }
        }
        // Removes complex block node from list
        public void OnFunctionBlockDeleted(FunctionBlock block)
        {
            // The whole tree is searched from the root, and the found node is removed together
            // with its subtree from its parent's items.
            if (block is ComplexFunctionBlock)
            {
                ComplexFunctionBlock childComplexFB = (ComplexFunctionBlock)block;
                if (m_currentCFB != null && childComplexFB != null && Items.Count > 0)
                {
                    TreeViewItem itemChild = FindNode((TreeViewItem)(Items[0]), childComplexFB);
                    if (itemChild != null)
                    {
                        // We found a complex function block - remove it...
                        if (itemChild.Parent != null)
                        {
                            TreeViewItem itemTreeParent = (TreeViewItem)(itemChild.Parent);
                            itemTreeParent.Items.Remove(itemChild);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search from itemStart, comparing each Tag with complexBlock by reference
        /// since Tag is an object, and returning the first match or null. For example, with root A
        /// holding B and C, and B holding D, a search for C visits A, B, D, then C.
        /// </summary>
        private TreeViewItem FindNode(TreeViewItem itemStart, ComplexFunctionBlock complexBlock)
        {
            TreeViewItem item = null;
            if (itemStart.Tag == complexBlock)
            {
                item = itemStart;
            }
            else
            {
                foreach (object oChild in itemStart.Items)
                {
                    TreeViewItem itemChild = (TreeViewItem)oChild;
                    item = FindNode(itemChild, complexBlock);
                    if (item != null)
                        break;
                }
            }
            return (item);
        }
        private void SelectNode(TreeViewItem itemStart, ComplexFunctionBlock complexBlock)
        {
            TreeViewItem item = FindNode(itemStart, complexBlock);                
            if (item != null)
            {
                // Setting IsSelected runs OnSelectedItemChanged, which assigns this same block to
                // the canvas.
                item.IsSelected = true;
                item.Focus();
            }
        }
        // Sync's name in treeview with name in canvas or dialog window
        public void UpdateName(ComplexFunctionBlock block)
        {            
            // Does nothing unless some canvas block is tracked; the header is written only when it
            // differs from block.Name.
            if (m_currentCFB != null && block != null && Items.Count > 0)
            {
                TreeViewItem itemChild = FindNode((TreeViewItem)(Items[0]), block);
                if (itemChild != null)
                {
                    if (itemChild.Header.ToString() != block.Name)
                        itemChild.Header = block.Name;
                }
            }
        }
        #endregion
        #region Private Fields
        /// <summary>
        /// m_program is the program shown, m_bInitialized records whether the current program
        /// control's canvas is hooked, and m_currentCFB is the block whose add and delete events
        /// are followed.
        /// </summary>
        Program m_program;
  		bool m_bInitialized = false;
        ComplexFunctionBlock m_currentCFB = null;
	    #endregion
	}
}
