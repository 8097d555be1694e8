/*
 * Output block for values. The constructor swaps in a ValueConsumer input and a ValueSupplier
 * output labelled with the name. The input is the only pin offered for watching. The XML body adds
 * the input pin and rebinds it to this block on load.
 */
namespace FunctionBlockDesigner
{
    using System.Collections.Generic;

    public class ComplexValueOutput : ComplexOutputBase
    {
        public ComplexValueOutput()
            : base()
        {
            m_strLongNamePrefix = "CVO";
            m_strType = "ComplexValueOutput";
            Name = "Out";

            m_input = new Pin( this, PinType.ValueConsumer, "Input" );
            m_complexOutputPin = new Pin( null, PinType.ValueSupplier, Name );
            Initialize();
        }


        #region FunctionBlock Overrides
        public override string HelpString()
        {
            return "Complex Value Output.";
        }


        public override List<Pin> GetWatchPinList( bool bRefresh )
        {
            return new List<Pin> { m_input };
        }
        #endregion


        #region Serializing

        // Serialize with XML support
        public override void SerializeAll( XmlArchive ar, string strInstance )
        {
            ar.SerializeClass( strInstance, this );
        }


        // subclasses overwrite this to store their pertinent data
        public override void SerializeBody( XmlArchive ar )
        {
            if( ar.IsStoring == true )
            {
                base.SerializeBody( ar );
                ar.Write( "Input", m_input );
            }
            else
            {
                base.SerializeBody( ar );
                ar.Read( "Input", ref m_input );
                // Reading replaces the pin object, so its owner is reset to this block right
                // after.
                m_input.FunctionBlock = this;
            }
        }
        #endregion
    }
}
