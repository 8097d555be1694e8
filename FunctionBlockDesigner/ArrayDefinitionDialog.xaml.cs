/*
 * Defines a dialog that edits an internal variable as an array definition, and two canvas function
 * blocks: one bound to an internal variable, and one that applies a chosen arithmetic operation to
 * two register pins. The dialog shows the variable's array name, type and persist flag when it
 * loads. It writes the edited values straight back into that variable only when OK passes its name
 * check. The variable block keeps its variable both as an object and as a string; the string is
 * what gets saved, compared and hashed, and on load it is matched by VarName to find the object
 * again. The math block's operation decides which input pins validation requires, and locked pin
 * values travel to and from a debug struct.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    /// <summary>
    /// Interaction logic for ArrayDefinitionDialog.xaml
    /// </summary>
    public partial class ArrayDefinitionDialog : Window
    {
        /// <summary>
        /// Lookup of the current program's variables that are both assigned and non-empty, keyed by
        /// each variable's hash. It is filled once in the constructor, and Dictionary.Add throws
        /// ArgumentException if two qualifying variables share a hash.
        /// </summary>
        private Dictionary<string, InternalVariable> m_dictInternalVariables = new Dictionary<string, InternalVariable>();
        /// <summary>
        /// Hash of the edited variable, taken when the window loads and before OK can change any
        /// field.
        /// </summary>
        protected string m_strOriginalHash = null;
        /// <summary>
        /// The variable being edited; OK writes into this same instance rather than handing back a
        /// new one.
        /// </summary>
        protected InternalVariable m_var = null;

        public ArrayDefinitionDialog(Window windowOwner, InternalVariable var)
        {
            InitializeComponent();
            m_var = var;
            Owner = windowOwner;
            Background = SystemColors.ControlBrush;

            // With no program open, the enumeration is skipped and the lookup stays empty.
            if (MainWindow.Window.CurrentProgram != null)
            {
                MainWindow.Window.CurrentProgram.IVMgr.EnumerateVariables(
                    iv => { 
                        if ((iv.IsAssigned && (!iv.IsEmpty)))
                        {  
                            m_dictInternalVariables.Add(iv.GetVarHash(), iv); 
                        }
                    }
                );
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The name is trimmed before display; OK trims again before saving.
            string strName = m_var.ArrayName.Trim();

            txtName.Text = strName;
            int iSelection = 0;
            // Finds the combo item whose text equals the Description text of the variable's type
            // and selects it. For example, a match on the third item breaks with iSelection at 2.
            // With no match, the selection is left as it was.
            foreach (ComboBoxItem item in cboType.Items)
            {
                if (item.Content.ToString() == m_var.VarType.Description())
                {
                    cboType.SelectedIndex = iSelection;
                    break;
                }
                iSelection++;
            }
            chkPersist.IsChecked = m_var.PersistValue;
            // Captured after the controls are filled, so it reflects the variable as it was passed
            // in.
            m_strOriginalHash = m_var.GetVarHash();
        }

        /// <summary>
        /// An empty or all-space name shows a message and returns with the variable unchanged and
        /// the dialog still open. Otherwise every edited field is written to m_var and the window
        /// closes with a true result.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            string strName = txtName.Text.Trim();
            bool bPersist;
            if (string.IsNullOrEmpty(strName))
            {
                string strMessage = string.Format("Enter a name for the array.");
                MessageBox.Show(strMessage, Constants.AppName, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // IsChecked is a nullable bool; the indeterminate (null) state counts as not
            // persisted.
            if (chkPersist.IsChecked.HasValue && chkPersist.IsChecked.Value)
            {
                bPersist = true;
            }
            else bPersist = false;

            // Turns the combo's displayed text back into a type, the reverse of the Description
            // match done on load.
            InternalVariable.InternalVarType vt = InternalVariable.ConvertTextToVarType(cboType.Text);

            DialogResult = true;
            m_var.VarType = vt;
            m_var.ArrayName = strName;
            m_var.PersistValue = bPersist;
            // Accepting always clears the constant flag, the plain variable name and the value,
            // whatever they held before, so the variable is left holding only array fields.
            m_var.IsConstant = false;
            m_var.VarName = String.Empty;
            m_var.Value = null;
            Close();
        }

        /// <summary>
        /// Only the result is set; m_var is not touched. In WPF, setting DialogResult on a window
        /// shown with ShowDialog closes it.
        /// </summary>
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }

    /// <summary>
    /// Function Block that is used for getting/setting internal variables
    /// </summary>
    public class VariableFunctionBlock : FunctionBlock
    {
        /// <summary>
        /// For determining which ival we're associating with
        /// </summary>
        private string m_strVariable = string.Empty;

        /// <summary>
        /// The bound variable object. After a load it is found by comparing each program variable's
        /// VarName with the saved m_strVariable. If nothing matches, it keeps whatever it held
        /// before.
        /// </summary>
        private InternalVariable m_ivVar = null;

        /// <summary>
        /// Constructor
        /// </summary>
        public VariableFunctionBlock()
        {
            m_strLongNamePrefix = "Var";
            m_strType = "Variable";
            Name = "Block";
            m_color = Colors.MediumOrchid;
            // The output is a value supplier and the input a reference supplier; both pins exist
            // before Initialize is called.
            m_Output = new Pin(this, PinType.ValueSupplier);
            m_Input = new Pin(this, PinType.ReferenceSupplier);
            Initialize();

            //This will turn into an empty partial parameter
            Variable = InternalVariable.UnassignedVar;
        }

        private Pin m_Input;
        /// <summary>
        /// The only input pin; GetInputs returns it and InitializeInputList adds it.
        /// </summary>
        public Pin Input
        {
            get { return m_Input; }
            set { m_Input = value; }
        }

        private Pin m_Output;
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }

        #region FunctionBlock implementation

        public override string ImageResourcePath
        {
            get
            {
                return "images\\Variable.gif";
            }
        }

        /// <summary>
        /// Name of the block.
        /// Due to the SortOrder attribute, the Name property will show up
        /// as the first item in the Properties window in MainWindow
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get
            {
                return base.m_strName;
            }
            set
            {
                // The value is trimmed and passed through EnsureUniqueName, so the stored name may
                // differ from the one assigned.
                m_strName = this.EnsureUniqueName(value.Trim());
            }
        }

        [FBConfigurableProperty(SortOrder = 1)]
        public InternalVariable Variable
        {
            get
            {
                return m_ivVar;
            }
            // Updates the object, its string form and the block name together, so the block is
            // renamed to the variable's VarName (subject to EnsureUniqueName) on each assignment.
            set
            {
                m_ivVar = value;
                m_strVariable = value.ToStringNullSafe();
                Name = value.VarName;
            }
        }

        /// <summary>
        /// Builds a new one-element list holding Input on each call; bRefresh does not change the
        /// result.
        /// </summary>
        public override List<Pin> GetInputs(bool bRefresh)
        {
            return new List<Pin>() { Input };
        }

        protected override void InitializeInputList()
        {
            m_lstInputs.Add(Input);
        }

        /// <summary>
        /// The "Var:" line uses the saved string, so it appears even when no variable is assigned.
        /// </summary>
        protected FormattedText GetVariableFormattedText()
        {
            return FormatText(string.Format("Var:{0}", m_strVariable));
        }

        /// <summary>
        /// Gives "Constant" only for an assigned variable whose IsConstant is set. Every other case
        /// gives empty text, which still adds a measurable entry for sizing.
        /// </summary>
        protected FormattedText GetConstantFormattedText()
        {
            FormattedText ft;
            if (m_ivVar != null && m_ivVar.IsAssigned)
            {
                ft = FormatText(string.Format("{0}",
                    (Variable != null && Variable.IsConstant) ? "Constant" : string.Empty));
            }
            else
            {
                ft = FunctionBlock.FormatText(""); 
            }
            return ft;
        }

        /// <summary>
        /// Shows the array name of an assigned variable, or empty text otherwise.
        /// </summary>
        protected FormattedText GetDescriptionFormattedText()
        {
            FormattedText ft;
            if (m_ivVar != null && m_ivVar.IsAssigned)
            {
                ft = FormatText(string.Format("{0}", m_ivVar.ArrayName));
            }
            else
            {
                ft = FunctionBlock.FormatText("");
            }
            return ft;
        }
        
        protected FormattedText GetValueFormattedText()
        {
            FormattedText ft; 
            if (m_ivVar != null && m_ivVar.IsAssigned)
            {
                ft = FormatText(string.Format("Value: {0}", m_ivVar.Value.ToString()));
            }
            else
            {
                ft = FunctionBlock.FormatText(""); 
            }
            return ft;
        }

        /// <summary>
        /// Before drawing, refreshes the output pin address from the variable manager's array and
        /// register for the bound variable. It then sizes the block to fit the title and all four
        /// detail lines, and draws in order: block, title, pins, details, highlight. Blocks and
        /// text are skipped when s_bShowBlocks is off, but pins are still drawn.
        /// </summary>
        internal override void Render(FunctionBlockVisual visual, DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (m_Output != null && m_ivVar != null && MainWindow.Window != null &&
                MainWindow.Window.CurrentProgram != null && MainWindow.Window.CurrentProgram.IVMgr != null)
            {
                int iArray; 
                int iRegister; 
                MainWindow.Window.CurrentProgram.IVMgr.GetArrayAndRegister(m_ivVar, out iArray, out iRegister);
                // The address combines the operations app ID, the program instance and the
                // manager's array and register. The casts keep only the low bits, so an array
                // value of 258 is stored as 2.
                m_Output.Address.AppID = Constants.OperationsAppID;
                m_Output.Address.Instance = (byte)MainWindow.Window.CurrentProgram.Instance;
                m_Output.Address.Array = (byte)iArray;
                m_Output.Address.Register = (ushort)iRegister;
            }
            double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
            Brush br = new SolidColorBrush(m_colorFont);
            // When the block height is at least 1.0, the title font is the title size times the
            // scale; otherwise the height also scales it. For example, height 0.5 and scale 2 give
            // the base title size.
            FormattedText ft = new FormattedText(LongName, System.Globalization.CultureInfo.GetCultureInfo("en-us"),
                FlowDirection.LeftToRight, new Typeface("Verdana"),
                (m_dHeight >= 1.0) ? FunctionBlock.s_dTitleFontSize * dScale :
                FunctionBlock.s_dTitleFontSize * m_dHeight * dScale, br);
            FormattedText ftVariable = GetVariableFormattedText();
            FormattedText ftProperty = GetDescriptionFormattedText();
            FormattedText ftValue = GetValueFormattedText();
            FormattedText ftConstant = GetConstantFormattedText();
            // All four detail texts are measured, even though some are drawn only when details are
            // shown, so the block size does not depend on that setting.
            ResizeToFitContent(ft, new FormattedText[] { ftVariable, ftProperty, ftValue, ftConstant }, dScale);
            FormattedText ftTitle, ftSubtitle;
            bool bSubtitleVisible;
            // The title may be split into a title and a subtitle; both are drawn only when the
            // subtitle is visible.
            ResizeToFitTitle(LongName, dScale, out ftTitle, out ftSubtitle, out bSubtitleVisible);

            if (FunctionBlock.s_bShowBlocks)
            {
                RenderBlock(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight);
                if (bSubtitleVisible)
                {
                    // The title is raised by 6% of its height, and the subtitle starts 70% of the
                    // title height below the top.
                    dc.DrawText(ftTitle, new Point(dOffsetX + 5.0 * dScale, dOffsetY - ftTitle.Height * 0.06));
                    dc.DrawText(ftSubtitle, new Point(dOffsetX + 5.0 * dScale, dOffsetY + ftTitle.Height * 0.7));
                }
                else
                {
                    dc.DrawText(ftTitle, new Point(dOffsetX + 5.0 * dScale, dOffsetY + 5.0 * dScale));
                }
            }
            RenderPins(dc, visual, dOffsetX, dOffsetY);
            if (FunctionBlock.s_bShowBlocks)
                RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

            // A positive highlight value adds the highlight outline last, so it sits on top of
            // everything else.
            if (iHighlight > 0)
            {
                RenderBlockHighlight(dc, dOffsetX, dOffsetY, m_dWidth, m_dHeight, FunctionBlock.s_penHighlight);
            }
        }

        /// <summary>
        /// Draws nothing unless block details are shown. Each line is centred as offset plus (width
        /// − text width) / 2; for example, width 120 and text width 40 give offset + 40. The lines
        /// sit at 25, 40 and 68 scaled units down, and the constant marker sits 15 units above the
        /// bottom.
        /// </summary>
        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                FormattedText ft = FormatText(string.Format("Var:{0}", m_strVariable));
                double dFTWidth = ft.Width;
                dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - dFTWidth) / 2.0), dOffsetY + 25.0*dScale));

                // Description, value and constant lines appear only for an assigned variable; the
                // "Var:" line is always drawn.
                if (m_ivVar != null && m_ivVar.IsAssigned)
                {
                    ft = GetDescriptionFormattedText();
                    dFTWidth = ft.Width;
                    dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - dFTWidth) / 2.0), dOffsetY + 40.0*dScale));

                    ft = GetValueFormattedText();
                    dFTWidth = ft.Width;
                    dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - dFTWidth) / 2.0), dOffsetY + 68.0*dScale));

                    FormattedText ftConstant = GetConstantFormattedText();
                    dFTWidth = ftConstant.Width;
                    // The constant marker is drawn in bold crimson so it stands apart from the
                    // other detail lines.
                    ftConstant.SetForegroundBrush(Brushes.Crimson);
                    ftConstant.SetFontWeight(FontWeights.Bold);  
                    dc.DrawText(ftConstant, new Point(dOffsetX + ((m_dWidth - dFTWidth) / 2.0), dOffsetY + m_dHeight - (15.0 * dScale)));
                }
            }
        }

        public override string HelpString()
        {
            return "Variable block";
        }

        public override List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> lstReturn = new List<ValidationItem>();

            // Reports the block as unassigned when it holds no variable or one equal to
            // UnassignedVar, which is the constructor's default.
            if ((Variable == null) || (Variable != null && Variable.Equals(InternalVariable.UnassignedVar)))
            {
                lstReturn.Add(new ValidationItem(this, null, true, "Variable block is unassigned"));
            }

            return lstReturn;
        }
        #endregion FunctionBlock implementation

        #region Auto properties
        /// <summary>
        /// Launches the internal variables dialog box
        /// </summary>
        [FBConfigurableProperty(SortOrder = 70, Description = "Configure")]
        public void Configure()
        {
            // Opens the internal variables collection dialog modally. Any exception is written to
            // the console and not rethrown. The block's own Variable is not changed here.
            try
            {
                InternalVariablesCollectionDialog dialog = new InternalVariablesCollectionDialog();
                dialog.ShowDialog(); 
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception displaying internal variables dialog: {0}", ex.ToString());
            }
        }
        #endregion Auto properties

        #region Overrides

        public override int GetHashCode()
        {
            // Mixes the base hash with the variable string, which matches Equals requiring both
            // base equality and the same string.
            string strHash = string.Format("{0}{1}", base.GetHashCode(), m_strVariable);
            return strHash.GetHashCode();
        }

        /// <summary>
        /// True only when obj is a VariableFunctionBlock, base.Equals succeeds, and both blocks
        /// hold the same variable string (an ordinal comparison).
        /// </summary>
        public override bool Equals(Object obj)
        {
            bool bReturn = false;

            if (obj is VariableFunctionBlock)
            {
                bReturn = base.Equals(obj);

                if (bReturn == true)
                {
                    VariableFunctionBlock vfb2 = obj as VariableFunctionBlock;
                    if (this.m_strVariable == vfb2.m_strVariable)
                    {
                        bReturn = true;
                    }
                    else
                    {
                        bReturn = false;
                    }
                }
            }

            return bReturn;
        }
        #endregion Overrides

        #region Serialization
        /// <summary>
        /// Serializes the block for xml output.  Note that the actual XML writing
        /// is handled by the XmlArchive read/write wrappers that are passed as parameters.
        /// </summary>
        /// <param name="ar"></param>
        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<VariableFunctionBlock>(strInstance, this); 
        }

        /// <summary>
        /// Handles the body of serialization for loading or saving an XML file.
        /// </summary>
        /// <param name="ar"></param>
        public override void SerializeBody(XmlArchive ar)
        {
            // Storing writes the base data, the output pin under "Location", then the variable
            // string. Loading reads the same keys.
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                ar.Write<Pin>("Location", m_Output);
                ar.Write("Variable", m_strVariable);
            }
            else
            {
                base.SerializeBody(ar);
                // After loading, the output pin is pointed back at this block and its label is
                // cleared. The input pin is given a copy of the output's address, so both pins
                // carry the same address.
                ar.Read<Pin>("Location", ref m_Output);
                m_Output.FunctionBlock = this;
                m_Output.Label = "";
                m_Output.Address.CopyTo(m_Input.Address);
                m_Input.FunctionBlock = this;
                m_Input.Label = "";
                ar.Read("Variable", ref m_strVariable);

                // Uses the block's assigned program. If several variables share the name, the last
                // one enumerated wins.
                if (AssignedProgram != null && AssignedProgram.IVMgr.m_lstVars != null)
                {
                    AssignedProgram.IVMgr.EnumerateVariables(
                        (item) => { if (item.VarName == this.m_strVariable) { this.m_ivVar = item; } }
                    ); 
                }
            }
        }
        /// <summary>
        /// The binary form has no keys, so the read order must match the write order: base data,
        /// output pin, variable string. The variable lookup here uses the main window's current
        /// program instead of the assigned one.
        /// </summary>
        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);
            if (ar.IsStoring)
            {
                ar.Write(m_Output);
                ar.Write(m_strVariable);
            }
            else
            {
                ar.Read(ref m_Output);
                m_Output.FunctionBlock = this;
                m_Output.Label = "";
                m_Output.Address.CopyTo(m_Input.Address);
                m_Input.FunctionBlock = this;
                m_Input.Label = "";
                m_strVariable = ar.ReadString();

                if (MainWindow.Window != null && MainWindow.Window.CurrentProgram != null &&
                    MainWindow.Window.CurrentProgram.IVMgr != null)
                {
                    MainWindow.Window.CurrentProgram.IVMgr.EnumerateVariables(
                        (iv) => { if (iv.VarName == this.m_strVariable) { this.m_ivVar = iv; } }
                    ); 
                }
            }
        }

        #endregion Serialization

    }

    /// <summary>
    /// Function block to support Math operations
    /// </summary>
    public class MathFunctionBlock : FunctionBlock, IOutput
    {
        public const byte DebugArray = 100;
        /// <summary>
        /// The numbers are what gets saved, since the operation is written as an int, and they are
        /// not in listing order; for example, R1_Mod_R2 is 13. Changing a number changes how
        /// existing saved blocks load, and the Description text is what the block displays.
        /// </summary>
        public enum MathOperation : int
        {
            [Description("None")]
            None = 0,
            [Description("R1 + R2")]
            R1_Plus_R2 = 1,
            [Description("R1 - R2")]
            R1_Minus_R2 = 2,
            [Description("R1 * R2")]
            R1_X_R2 = 3,
            [Description("R1 / R2")]
            R1_DivBy_R2 = 4,
            [Description("R1 % R2")]
            R1_Mod_R2 = 13,
            [Description("R1 ^ R2")]
            R1_Pow_R2 = 5,
            [Description("1 / R1")]
            DivBy_R1 = 12,
            [Description("SQRT(R1)")]
            SQRT_R1 = 6,
            [Description("ABS(R1)")]
            ABS_R1 = 10,
        };

        private Pin m_R1;

        [ArrayAssignment(9)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin R1
        {
            get { return m_R1; }
            set { m_R1 = value; }
        }

        private Pin m_R2;
        [ArrayAssignment(10)]
        [FBConfigurableProperty(SortOrder = 2)]
        public Pin R2
        {
            get { return m_R2; }
            set { m_R2 = value; }
        }

        #region FunctionBlock implementation

        public override string ImageResourcePath
        {
            get
            {
                return "images\\Math.gif";
            }
        }

        private Pin m_Output;
        [ArrayAssignment(7)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }

        /// <summary>
        /// Name of the block.
        /// Due to the SortOrder attribute, the Name property will show up
        /// as the first item in the Properties window in MainWindow
        /// </summary>
        [FBConfigurableProperty(SortOrder = -9999)]
        [ArrayAssignment(24)]
        public override string Name
        {
            get
            {
                return base.m_strName;
            }
            set
            {
                m_strName = this.EnsureUniqueName(value.Trim());
            }
        }

        /// <summary>
        /// Each assignment calls UpdatePinState, so pin state follows the operation; a new block
        /// starts at None.
        /// </summary>
        private MathOperation m_eOperation = MathOperation.None;
        [FBConfigurableProperty(Description = "Math operation")]
        [ArrayAssignment(8)]
        public MathOperation Operation
        {
            get
            {
                return m_eOperation;
            }
            set
            {
                m_eOperation = value;
                UpdatePinState(); 
            }
        }

        /// <summary>
        /// The two inputs are value consumers labelled R1 and R2. UpdatePinState runs after
        /// Initialize so the initial pins match the None operation.
        /// </summary>
        public MathFunctionBlock()
        {
            m_strLongNamePrefix = "Mth";
            m_strType = "Math";         
            Name = "Block";
            m_color = Color.FromArgb(0xff, 0xe7, 0xd6, 0x45);
            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            m_R2 = new Pin(this, PinType.ValueConsumer, "R2");
            m_Output = new Pin(this, PinType.ValueSupplier);
            Initialize();
            UpdatePinState(); 
        }

        /// <summary>
        /// Builds a debug struct holding the value and lock flag of each locked pin. Unlocked pins
        /// keep the struct defaults from GetStruct and leave their flag clear; for example, if only
        /// R2 is locked, Flags holds just LOCKREG2. The struct is sent to an address made from R1's
        /// app ID, instance and register, with the array number taken from GetDebugArrayNumber.
        /// </summary>
        public override void UpdateLockedPins()
        {
            OperDatFlags eFlags = ((OperDatFlags)0);
            MathDat mdStruct = FunctionBlock.GetStruct<MathDat>();
            if (R1.IsLocked)
            {
                eFlags |= OperDatFlags.LOCKREG1;
                mdStruct.Reg1 = R1.LockedValue;
            }
            if (R2.IsLocked)
            {
                eFlags |= OperDatFlags.LOCKREG2;
                mdStruct.Reg2 = R2.LockedValue;
            }
            if (Output.IsLocked)
            {
                eFlags |= OperDatFlags.LOCKOUTPUT;
                mdStruct.Output = Output.LockedValue;
            }
            // The accumulated flags are narrowed to a byte to fit the struct field.
            mdStruct.Flags = (byte)eFlags;
            X_Series_Comm.XSeriesAddress xsaAddr = new X_Series_Comm.XSeriesAddress((byte)R1.Address.AppID, R1.Address.Instance, FunctionBlock.GetDebugArrayNumber(this), R1.Address.Register);
            Communications.UpdateDebugPinValue<MathDat>(xsaAddr, mdStruct);
        }

        /// <summary>
        /// Ignores anything that is not a MathDat. Otherwise each pin receives its value and the
        /// state of its own lock flag.
        /// </summary>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            if (oDebugStruct is MathDat)
            {
                MathDat md = (MathDat)oDebugStruct;
                UpdateDebugPin(R1, md.Reg1, md.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R2, md.Reg2, md.Flags, OperDatFlags.LOCKREG2);
                UpdateDebugPin(Output, md.Output, md.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }

        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            if (MainWindow.Window.ShowBlockDetails)
            {
                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);
                // The operation's Description text is centred 70 scaled units below the top.
                FormattedText ft = FormatText(m_eOperation.Description());
                double dFTWidth = ft.Width;
                dc.DrawText(ft, new Point(dOffsetX + ((m_dWidth - dFTWidth) / 2.0), dOffsetY + (dScale * 70.0)));
            }
        }

        /// <summary>
        /// R1 is required for every operation except None; R2 is required only for the two-operand
        /// operations. A pin that is not required always produces an item, saying either that it is
        /// assigned anyway or that it is not required. For example, SQRT_R1 with both pins
        /// configured gives a single R2 item: "Pin is assigned but not required."
        /// </summary>
        public override List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> lstReturn = new List<ValidationItem>();

            bool bReq1 = (Operation != MathOperation.None);
            bool bReq2 = false;
            switch (Operation)
            {
                case MathOperation.None:
                case MathOperation.SQRT_R1:
                case MathOperation.ABS_R1:
                case MathOperation.DivBy_R1:
                    bReq2 = false;
                    break;
                // Catches every two-operand operation: plus, minus, times, divide, mod and power.
                default:
                    bReq2 = true;
                    break;
            }
            bool bPinConfig1 = R1.IsFullyConfiguredNEW();
            bool bPinConfig2 = R2.IsFullyConfiguredNEW();
            if (bReq1 && (!bPinConfig1))
            {
                ValidationItem vi = new ValidationItem(this, R1, bReq1, "Pin assignment required.");
                lstReturn.Add(vi);
            }
            if (!bReq1)
            {
                string strMessage = string.Empty;
                if (bPinConfig1)
                {
                    strMessage = "Pin is assigned but not required.";
                }
                else
                {
                    strMessage = "Pin is not required.";
                }
                ValidationItem vi = new ValidationItem(this, R1, bReq1, strMessage);
                lstReturn.Add(vi);
            }

            if (bReq2 && (!bPinConfig2))
            {
                ValidationItem vi = new ValidationItem(this, R2, bReq2, "Pin assignment required.");
                lstReturn.Add(vi);
            }
            if (!bReq2)
            {
                string strMessage = string.Empty;
                if (bPinConfig2)
                {
                    strMessage = "Pin is assigned but not required.";
                }
                else
                {
                    strMessage = "Pin is not required.";
                }
                ValidationItem vi = new ValidationItem(this, R2, bReq2, strMessage);
                lstReturn.Add(vi);
            }

            return lstReturn;
        }

        public override string HelpString()
        {
            return "Math block";
        }
        #endregion FunctionBlock implementation

        #region Overrides

        public override int GetHashCode()
        {
            // The hash combines the base hash, both pins' strings and the operation name, to go
            // with Equals, which compares the same members.
            string strHash = string.Format("{0}{1}{2}{3}", base.GetHashCode(), R1.ToStringNullSafe(), R2.ToStringNullSafe(), Operation.ToStringNullSafe());
            return strHash.GetHashCode();
        }

        public override bool Equals(Object obj)
        {
            bool bReturn = false;

            if (obj is MathFunctionBlock)
            {
                bReturn = base.Equals(obj);

                if (bReturn == true)
                {
                    MathFunctionBlock mfb2 = obj as MathFunctionBlock;
                    // Pins are compared with Pin.Equals and the operations by value, after base
                    // equality has already passed.
                    if ((this.R1.Equals(mfb2.R1)) && (this.R2.Equals(mfb2.R2)) && this.Operation == mfb2.Operation)
                    {
                        bReturn = true;
                    }
                    else
                    {
                        bReturn = false;
                    }
                }
            }

            return bReturn;
        }
        #endregion Overrides

        #region Serialization
        /// <summary>
        /// Serializes the block for xml output.  Note that the actual XML writing
        /// is handled by the XmlArchive read/write wrappers that are passed as parameters.
        /// </summary>
        /// <param name="ar"></param>
        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<MathFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// Handles the body of serialization for loading or saving an XML file.
        /// </summary>
        /// <param name="ar"></param>
        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                base.SerializeBody(ar);
                // Storing writes R1, R2 and the operation as an int under fixed keys.
                ar.Write<Pin>("R1", m_R1);
                ar.Write<Pin>("R2", m_R2);
                ar.Write<int>("Operation", (int)m_eOperation);
            }
            else
            {
                int iDummyForSuccessTest = 0;
                base.SerializeBody(ar);
                ar.Read<Pin>("R1", ref m_R1);
                m_R1.FunctionBlock = this;
                ar.Read<Pin>("R2", ref m_R2);
                m_R2.FunctionBlock = this;
                // The operation is replaced only when Read reports success. Otherwise it keeps its
                // current value, which is None for a new block.
                m_eOperation = ar.Read<int>("Operation", ref iDummyForSuccessTest) ? (MathOperation)iDummyForSuccessTest : m_eOperation;
                // The output pin is not read here; CorrectPinInstanceValue adjusts the existing
                // one, and then UpdatePinState syncs the pins with the loaded operation.
                CorrectPinInstanceValue(ar, m_Output);
                UpdatePinState(); 
            }
        }

        /// <summary>
        /// The binary order is base data, R1, R2, operation. An integer that matches no member is
        /// kept as that raw value after the cast.
        /// </summary>
        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);
            if (ar.IsStoring)
            {
                ar.Write(m_R1);
                ar.Write(m_R2);
                ar.Write((int)m_eOperation);
            }
            else
            {
                ar.Read(ref m_R1);
                ar.Read(ref m_R2);
                m_R1.FunctionBlock = this;
                m_R2.FunctionBlock = this;
                int iMathOp = ar.ReadInt32();
                m_eOperation = (MathOperation)iMathOp;
                UpdatePinState(); 
            }
        }

        #endregion Serialization

    }
}
