/*
 * Defines a compare block with two value-consuming pins, R1 and R2, one value-supplying Output
 * pin, and an Operation taken from a set of relational and bitwise tests. Setting Operation and
 * loading from either archive both call UpdatePinState, so pin state follows the chosen operation.
 * While debugging, UpdateLockedPins packs the locked pin values and their lock bits into a
 * CompareDat and passes it to Communications. UpdateDebugValues spreads a received CompareDat back
 * over the three pins. Validation, equality, hashing and both serializers work from R1, R2 and
 * Operation, and none of them looks at Output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using X_Series_Comm;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    public class CompareFunctionBlock : FunctionBlock, IOutput
    {
        public const byte DebugArray = 102;

        /// <summary>
        /// Both serializers store the operation as the int value of these members, so renumbering a
        /// member changes which operation a stored program loads with. The text drawn on the block
        /// comes from m_eCFBOperation.Description().
        /// </summary>
        public enum CompareOperation
        {
            [System.ComponentModel.Description("None")]
            None = 0,
            [System.ComponentModel.Description("R1 EQ R2")]
            R1_EQ_R2 = 40,
            [System.ComponentModel.Description("R1 NE R2")]
            R1_NE_R2 = 41,
            [System.ComponentModel.Description("R1 GT R2")]
            R1_GT_R2 = 42,
            [System.ComponentModel.Description("R1 GE R2")]
            R1_GE_R2 = 43,
            [System.ComponentModel.Description("R1 LT R2")]
            R1_LT_R2 = 44,
            [System.ComponentModel.Description("R1 LE R2")]
            R1_LE_R2 = 45,

            /// <summary>
            /// These tests combine R1 and R2 with the operator shown in each Description and
            /// compare the result with zero. They use lower codes than the relational group above.
            /// </summary>
            [System.ComponentModel.Description("(R1 & R2) EQ 0")]
            R1_And_R2_EQ_0 = 30,
            [System.ComponentModel.Description("(R1 & R2) NE 0")]
            R1_And_R2_NE_0 = 31,
            [System.ComponentModel.Description("(R1 | R2) EQ 0")]
            R1_Or_R2_EQ_0 = 32,
            [System.ComponentModel.Description("(R1 | R2) NE 0")]
            R1_Or_R2_NE_0 = 33,
            [System.ComponentModel.Description("(R1 ^ R2) EQ 0")]
            R1_Pow_R2_EQ_0 = 34,
            [System.ComponentModel.Description("(R1 ^ R2) NE 0")]            
            R1_Pow_R2_NE_0 = 35
        };

        #region Attributes
        #region Private

        /// <summary>
        /// The constructor creates all three pins. Loading from an archive can replace R1 and R2,
        /// so both loaders set each pin's FunctionBlock back to this block afterwards.
        /// </summary>
        private Pin m_R1 = null;
        private Pin m_R2 = null;
        private Pin m_Output = null;

        #endregion //Private

        #region Public

        //-----------------------------------------------------------------------
        public override string ImageResourcePath
        {
            get { return @"images\Compare.gif"; }
        }
        //-----------------------------------------------------------------------
        [ArrayAssignment(17)]        
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin R1 { get { return m_R1; } set { m_R1 = value; } }

       //-----------------------------------------------------------------------
        [ArrayAssignment(18)]        
        [FBConfigurableProperty(SortOrder = 2)]
        public Pin R2 { get { return m_R2; } set { m_R2 = value; } }

       //-----------------------------------------------------------------------
        [ArrayAssignment(15)]        
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output { get { return m_Output; } set { m_Output = value; } }

        //-----------------------------------------------------------------------
        [ArrayAssignment(26)]
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get
            {
                return m_strName;
            }

            // The value is trimmed and then passed through EnsureUniqueName, so the stored name
            // can differ from what was assigned. A null value throws at Trim.
            set
            {
                string strNewName = value.Trim();
                string strUniqueName = EnsureUniqueName(strNewName);
                m_strName = strUniqueName;
            }
        }

        //---------------------------------------------------------------------------
        [ArrayAssignment(16)]        
        [FBConfigurableProperty]
        public CompareOperation Operation
        {
            get { return m_eCFBOperation; }
            // Every assignment reruns UpdatePinState, even when the same operation is assigned
            // again.
            set
            {
                m_eCFBOperation = value;
                UpdatePinState();
            }
        }
 

        #endregion //Public
        #endregion //Attributes

        /// <summary>
        /// While the value is None, ValidateFunctionBlock requires neither input pin.
        /// </summary>
        private CompareOperation m_eCFBOperation = CompareOperation.None;

        #region Constructor


        //-----------------------------------------------------------------------
        public CompareFunctionBlock()
        {
            m_strLongNamePrefix = "Cmp";
            m_strType   = "Compare";
            // The name goes through the property setter, so even the default "Block" is made
            // unique.
            this.Name   = "Block";
            m_color     = Colors.LightCoral;            

            // R1 and R2 consume values and Output supplies one. Only the two inputs get a label.
            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            m_R2 = new Pin(this, PinType.ValueConsumer, "R2");
            m_Output = new Pin(this, PinType.ValueSupplier);
                        
            // Initialize and UpdatePinState run only after all three pins exist, while Operation
            // still holds its None default.
            Initialize();
            UpdatePinState();
        }

        #endregion //Constructor

        #region Methods


        #region Public

        //-----------------------------------------------------------------------
        public override void UpdateLockedPins()
        {
            // Flags start empty. Each locked pin adds its bit and copies its locked value into the
            // struct. Fields of unlocked pins keep whatever GetStruct returned.
            OperDatFlags eFlags = (OperDatFlags)0;

            // Now its convenient to populate the copy out structure that goes with the block here
            CompareDat cdt = GetStruct<CompareDat>();

            if( this.R1.IsLocked )
            {
                eFlags |= OperDatFlags.LOCKREG1;
                cdt.Reg1   = R1.LockedValue;
            }



            if( this.R2.IsLocked )
            {
                eFlags |= OperDatFlags.LOCKREG2;
                cdt.Reg2   = R2.LockedValue;
            }

            if( this.Output.IsLocked )
            {
                eFlags |= OperDatFlags.LOCKOUTPUT;
                // In C#'s default unchecked context the cast keeps only the low 8 bits of the
                // locked value.
                cdt.Output = (byte) Output.LockedValue;
            }

            // Set the flags in the table
            cdt.Flags = (byte) eFlags;

            // Move the struct to the wireless transmit buffer
            XSeriesAddress addr = new XSeriesAddress(R1.Address.AppID, R1.Address.Instance, 
                                                     GetDebugArrayNumber(this), R1.Address.Register);
            // The address reuses R1's AppID, Instance and Register together with the number from
            // GetDebugArrayNumber. R1 therefore needs an Address even when only R2 or Output is
            // locked.
            Communications.UpdateDebugPinValue<CompareDat>(addr, cdt);
        }

        //---------------------------------------------------------------------------
        /// <summary>
        /// Called from the program generation run time simulation engine
        /// to update the debug pin values of this block as it runs
        /// </summary>
        public override void UpdateDebugValues(object oDebugStruct)
        {
            // Anything that is not a CompareDat, null included, is ignored. Each pin receives its
            // own value, the whole flag byte and the bit that belongs to that pin.
            if( oDebugStruct is CompareDat )
            {
                CompareDat cdt = (CompareDat)oDebugStruct;
                UpdateDebugPin(R1, cdt.Reg1, cdt.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(R2, cdt.Reg2, cdt.Flags, OperDatFlags.LOCKREG2);
                UpdateDebugPin(Output, cdt.Output, cdt.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }

        //-----------------------------------------------------------------------
        internal override void RenderFunctionBlockVisualContent(System.Windows.Media.DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            // When block details are hidden nothing is drawn, not even the base content.
            if( MainWindow.Window.ShowBlockDetails )
            {
                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
                
                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);

                FormattedText ft = FunctionBlock.FormatText(m_eCFBOperation.Description());
                double dWidth = ft.Width;
                // The text is centred in the block width and placed 70 units down, scaled by
                // BlockScale. For example, with m_dWidth 120, text width 40 and scale 1, it is
                // drawn at (dOffsetX + 40, dOffsetY + 70).
                dc.DrawText(ft, new Point(dOffsetX + (m_dWidth - dWidth) / 2.0, dOffsetY + 70 * dScale));
            }
        }

        //-----------------------------------------------------------------------
        public override List<ValidationItem> ValidateFunctionBlock()
        {
            List<ValidationItem> listIssues = new List<ValidationItem>();

            // Every operation other than None requires both inputs.
            bool bNeedR1Configured = !(Operation == CompareOperation.None);
            bool bNeedR2Configured = !(Operation == CompareOperation.None);

            bool bIsR1Configured = R1.IsFullyConfiguredNEW();
            bool bIsR2Configured = R2.IsFullyConfiguredNEW();

            ValidationItem vi;

            // A required pin that IsFullyConfiguredNEW rejects produces a "Pin assignment
            // required." item. A configured required pin produces no item.
            if (bNeedR1Configured && !bIsR1Configured)
            {
                vi = new ValidationItem(this, R1, bNeedR1Configured, "Pin assignment required.");
                listIssues.Add(vi);
            }

            // With None, each input still adds one item, worded by whether the pin is assigned, so
            // a None block always returns exactly two items.
            if (!bNeedR1Configured)
            {
                
                string strMsg = String.Empty;
                if( bIsR1Configured )
                {
                    strMsg = "Pin is assigned but not required.";
                }
                else
                {
                    strMsg = "Pin is not required.";
                }

                vi = new ValidationItem(this, R1, bNeedR1Configured, strMsg);                
                listIssues.Add(vi);
            }

            if (bNeedR2Configured && !bIsR2Configured)
            {
                vi = new ValidationItem(this, R2, bNeedR2Configured, "Pin assignment required.");
                listIssues.Add(vi);
            }

            // Are there unnecessary pin connections?  Check if they are assigned and not required
            if (!bNeedR2Configured)
            {
                String strMsg = String.Empty;

                if (bIsR2Configured)
                {
                    strMsg = "Pin is assigned but not required.";
                }
                else
                {
                    strMsg = "Pin is not required.";
                }

                vi = new ValidationItem(this, R2, bNeedR2Configured, strMsg);
                listIssues.Add(vi);
            }
                        
            return listIssues;
        }
        //---------------------------------------------------------------------------
        /// <summary>
        /// Retrieves a background help string for the block
        /// </summary>
        public override string HelpString()
        {
            return "Compare block";
        }

        //-----------------------------------------------------------------------
        public override int GetHashCode()
        {
            // The hash is built from a string of the base hash and the text of R1, R2 and
            // Operation, and then that string is hashed. Output is left out, as it is in Equals.
            string strToHash = String.Format("{0}{1}{2}{3}", base.GetHashCode(), R1.ToStringNullSafe(), R2.ToStringNullSafe(), Operation.ToStringNullSafe());
            return strToHash.GetHashCode();
        }

        //-----------------------------------------------------------------------
        public override bool Equals(object obj)
        {
            // Only another CompareFunctionBlock can be equal. base.Equals must hold first, and
            // then R1, R2 and Operation must all match.
            bool bResult = false;

            if( obj is CompareFunctionBlock )
            {
                bResult = base.Equals(obj);

                if( bResult )
                {
                    CompareFunctionBlock cfb = obj as CompareFunctionBlock;

                    bool bEquals = R1.Equals(cfb.R1) &&
                                   R2.Equals(cfb.R2) &&
                                   Operation == cfb.Operation;

                    if( bEquals )
                        bResult = true;
                    else
                        bResult = false;
                }

            }

            return bResult;
        }


        public override void SerializeAll(FunctionBlockDesigner.XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<CompareFunctionBlock>(strInstance, this);
        }

        //---------------------------------------------------------------------------
        public override void SerializeBody(XmlArchive ar)
        {
            // Storing and loading use the same order: base body, then R1, then R2, then Operation
            // as an int.
            if( ar.IsStoring )
            {
                base.SerializeBody(ar);
                ar.Write<Pin>("R1", m_R1);
                ar.Write<Pin>("R2", m_R2);
                ar.Write<int>("Operation", (int)m_eCFBOperation);
            }
            else
            {
                int iOperation = 0;

                base.SerializeBody(ar);

                ar.Read<Pin>("R1", ref m_R1);
                // Read may replace m_R1, so its owner link is reset to this block afterwards.
                m_R1.FunctionBlock = this;

                ar.Read<Pin>("R2", ref m_R2);
                m_R2.FunctionBlock = this;

                // If the archive has no Operation entry, the current value is kept, which is None
                // for a freshly built block. A stored int outside the enum is still cast and kept.
                m_eCFBOperation = ar.Read<int>("Operation", ref iOperation) ? (CompareOperation)iOperation : m_eCFBOperation;

                // Output is not among the stored fields. It is handed to CorrectPinInstanceValue
                // with the archive, and then UpdatePinState runs for the loaded operation.
                CorrectPinInstanceValue(ar, m_Output);
                UpdatePinState();
            }
        }
        //-----------------------------------------------------------------------
        public override void Serialize(TorbeFen.Archive ar)
        {
            // The base fields come first, then R1, R2 and the operation as an int, and loading
            // reads them back in the same order. Loading also rebuilds the input list before
            // updating pin state.
            base.Serialize(ar);

            if( ar.IsStoring )
            {
                ar.Write(m_R1);
                ar.Write(m_R2);
                ar.Write((int)m_eCFBOperation);
            }
            else
            {
                ar.Read(ref m_R1);
                ar.Read(ref m_R2);

                m_R1.FunctionBlock = this;
                m_R2.FunctionBlock = this;

                int iOperation = ar.ReadInt32();
                m_eCFBOperation = (CompareOperation)iOperation;

                InitializeInputList();
                UpdatePinState();
            }
        }

        #endregion //Public

        #region Protected


        #endregion //Protected

        #region Private

        #endregion //Private

        #endregion //Methods
    }
}
