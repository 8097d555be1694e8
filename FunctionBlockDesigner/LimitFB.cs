/*
 * Defines a Limit function block for the designer canvas, with one input pin R1, one output pin
 * and three float settings: High, Low and Velocity. The settings are edited through attributed
 * properties, drawn on the block when details are shown, compared in Equals, and saved through
 * both the XML archive and the TorbeFen archive. While debugging, UpdateLockedPins packs locked
 * pin values and flags into a LimitDat and sends it to the communication library, and
 * UpdateDebugValues reads a LimitDat back into the pins.
 */
using System;
using System.Windows;
using System.Windows.Media;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
  /// <summary>
  /// Debug snapshot exchanged with the communication library; this file reads or writes only Flags,
  /// Input and Output, and the other fields keep whatever GetStruct returned.
  /// </summary>
  public struct LimitDat
  {
    public byte Flags;
    public float Input;
    public float High;
    public float Low;
    public float Output;
    public float Velocity;
    public float OldInput;
    public float OldHigh;
    public float OldLow;
  };

  public class LimitFunctionBlock : FunctionBlock, IOutput
  {
    public override string ImageResourcePath
    {
      get { return @"images\Limit.gif"; }
    }

    public const byte DebugArray = 111;

    private Pin m_R1;
    private Pin m_Output;

    /// <summary>
    /// Backing fields for the three settings; they start at zero and are copied into both archive
    /// formats.
    /// </summary>
    float m_fHigh = 0.0f;
    float m_fLow = 0.0f;
    float m_fVelocity = 0.0f;


    [ArrayAssignment( 60 )]
    [FBConfigurableProperty( SortOrder = 1 )]
    public Pin R1 { get { return m_R1; } set { m_R1 = value; } }


    [ArrayAssignment( 61 )]
    [FBConfigurableProperty( SortOrder = 1 )]
    public Pin Output { get { return m_Output; } set { m_Output = value; } }


    [FBConfigurableProperty( SortOrder = -9999 )]
    [ArrayAssignment( 56 )]
    public override String Name
    {
      get { return m_strName; }
      // Trims the text and passes it through EnsureUniqueName before storing it; a null value
      // throws from Trim.
      set { m_strName = EnsureUniqueName( value.Trim() ); }
    }


    [FBConfigurableProperty( SortOrder = 1 )]
    [ArrayAssignment( 57 )]
    public float High { get { return m_fHigh; } set { m_fHigh = value; } }


    [ArrayAssignment( 58 )]
    [FBConfigurableProperty( SortOrder = 2 )]
    public float Low { get { return m_fLow; } set { m_fLow = value; } }


    [FBConfigurableProperty( SortOrder = 3 )]
    [ArrayAssignment( 59 )]
    public float Velocity { get { return m_fVelocity; } set { m_fVelocity = value; } }

    public LimitFunctionBlock()
      : base()
    {
      m_strLongNamePrefix = "Lmt";
      m_strType = "Limit";
      // Assigned through the Name setter so the default also goes through EnsureUniqueName.
      this.Name = "Block";
      m_color = Colors.LightSalmon;

      m_R1 = new Pin( this, PinType.ValueConsumer, "R1" );
      m_Output = new Pin( this, PinType.ValueSupplier );

      this.Initialize();
    }

    /// <summary>
    /// Updates the locked property values. 
    /// </summary>
    public override void UpdateLockedPins()
    {
      // Starts empty so only pins locked right now set a bit; for example, with only Output
      // locked, Flags ends up as LOCKOUTPUT.
      OperDatFlags flagsUsed = OperDatFlags.NONE;

      LimitDat limitStructure6000 = GetStruct<LimitDat>();

      if (R1.IsLocked)
      {
        flagsUsed |= OperDatFlags.LOCKREG1;
        limitStructure6000.Input = R1.LockedValue;
      }

      if (Output.IsLocked)
      {
        flagsUsed |= OperDatFlags.LOCKOUTPUT;
        limitStructure6000.Output = Output.LockedValue;
      }

      // The flags byte is rebuilt on every call, so a pin unlocked since the last call has its bit
      // cleared.
      limitStructure6000.Flags = (byte)flagsUsed;

      // Get the xS address of the debug array.
      XSeriesAddress xsa = new XSeriesAddress(
        R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber( this ), m_R1.Address.Register );

      // Send the structure to the communication library.
      Communications.UpdateDebugPinValue<LimitDat>( xsa, limitStructure6000 );
    }

    /// <summary>
    /// Updates the debug values. 
    /// </summary>
    /// <param name="oDebugStruct"></param>
    public override void UpdateDebugValues( object oDebugStruct )
    {
      // Any other struct type is ignored, so a packet meant for another block type leaves these
      // pins as they are.
      if (oDebugStruct is LimitDat)
      {
        LimitDat limitStructure6000 = (LimitDat)oDebugStruct;

        // Each pin gets its value together with a test of its own lock bit in Flags.
        UpdateDebugPin( R1, limitStructure6000.Input, limitStructure6000.Flags, OperDatFlags.LOCKREG1 );
        UpdateDebugPin( Output, limitStructure6000.Output, limitStructure6000.Flags, OperDatFlags.LOCKOUTPUT );
      }
    }

    /// <summary>
    /// Draws the block appearance. 
    /// </summary>
    /// <param name="dc"></param>
    /// <param name="iHighlight">Setting highlight to anything but 0 will cause the display to highlight the block.</param>
    /// <param name="dOffsetX">Offset to draw the block.</param>
    /// <param name="dOffsetY">Offset to draw the block.</param>
    internal override void RenderFunctionBlockVisualContent( DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY )
    {
      // Only render this information if the details are turned on.
      if (MainWindow.Window.ShowBlockDetails)
      {
        // BlockScale multiplies the vertical text offsets below, so the text moves with the block
        // size.
        double dPinSpacing = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

        base.RenderFunctionBlockVisualContent( dc, iHighlight, dOffsetX, dOffsetY );

        FormattedText formattedText = FormatText( String.Format( "Hi: {0:f2} ", m_fHigh ) );

        double dTextWidth = formattedText.Width;
        // Centers the Hi line; for example, block width 100 and text width 40 at offset 0 give x =
        // 30. The Lo and Vel lines reuse this left edge, so all three lines start at the same x.
        double dLeftCornerX = dOffsetX + (m_dWidth - dTextWidth) / 2;

        dc.DrawText( formattedText, new Point( dLeftCornerX, dOffsetY + dPinSpacing * 25 ) );

        formattedText = FormatText( String.Format( "Lo: {0:f2}", m_fLow ) );
        dTextWidth = formattedText.Width;
        dc.DrawText( formattedText, new Point( dLeftCornerX, dOffsetY + dPinSpacing * 35 ) );

        formattedText = FormatText( String.Format( "Vel: {0:f2}", m_fVelocity ) );
        dTextWidth = formattedText.Width;
        dc.DrawText( formattedText, new Point( dLeftCornerX, dOffsetY + dPinSpacing * 75 ) );
      }
    }

    public override string HelpString()
    {
      string strHelp = "Limit block";
      return strHelp;
    }

    public override int GetHashCode()
    {
      // The hash text is the base hash followed by High, Low and Velocity. R1 is compared in
      // Equals but left out here, which only makes hashes collide more often.
      string strHash = String.Format( "{0}{1}{2}{3}", 
        // This should have a consistent hash.
        base.GetHashCode(),
        High, Low, Velocity );

      // Generate a new hash based upon our string
      return strHash.GetHashCode();
    }

    public override bool Equals( object obj )
    {
      bool bAreEqual = false;

      if (obj is LimitFunctionBlock)
      {
        // Check the base class first.
        bAreEqual = base.Equals( obj );

        if (bAreEqual)
        {
          LimitFunctionBlock limitBlock = (LimitFunctionBlock)obj;

          // Beyond the base class, only R1 and the three settings are compared; the Output pin is
          // not.
          if (R1.Equals( limitBlock.R1 )
            && (High == limitBlock.High)
            && (Low == limitBlock.Low)
            && (Velocity == limitBlock.Velocity)
            )
          {
            bAreEqual = true;
          }
          else
            bAreEqual = false;
        }
      }

      return bAreEqual;
    }

    /// <summary>
    /// Serializes function block information.
    /// </summary>
    /// <param name="ar"></param>
    /// <param name="strInstance" ></param>
    public override void SerializeAll( XmlArchive ar, string strInstance )
    {
      ar.SerializeClass<LimitFunctionBlock>( strInstance, this );
    }

    /// <summary>
    /// Serializes class members.
    /// </summary>
    /// <param name="ar"></param>
    public override void SerializeBody( XmlArchive ar )
    {
      if (ar.IsStoring)
      {
        base.SerializeBody( ar );

        ar.Write<Pin>( "R1", m_R1 );
        ar.Write<float>( "High", m_fHigh );
        ar.Write<float>( "Low", m_fLow );
        ar.Write<float>( "Velocity", m_fVelocity );
      }
      else
      {
        base.SerializeBody( ar );

        ar.Read( "R1", ref m_R1 );
        // Read may replace m_R1 with a new Pin, so its owner reference is set back to this block.
        m_R1.FunctionBlock = this;

        ar.Read<float>( "High", ref m_fHigh );
        ar.Read<float>( "Low", ref m_fLow );
        ar.Read<float>( "Velocity", ref m_fVelocity );

        // Output has no element of its own in this body; on load it goes through
        // CorrectPinInstanceValue instead.
        CorrectPinInstanceValue( ar, m_Output );
      }
    }

    /// <summary>
    /// Archived function block values with the torbefen archive.
    /// </summary>
    /// <param name="ar"></param>
    public override void Serialize( TorbeFen.Archive ar )
    {
      // Serialize the base class first.
      base.Serialize( ar );

      // Write and read order must match (R1, High, Low, Velocity, after the base data); changing
      // one side alone misreads every later value.
      if (ar.IsStoring)
      {
        // Store our elements.
        ar.Write( m_R1 );

        ar.Write( m_fHigh );
        ar.Write( m_fLow );
        ar.Write( m_fVelocity );
      }
      else
      {
        // Load our elements.
        ar.Read( ref m_R1 );
      // Restores the owner link on the loaded pin, as SerializeBody does.
      m_R1.FunctionBlock = this;

        m_fHigh = ar.ReadFloat();
        m_fLow = ar.ReadFloat();
        m_fVelocity = ar.ReadFloat();
      }
    }
  }
}
