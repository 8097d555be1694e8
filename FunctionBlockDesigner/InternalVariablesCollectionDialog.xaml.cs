/*
 * Edits the current program's internal variables in a grid whose DataContext is the program's
 * IVMgr, and every change goes through that manager before the program is flagged as modified.
 * Grid row indexes are offset by m_iNumUnassigned before indexing the manager's m_lstVars; that
 * count is taken once, when the window loads. Delete also scans every function block in the
 * program so that variable blocks never point at a removed variable. ChangeButtonVisibility runs
 * on load and on each selection change, enabling buttons from the manager's CanMove checks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Windows.Media;


namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for InternalVariablesCollectionDialog.xaml
    /// </summary>
    public partial class InternalVariablesCollectionDialog : Window
    {
        #region Protected Members
        /// <summary>
        /// Offset from a grid row index to the matching position in IVMgr.m_lstVars. Insert and
        /// delete add it, while the single-row move handlers pass the grid index unchanged.
        /// </summary>
        protected int m_iNumUnassigned = 0;

        #endregion

        #region Ctors

        public InternalVariablesCollectionDialog()
        {
            InitializeComponent();
            // An owned window stays in front of the main window and is minimized or closed along
            // with it.
            this.Owner = MainWindow.Window;
            this.Background = SystemColors.ControlBrush;    //Best matches other dialogs
        }

        #endregion // Ctors

        #region Event Handlers

        /// <summary>
        /// Standard initialization for Wpf dialog
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Win32.UpdateMinimizeMaximizeBoxes(this, false, false);
            DataContext = MainWindow.Window.CurrentProgram.IVMgr;
            // The offset is read only here, so it reflects the list as it stood when the dialog
            // opened.
            m_iNumUnassigned = MainWindow.Window.CurrentProgram.IVMgr.NumInitalUnassigned();
            ChangeButtonVisibility();
        }

        /// <summary>
        /// Adds a variable that copies the selected row's array name, type and persistence, under
        /// the first free name of the form ArrayName_j.
        /// </summary>
        private void btnInsert_Click(object sender, RoutedEventArgs e)
        {
            if (dgIV.SelectedItem != null)
            {
                int iIndex = dgIV.SelectedIndex;
                InternalVariable sel = (InternalVariable)dgIV.SelectedItem;
                InternalVariable newVar = new InternalVariable();
                newVar.ArrayName = sel.ArrayName;
                newVar.VarType = sel.VarType;
                newVar.PersistValue = sel.PersistValue;

                bool exists = true;
                int j = 1;
                String name = String.Format("{0}_{1}", sel.ArrayName, j);
                // The scan restarts from the first variable after each clash, so the first unused
                // number wins. With Temp_1 and Temp_3 taken, j goes 1, 2 and the name is Temp_2.
                while (exists)
                {
                    exists = false;
                    foreach (InternalVariable var in MainWindow.Window.CurrentProgram.IVMgr.BindableVars)
                    {
                        if (var.VarName == name)
                        {
                            exists = true;
                            j++;
                            name = String.Format("{0}_{1}", sel.ArrayName, j);
                            break;
                        }
                    }
                }

                newVar.VarName = name;
                // The grid index is shifted by m_iNumUnassigned to address the manager's full
                // list.
                MainWindow.Window.CurrentProgram.IVMgr.InsertVar(dgIV.SelectedIndex + m_iNumUnassigned, newVar);
                MainWindow.Window.CurrentProgram.Modified = true;
                dgIV.SelectedIndex = iIndex + 1;
            }
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (dgIV.SelectedIndex >= 0)
            {
                // Deletion only happens while more than one variable exists, since variable blocks
                // that used the deleted entry are rebound to the first remaining list entry.
                if (MainWindow.Window != null && MainWindow.Window.CurrentProgram != null && MainWindow.Window.CurrentProgram.ComplexFunctionBlock != null && MainWindow.Window.CurrentProgramControl != null && MainWindow.Window.CurrentProgramControl.Canvas != null && MainWindow.Window.CurrentProgram.IVMgr.m_lstVars.Count > 1)
                {
                    int iIndex = dgIV.SelectedIndex;
                    // The same offset maps the selected row to the variable that will be removed.
                    InternalVariable var = MainWindow.Window.CurrentProgram.IVMgr.m_lstVars[iIndex + m_iNumUnassigned];

                    List<FunctionBlock> listFBsInCurrentProgram = new List<FunctionBlock>();
                    listFBsInCurrentProgram.AddRange(ComplexFunctionBlock.GetAllFunctionBlocks(MainWindow.Window.CurrentProgram.ComplexFunctionBlock, listFBsInCurrentProgram));

                    bool bHasAsked = false;
                    foreach (FunctionBlock fb in listFBsInCurrentProgram)
                    {
                        if (fb is VariableFunctionBlock)
                        {
                            VariableFunctionBlock vfb = fb as VariableFunctionBlock;
                            if (vfb.Variable.Equals(var))
                            {
                                //Ask permission to delete if there is a Variable FB in canvas that is bound to it
                                if (!bHasAsked)
                                {
                                    // The prompt appears at the first matching block, before any
                                    // block is rebound. Answering No therefore leaves everything
                                    // unchanged, and bHasAsked keeps later matches from asking
                                    // again.
                                    MessageBoxResult mbrResult = MessageBox.Show("There are Variable blocks in the current program that reference the item selected for deletion. Do you still wish to delete this variable?", "Delete variable", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);
                                    if (mbrResult != MessageBoxResult.Yes)
                                    {
                                        return;
                                    }
                                    bHasAsked = true;
                                }

                                // Blocks bound to the deleted variable are rebound to the first
                                // remaining list entry and redrawn, so none keep a reference to a
                                // removed variable.
                                vfb.Variable = MainWindow.Window.CurrentProgram.IVMgr.m_lstVars[(iIndex + m_iNumUnassigned == 0) ? 1 : 0];
                                // A rebound block shows a different variable, so its drawing on
                                // the canvas is refreshed. For example, deleting list entry 0
                                // rebinds to entry 1, and deleting entry 3 rebinds to entry 0.
                                MainWindow.Window.CurrentProgramControl.Canvas.UpdateFunctionBlockAppearance(vfb);
                            }
                        }
                    }

                    // Removal comes after every block has been rebound, while the replacement
                    // entry still sits at its old index.
                    MainWindow.Window.CurrentProgram.IVMgr.RemoveAt(iIndex + m_iNumUnassigned);
                    MainWindow.Window.CurrentProgram.Modified = true;

                    // Selection moves to the row above. When the first row was deleted, nothing is
                    // selected.
                    if (iIndex > 0)
                    {
                        dgIV.SelectedIndex = iIndex - 1;
                    }
                }
            }
        }

        private void btnMoveUpOneRow_Click(object sender, RoutedEventArgs e)
        {
            int iIndex = dgIV.SelectedIndex;
            // MoveUp returns false when nothing moved; in that case the program stays unmodified
            // and the selection stays put.
            bool bModified = MainWindow.Window.CurrentProgram.IVMgr.MoveUp(iIndex);

            if (bModified)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
                // The selection follows the moved row to its new position.
                dgIV.SelectedIndex = iIndex - 1;
            }

        }

        private void btnMoveDownOneRow_Click(object sender, RoutedEventArgs e)
        {
            int iIndex = dgIV.SelectedIndex;
            bool bModified = MainWindow.Window.CurrentProgram.IVMgr.MoveDown(iIndex);

            if (bModified)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
                dgIV.SelectedIndex = iIndex + 1;
            }

        }

        /// <summary>
        /// Only an explicit true from the dialog adds the variable. Cancel or closing returns false
        /// or null and discards ivNew.
        /// </summary>
        private void btnAddArray_Click(object sender, RoutedEventArgs e)
        {
            InternalVariable ivNew = new InternalVariable();
            ArrayDefinitionDialog adgd = new ArrayDefinitionDialog(this, ivNew);
            bool? bResult = adgd.ShowDialog();
            if (bResult != null)
            {
                if ((bool)bResult)
                {
                    // The first element of a new array is always named with the suffix _1, such as
                    // Temp_1 for array Temp.
                    ivNew.VarName = String.Format("{0}_1", ivNew.ArrayName);
                    MainWindow.Window.CurrentProgram.IVMgr.AddVar(ivNew);
                    MainWindow.Window.CurrentProgram.Modified = true;
                }
            }
        }

        private void dgIV_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            if (e.Row.Item is InternalVariable)
            {
                InternalVariable iv = e.Row.Item as InternalVariable;

                var bc = new BrushConverter();
                // The row colour comes from the variable's BackgroundColor string, parsed by the
                // WPF BrushConverter. If the result is not a SolidColorBrush, the cast yields
                // null.
                e.Row.Background = bc.ConvertFromString(iv.BackgroundColor) as SolidColorBrush;
            }
        }

        private void dgIV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ChangeButtonVisibility();
        }

        private void ChangeButtonVisibility()
        {
            // Without a selection, every row action is disabled. With one, the move buttons depend
            // on whether the manager allows that move.
            bool bVisibility = dgIV.SelectedIndex >= 0;

            if (bVisibility)
            {
                btnInsert.IsEnabled = true;
                btnDelete.IsEnabled = true;
                btnMoveUpOneRow.IsEnabled = MainWindow.Window.CurrentProgram.IVMgr.CanMoveUp(dgIV.SelectedIndex);
                btnMoveDownOneRow.IsEnabled = MainWindow.Window.CurrentProgram.IVMgr.CanMoveDown(dgIV.SelectedIndex);
                btnMoveArrayUpOneRow.IsEnabled = MainWindow.Window.CurrentProgram.IVMgr.CanMoveArrayUp(dgIV.SelectedIndex);
                btnMoveArrayDownOneRow.IsEnabled = MainWindow.Window.CurrentProgram.IVMgr.CanMoveArrayDown(dgIV.SelectedIndex);
            }
            else
            {
                btnInsert.IsEnabled = false;
                btnMoveUpOneRow.IsEnabled = false;
                btnMoveDownOneRow.IsEnabled = false;
                btnDelete.IsEnabled = false;
                btnMoveArrayUpOneRow.IsEnabled = false;
                btnMoveArrayDownOneRow.IsEnabled = false;
            }
        }

        private void dgIV_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Only committed edits mark the program as modified; a cancelled edit leaves the flag
            // alone.
            if (e.EditAction == DataGridEditAction.Commit)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
            }
        }

        private void btnMoveArrayUpOneRow_Click(object sender, RoutedEventArgs e)
        {
            int iIndex = dgIV.SelectedIndex;
            // MoveArray returns the row's new index. An unchanged index means the array could not
            // move, so nothing is flagged or reselected.
            int iNewIndex = MainWindow.Window.CurrentProgram.IVMgr.MoveArray(iIndex, true);
            if (iIndex != iNewIndex)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
                dgIV.SelectedIndex = iNewIndex;
            }
        }

        private void btnMoveArrayDownOneRow_Click(object sender, RoutedEventArgs e)
        {
            int iIndex = dgIV.SelectedIndex;
            // This mirrors the upward move; false asks MoveArray to move the array down.
            int iNewIndex = MainWindow.Window.CurrentProgram.IVMgr.MoveArray(iIndex, false);
            if (iIndex != iNewIndex)
            {
                MainWindow.Window.CurrentProgram.Modified = true;
                dgIV.SelectedIndex = iNewIndex;
            }
        }

        #endregion Event Handlers
    }
}
