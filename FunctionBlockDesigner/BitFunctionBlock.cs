/*
 * Defines a designer block that applies one bitwise operation to two value inputs, R1 and R2, and
 * supplies the result on an Output pin. The selected Operation decides which inputs validation
 * requires, and its Description text is drawn inside the block when details are shown. During
 * debugging, UpdateLockedPins packs locked pin values and their flag bits into a BitDat structure
 * sent through Communications, and UpdateDebugValues reads a BitDat back into the three pins. Both
 * the XML and the binary archive paths store R1, R2 and the operation as an int. On load they
 * rebind the pins to this block and call UpdatePinState.
 */
namespace FunctionBlockDesigner
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using FunctionBlockDesigner.Extensions;
    using X_Series_Comm;

    public class BitFunctionBlock : FunctionBlock, IOutput
    {
        /// <summary>
        /// Both serializers save the numeric value, so renumbering a member changes how saved
        /// blocks load. The numbers do not follow declaration order: OnesCompliment_R1 is 23,
        /// between R1_PowOr_R2 and R1_ShiftLeft_R2. Each Description string is the text drawn in
        /// the block body.
        /// </summary>
        public enum BitOperation
        {
            [Description( "None" )]
            None = 0,
            [Description( "R1 & R2" )]
            R1_And_R2 = 20,
            [Description( "R1 | R2" )]
            R1_Or_R2 = 21,
            [Description( "R1 ^| R2" )]
            R1_PowOr_R2 = 22,
            [Description( "R1 << R2" )]
            R1_ShiftLeft_R2 = 24,
            [Description( "R1 >> R2" )]
            R1_ShiftRight_R2 = 25,
            [Description( "~R1" )]
            OnesCompliment_R1 = 23,
            [Description( "!R1" )]
            Not_R1 = 26,
        }

        public const byte DebugArray = 101;

        private Pin m_R1;
        private Pin m_R2;
        private Pin m_Output;
        /// <summary>
        /// Starts at None, and an XML load that finds no Operation entry keeps whatever value is
        /// current.
        /// </summary>
        private BitOperation m_eBFBOperation = BitOperation.None;


        public override string ImageResourcePath { get { return "images\\Bit.gif"; } }

        [ArrayAssignment( 13 )]
        [FBConfigurableProperty( SortOrder = 1 )]
        public Pin R1 { get { return m_R1; } set { m_R1 = value; } }

        [FBConfigurableProperty( SortOrder = 2 )]
        [ArrayAssignment( 14 )]
        public Pin R2 { get { return m_R2; } set { m_R2 = value; } }

        [ArrayAssignment( 11 )]
        [FBConfigurableProperty( SortOrder = 1 )]
        public Pin Output { get { return m_Output; } set { m_Output = value; } }

        [FBConfigurableProperty( SortOrder = -9999 )]
        [ArrayAssignment( 25 )]
        public override string Name { get { return m_strName; } set { m_strName = EnsureUniqueName( value.Trim() ); } }

        [FBConfigurableProperty]
        [ArrayAssignment( 12 )]
        public BitOperation Operation {
            get { return m_eBFBOperation; }
            // Setting the operation calls UpdatePinState at once, so pin state follows every
            // change, including the one made during loading.
            set { m_eBFBOperation = value; UpdatePinState(); }
        }


        #region Constructors

        public BitFunctionBlock()
        {
            m_strLongNamePrefix = "Bit";
            m_strType = "Bit";
            Name = "Block";
            m_color = System.Windows.Media.Color.FromArgb( 255, 173, 192, 255 );

            // The pins are created before Initialize and UpdatePinState run, so both calls see all
            // three pins in place.
            m_R1 = new Pin( this, PinType.ValueConsumer, "R1" );
            m_R2 = new Pin( this, PinType.ValueConsumer, "R2" );
            m_Output = new Pin( this, PinType.ValueSupplier );
            Initialize();
            UpdatePinState();
        }

        #endregion


        #region FunctionBlock Overrides

        /// <summary>
        /// Flags are rebuilt from NONE on each call. For every locked pin the matching flag is ORed
        /// in and its LockedValue is cast to uint into the matching BitDat field. Fields of
        /// unlocked pins keep what GetStruct returned. The flags are narrowed to a byte before
        /// sending.
        /// </summary>
        public override void UpdateLockedPins()
        {
            var eFlags = OperDatFlags.NONE;
            var Dat = GetStruct<BitDat>();

            if( R1.IsLocked ) { eFlags |= OperDatFlags.LOCKREG1; Dat.Reg1 = ( uint )R1.LockedValue; }
            if( R2.IsLocked ) { eFlags |= OperDatFlags.LOCKREG2; Dat.Reg2 = ( uint )R2.LockedValue; }
            if( Output.IsLocked ) { eFlags |= OperDatFlags.LOCKOUTPUT; Dat.Output = ( uint )Output.LockedValue; }

            Dat.Flags = ( byte )eFlags;
            // The target address reuses R1's app ID, instance and register, and puts this block's
            // debug array number in place of the array.
            var xsAddress = new XSeriesAddress( R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber( this ), R1.Address.Register );
            Communications.UpdateDebugPinValue<BitDat>( xsAddress, Dat );
        }


        public override void UpdateDebugValues( object oDebugStruct )
        {
            // Any structure that is not a BitDat is ignored. Otherwise each pin gets its register
            // value and the flag bit that marks it as locked.
            if( oDebugStruct is BitDat )
            {
                var BitDebugStruct = ( BitDat )oDebugStruct;

                UpdateDebugPin( R1, BitDebugStruct.Reg1, BitDebugStruct.Flags, OperDatFlags.LOCKREG1 );
                UpdateDebugPin( R2, BitDebugStruct.Reg2, BitDebugStruct.Flags, OperDatFlags.LOCKREG2 );
                UpdateDebugPin( Output, BitDebugStruct.Output, BitDebugStruct.Flags, OperDatFlags.LOCKOUTPUT );
            }
        }


        // A virtual function that allows singular function blocks to render thier insides
        internal override void RenderFunctionBlockVisualContent( System.Windows.Media.DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY )
        {
            // When block details are hidden nothing is drawn here, not even the base content.
            if( MainWindow.Window.ShowBlockDetails )
            {
                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                base.RenderFunctionBlockVisualContent( dc, iHighlight, dOffsetX, dOffsetY );

                // center the text
                var txtOperation = FormatText( m_eBFBOperation.Description() );

                double dWidth = txtOperation.Width;

                // Centers the text horizontally: with a block width of 120 and a text width of 40,
                // the text starts at offset X + 40. It sits 70 scaled units below the top.
                dc.DrawText( txtOperation, new System.Windows.Point( dOffsetX + ( ( m_dWidth - dWidth ) / 2 ), dOffsetY + ( 70 * dScale ) ) );
            }
        }


        public override string HelpString()
        {
            return "Bit block";
        }


        /// <summary>
        /// R1 is required for every operation except None, and R2 only for the two-operand
        /// operations. A required pin that is not fully configured yields a "Pin assignment
        /// required." item. Each pin that is not required always yields an item saying whether it
        /// is assigned anyway. Example: Not_R1 with R1 wired gives a single item, for R2.
        /// </summary>
        public override List<ValidationItem> ValidateFunctionBlock()
        {
            var retVal = new List<ValidationItem>();
            bool bR1ShouldBeUsed = m_eBFBOperation != BitOperation.None;
            bool bR2ShouldBeUsed;

            switch( m_eBFBOperation )
            {
                case BitOperation.OnesCompliment_R1:
                case BitOperation.Not_R1:
                case BitOperation.None: bR2ShouldBeUsed = false; break;
                default: bR2ShouldBeUsed = true; break;
            }

            bool bR1IsUsed = R1.IsFullyConfiguredNEW();
            bool bR2IsUsed = R2.IsFullyConfiguredNEW();

            if( bR1ShouldBeUsed && !bR1IsUsed ) { retVal.Add( new ValidationItem( this, R1, bR1ShouldBeUsed, "Pin assignment required." ) ); }

            if( !bR1ShouldBeUsed )
            {
                string strAdditionalInfo = string.Empty;

                if( bR1IsUsed ) { strAdditionalInfo = "Pin is assigned but not required."; }
                else { strAdditionalInfo = "Pin is not required."; }

                retVal.Add( new ValidationItem( this, R1, bR1ShouldBeUsed, strAdditionalInfo ) );
            }

            if( bR2ShouldBeUsed && !bR2IsUsed ) { retVal.Add( new ValidationItem( this, R2, bR2ShouldBeUsed, "Pin assignment required." ) ); }

            if( !bR2ShouldBeUsed )
            {
                string strAdditionalInfo = string.Empty;

                if( bR2IsUsed ) { strAdditionalInfo = "Pin is assigned but not required."; }
                else { strAdditionalInfo = "Pin is not required."; }

                retVal.Add( new ValidationItem( this, R2, bR2ShouldBeUsed, strAdditionalInfo ) );
            }

            return retVal;
        }


        /// <summary>
        /// Combines the base hash with the R1, R2 and Operation strings, the same fields Equals
        /// compares; Output is in neither.
        /// </summary>
        public override int GetHashCode()
        {
            String strID = String.Format( "{0}{1}{2}{3}", base.GetHashCode(), R1.ToStringNullSafe(), R2.ToStringNullSafe(), ( Operation ).ToStringNullSafe() );

            return strID.GetHashCode();
        }


        /// <summary>
        /// True only when the other object is a BitFunctionBlock, base equality holds, and R1, R2
        /// and Operation all match.
        /// </summary>
        public override bool Equals( object obj )
        {
            bool retVal = false;

            if( obj is BitFunctionBlock )
            {
                retVal = base.Equals( obj );
                if( retVal )
                {
                    var objectAsBitFB = ( obj as BitFunctionBlock );

                    if( R1.Equals( objectAsBitFB.R1 ) && R2.Equals( objectAsBitFB.R2 ) && ( this.Operation == objectAsBitFB.Operation ) )
                    { retVal = true; }
                    else { retVal = false; }
                }
            }

            return retVal;
        }


        public override void SerializeAll( XmlArchive ar, string strInstance )
        {
            ar.SerializeClass( strInstance, this );
        }


        /// <summary>
        /// Storing and loading use the same order: base body, R1, R2, then the operation as an int.
        /// </summary>
        public override void SerializeBody( XmlArchive ar )
        {
            if( ar.IsStoring == true )
            {
                base.SerializeBody( ar );

                ar.Write( "R1", m_R1 );
                ar.Write( "R2", m_R2 );
                ar.Write( "Operation", ( int )m_eBFBOperation );
            }
            else
            {
                int iOperation = 0;

                base.SerializeBody( ar );

                // Reading replaces each pin object, so its FunctionBlock back-reference is set to
                // this block straight after.
                ar.Read( "R1", ref m_R1 ); m_R1.FunctionBlock = this;
                ar.Read( "R2", ref m_R2 ); m_R2.FunctionBlock = this;
                // legacy
                m_eBFBOperation = ( ar.Read( "Operation", ref iOperation ) )
                    ? ( BitOperation )iOperation
                    : m_eBFBOperation;

                // correct for legacy instance error
                CorrectPinInstanceValue( ar, m_Output );

                // Runs last, after the operation and pins are loaded and the output pin instance
                // has been corrected.
                UpdatePinState();
            }
        }


        /// <summary>
        /// Base data comes first in both directions, then R1, R2 and the operation as Int32; Output
        /// is not written on this path.
        /// </summary>
        public override void Serialize( TorbeFen.Archive ar )
        {
            base.Serialize( ar );

            if( ar.IsStoring )
            {
                ar.Write( m_R1 );
                ar.Write( m_R2 );
                ar.Write( ( int )m_eBFBOperation );
            }
            else
            {
                ar.Read( ref m_R1 );
                ar.Read( ref m_R2 );
                m_R1.FunctionBlock = this; m_R2.FunctionBlock = this;
                int iOperation = ar.ReadInt32();
                m_eBFBOperation = ( BitOperation )iOperation;

                UpdatePinState();
            }
        }

        #endregion
    }
}
