/*
 * Output block for references. The constructor swaps in a ReferenceSupplier input and a
 * ReferenceConsumer output pin labelled with the name, and the block offers no pins for locking.
 * Its XML body stores the output pin under the block's Name as the entry key. On load it creates
 * that pin, owned by Parent, when the pin is missing, or otherwise relabels it, and then reads it.
 */
namespace FunctionBlockDesigner
{
    using System.Collections.Generic;
    using System.Windows;

    public class ComplexReferenceOutput : ComplexOutputBase
    {
        public ComplexReferenceOutput()
            : base()
        {
            m_strLongNamePrefix = "CRO";
            m_strType = "ComplexReferenceOutput";
            Name = "PerOut";

            m_input = new Pin( this, PinType.ReferenceSupplier, "Input" );
            m_complexOutputPin = new Pin( null, PinType.ReferenceConsumer, Name );

            Initialize();
        }


        #region FunctionBlock Overrides
        public override string HelpString()
        {
            return "Complex Reference Output.";
        }


        public override List<Pin> GetLockableInputs( bool bRefresh )
        {
            // do not return this as a lockable input - the parent has this pin locked already as an output
            return new List<Pin>();
        }


        public override List<Pin> GetLockableOutputs( bool bRefresh )
        {
            // Outputs are not offered for locking either, so this block contributes no lockable
            // pins.
            return new List<Pin>();
        }
        #endregion


        #region Serializing

        public override void SerializeAll( XmlArchive ar, string strInstance )
        {
            ar.SerializeClass( strInstance, this );
        }


        public override void SerializeBody( XmlArchive ar )
        {
            if( ar.IsStoring == true )
            {
                base.SerializeBody( ar );
                ar.Write( Name, m_complexOutputPin );
            }
            else
            {
                // The base body is read first, so the Name used as the entry key is whatever the
                // base read leaves in place.
                base.SerializeBody( ar );

                if( m_complexOutputPin == null ) { m_complexOutputPin = new Pin( Parent, PinType.ReferenceConsumer, Name ); }
                else { m_complexOutputPin.Label = Name; }
                ar.Read( Name, ref m_complexOutputPin );
            }
        }
        #endregion
    }
}
