using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using X_Series_Comm;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
	public struct QueueDat
	{
		public byte Flags;
		public float Input;
		public float Output;
		public float Source;
		public UInt32 Interval;
		public byte Size;
		public byte Dbg;
	};

	public class QueueFunctionBlock : FunctionBlock, IOutput
	{
		public override string ImageResourcePath
		{
			get { return @"images\Queue.gif"; }
		}

		public const byte DebugArray = 108;

		private Pin m_R1;
		private Pin m_Source;
		private Pin m_Output;

		/// <summary>
		/// The interval defaults to zero; Serialize stores it as separate day, hour, minute, second
		/// and millisecond counts.
		/// </summary>
		TimeSpan m_tsInterval = new TimeSpan( 0, 0, 0 );
		short m_sSize = 0;

		[ArrayAssignment( 43 )]
		[FBConfigurableProperty( SortOrder = 1 )]
		public Pin R1 { get { return m_R1; } set { m_R1 = value; } }


		[ArrayAssignment( 45 )]
		[FBConfigurableProperty( SortOrder = 2 )]
		public Pin Source { get { return m_Source; } set { m_Source = value; } }

		[ArrayAssignment( 46 )]
		[FBConfigurableProperty( SortOrder = 1 )]
		public Pin Output { get { return m_Output; } set { m_Output = value; } }


		[FBConfigurableProperty( SortOrder = -9999 )]
		[ArrayAssignment( 41 )]
		public override String Name
		{
			get { return m_strName; }
			set { m_strName = EnsureUniqueName( value.Trim() ); }
		}

		[ArrayAssignment( 42 )]
		[FBConfigurableProperty( SortOrder = 1 )]
		public TimeSpan Interval { get { return m_tsInterval; } set { m_tsInterval = value; } }

		[FBConfigurableProperty( SortOrder = 2 )]
		[ArrayAssignment( 44 )]
		public short Size { get { return m_sSize; } set { m_sSize = value; } }


		public QueueFunctionBlock()
			: base()
		{
			m_strLongNamePrefix = "Que";
			m_strType = "Queue";
			this.Name = "Block";
			m_color = Color.FromArgb( 255, 173, 128, 214 );

			m_R1 = new Pin( this, PinType.ValueConsumer, "R1" );
			m_Source = new Pin( this, PinType.ValueConsumer, "Src" );
			m_Output = new Pin( this, PinType.ValueSupplier );

			this.Initialize();
		}

		/// <summary>
		/// Updates the locked property values. 
		/// </summary>
		public override void UpdateLockedPins()
		{
			OperDatFlags flagsUsed = OperDatFlags.NONE;

			// Starts from the current struct contents, so fields that are not locked keep their
			// values when the struct is sent back.
			QueueDat queueStructure12100 = GetStruct<QueueDat>();

			if (R1.IsLocked)
			{
				flagsUsed |= OperDatFlags.LOCKREG1;
				queueStructure12100.Input = R1.LockedValue;
			}

			if (Output.IsLocked)
			{
				flagsUsed |= OperDatFlags.LOCKOUTPUT;
				queueStructure12100.Output = Output.LockedValue;
			}

			// Only the lock bits for currently locked pins are set; the Source pin has no lock
			// flag here.
			queueStructure12100.Flags = (byte)flagsUsed;

			// Get the xS address of the debug array.
			XSeriesAddress xsa = new XSeriesAddress(
				R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber( this ), m_R1.Address.Register );

			// Send the structure to the communication library.
			Communications.UpdateDebugPinValue<QueueDat>( xsa, queueStructure12100 );
		}

		/// <summary>
		/// Updates the debug values. 
		/// </summary>
		/// <param name="oDebugStruct"></param>
		public override void UpdateDebugValues( object oDebugStruct )
		{
			if (oDebugStruct is QueueDat)
			{
				// Only the Input and Output fields are shown; Source, Interval and Size are not
				// reflected back to the pins.
				QueueDat queueStructure6000 = (QueueDat)oDebugStruct;

				UpdateDebugPin( R1, queueStructure6000.Input, queueStructure6000.Flags, OperDatFlags.LOCKREG1 );
				UpdateDebugPin( Output, queueStructure6000.Output, queueStructure6000.Flags, OperDatFlags.LOCKOUTPUT );
			}
		}


		/// <summary>
		/// Helper function to move the Source pin to the location of input pin 2.
		/// </summary>
		/// <param name="uiZeroBasedPinLocation"></param>
		/// <returns></returns>
		protected override double GetInputPinYValue( int uiZeroBasedPinLocation )
		{
			double dLocation = base.GetInputPinYValue( uiZeroBasedPinLocation );

			// The Source pin is drawn at the third input position, leaving the second position
			// empty.
			if (1 == uiZeroBasedPinLocation)
				dLocation = base.GetInputPinYValue( 2 );

			return dLocation;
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
				double dPinSpacing = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

				base.RenderFunctionBlockVisualContent( dc, iHighlight, dOffsetX, dOffsetY );

				FormattedText formattedText = FormatText( String.Format( "Interval:\n{0}", m_tsInterval.ToStringFormattedForDisplay() ) );
				double dTextWidth = formattedText.Width;
				dc.DrawText( formattedText, new Point( dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + dPinSpacing * 25 ) );

				formattedText = FormatText( String.Format( "Size: {0}", m_sSize ) );
				dTextWidth = formattedText.Width;
				dc.DrawText( formattedText, new Point( dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + dPinSpacing * 79 ) );
			}
		}


		/// <summary>
		/// The order here is Source first, then R1, which differs from the order pins are declared.
		/// </summary>
		public List<Pin> GetInputsAsOrderedList()
		{
			return new List<Pin> { Source, R1 };
		}

		public override string HelpString()
		{
			string strHelp = "Queue block";
			return strHelp;
		}

		public override int GetHashCode()
		{
			// Interval is compared by TotalSeconds in both the hash and Equals, so the two stay
			// consistent.
			string strHash = String.Format( "{0}{1}{2}{3}{4}", 
				// This should have a consistent hash.
				base.GetHashCode(),
				R1.ToStringNullSafe(), 
				Source.ToStringNullSafe(),
				Interval.TotalSeconds, Size );

			// Generate a new hash based upon our string
			return strHash.GetHashCode();
		}

		public override bool Equals( object obj )
		{
			bool bAreEqual = false;

			if (obj is QueueFunctionBlock)
			{
				// Check the base class first.
				bAreEqual = base.Equals( obj );

				if (bAreEqual)
				{
					QueueFunctionBlock queueBlock = (QueueFunctionBlock)obj;

					if (R1.Equals( queueBlock.R1 )
						&& Source.Equals( queueBlock.Source )
						&& (Interval.TotalSeconds == queueBlock.Interval.TotalSeconds)
						&& (Size == queueBlock.Size) )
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
			ar.SerializeClass<QueueFunctionBlock>( strInstance, this );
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
				ar.Write<Pin>( "Src", m_Source );
				ar.Write<TimeSpan>( "Interval", m_tsInterval );
				ar.Write<short>( "Size", m_sSize );
			}
			else
			{
				base.SerializeBody( ar );

				ar.Read( "R1", ref m_R1 );
				m_R1.FunctionBlock = this;

				ar.Read( "Src", ref m_Source );
				m_Source.FunctionBlock = this;

				ar.Read<TimeSpan>( "Interval", ref m_tsInterval );
				ar.Read<short>( "Size", ref m_sSize );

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

			if (ar.IsStoring)
			{
				// Store our elements.
				ar.Write( m_R1 );
				ar.Write( m_Source );

				// The interval is split into parts; a value with sub-millisecond ticks loses them
				// when read back.
				ar.Write( m_tsInterval.Days );
				ar.Write( m_tsInterval.Hours );
				ar.Write( m_tsInterval.Minutes );
				ar.Write( m_tsInterval.Seconds );
				ar.Write( m_tsInterval.Milliseconds );
				ar.Write( m_sSize );
			}
			else
			{
				// Load our elements.
				ar.Read( ref m_R1 );
				ar.Read( ref m_Source );
				m_R1.FunctionBlock = this;
				m_Source.FunctionBlock = this;

				int iDays = ar.ReadInt32();
				int iHours = ar.ReadInt32();
				int iMinutes = ar.ReadInt32();
				int iSeconds = ar.ReadInt32();
				int iMilliseconds = ar.ReadInt32();

				m_tsInterval = new TimeSpan( iDays, iHours, iMinutes, iSeconds, iMilliseconds );

				// Size is written as a short, so it must be read back as a 16-bit value to stay
				// aligned with the archive.
				m_sSize = ar.ReadInt16();
			}
		}
	}
}
