/*
 * Defines a pulse block with a trigger input pin, a value output pin, a trigger type and an
 * interval. While debugging, UpdateLockedPins sends locked pin values and lock flags to the
 * device, and UpdateDebugValues applies values read back to the pins. The block draws its trigger
 * type and interval when details are shown. It compares and hashes by trigger pin, interval and
 * trigger type. It saves itself both to an XML archive and to a binary archive, and the binary
 * field order must match between read and write.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TorbeFen;
using FunctionBlockDesigner.Extensions;
using System.ComponentModel;


namespace FunctionBlockDesigner
{
	/// <summary>
	/// Pulse function block.
	/// </summary>
	public class PulseFunctionBlock : FunctionBlock, IOutput
	{
		#region Enums

		/// <summary>
		/// Both serializers write these numeric values as integers, so changing them alters how
		/// stored blocks read back.
		/// </summary>
		public enum PulseTriggerType
		{
			[Description("Rising Edge")]
			Rising_Edge = 2,
			[Description("Falling Edge")]
			Falling_Edge = 3,
			[Description("Change of State")]
			Change_of_State = 4,
			[Description("High Level")]
			High_Level = 0,
			[Description("Auto Reset")]
			Auto_Reset = 1,
		}

		#endregion
		
		#region Construction
		public PulseFunctionBlock () : base ()
		{
			m_strLongNamePrefix = "Pul";
			m_strType			= "Pulse";
			// Name goes through the setter, which trims it and passes it to EnsureUniqueName.
			Name				= "Block";
			
			m_color = Colors.CadetBlue;

			m_Trigger				= new Pin(this, FunctionBlockDesigner.PinType.ValueConsumer, "T");
            m_Output                = new Pin(this, PinType.ValueSupplier);

			Initialize();
		}
        #endregion

		#region Update
		public override void UpdateLockedPins()
		{
			// Flags start clear. A bit is set and a struct value overwritten only for a locked
			// pin, so unlocked pins keep what GetStruct returned.
			OperDatFlags eFlags = 0;

			PulseDat oDebugStruct = GetStruct<PulseDat>();

			if (Trigger.IsLocked)
			{
				eFlags |= OperDatFlags.LOCKTRIGGER;
				oDebugStruct.Trigger	= Trigger.LockedValue;
			}
			if (Output.IsLocked)
			{
				eFlags |= OperDatFlags.LOCKOUTPUT;
				oDebugStruct.Output = Output.LockedValue;
			}

            oDebugStruct.Flags = (byte)eFlags;

            // The address reuses the trigger pin's application, instance and register, with the
            // array number taken from GetDebugArrayNumber for this block.
            X_Series_Comm.XSeriesAddress oAddress = new X_Series_Comm.XSeriesAddress(Trigger.Address.AppID, Trigger.Address.Instance, GetDebugArrayNumber(this), Trigger.Address.Register);
            Communications.UpdateDebugPinValue<PulseDat>(oAddress, oDebugStruct);
		}

		public override void UpdateDebugValues(object oDebugStruct)
		{
			// Any other struct type is ignored and leaves the pins unchanged.
			if (oDebugStruct is PulseDat)
			{
				PulseDat oDebugPulse = (PulseDat)oDebugStruct;

				UpdateDebugPin(Trigger, oDebugPulse.Trigger, oDebugPulse.Flags, OperDatFlags.LOCKTRIGGER);
				UpdateDebugPin(Output, oDebugPulse.Output, oDebugPulse.Flags, OperDatFlags.LOCKOUTPUT);
			}
		}
		#endregion

		#region Accessors
        [ArrayAssignment(ftArray.DigitalSource)]
		[FBConfigurableProperty(SortOrder = 1)]
		public Pin Trigger
		{
			get
			{
                return this.m_Trigger;
			}
			set
			{
                this.m_Trigger = value;
			}
		}

		[FBConfigurableProperty(SortOrder = 1)]
        [ArrayAssignment(ftArray.ValueDestination)]
		public Pin Output
		{
			get
			{
				return this.m_Output;
			}
			set
			{
				this.m_Output = value;
			}
		}

        [ArrayAssignment(ftArray.TextResource)]
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get
            {
                return m_strName;
            }
            set
            {
                // The value is trimmed before the uniqueness check, so a null value throws here.
                m_strName = EnsureUniqueName(value.Trim());
            }
        }

        [ArrayAssignment(ftArray.Enumerated)]
		[FBConfigurableProperty(Description="Trigger type", SortOrder = 1)]
		public PulseTriggerType TriggerType
		{
			get
			{
				return m_ePFBTriggerType;
			}
			set
			{
				m_ePFBTriggerType = value;
			}
		}

        [ArrayAssignment(ftArray.HhMmSsTimeSpan)]
        [FBConfigurableProperty(SortOrder = 2)]
        public TimeSpan Interval
        {
            get
            {
                return m_tsInterval;
            }
            set
            {
                m_tsInterval = value;
            }
        }
		#endregion // Accessors

		#region Helpers
        protected override double GetInputPinYValue(int uiZeroBasedPinLocation)
        {
            double dPinYValue = base.GetInputPinYValue(uiZeroBasedPinLocation);

            // Input slot 0 is drawn at the height the base gives slot 2; other slots keep the base
            // position.
            if (uiZeroBasedPinLocation == 0)
            {
                dPinYValue = base.GetInputPinYValue(2);
            }

            return dPinYValue;
        }

		internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
		{
			if (MainWindow.Window.ShowBlockDetails)
			{
				// The scale comes from the current program canvas, so the 35 and 70 text offsets
				// grow with the block scale.
				double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
				base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);
				FormattedText text = FormatText(m_ePFBTriggerType.Description());
				double dTextWidth = text.Width;
				// The text is centered: with a block width of 100 and text 40 wide, it starts at
				// dOffsetX + 30.
				dc.DrawText(text, new Point(dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + 35 * dScale));

				text = FormatText(String.Format("Interval:\n{0}", m_tsInterval.ToStringFormattedForDisplay()));
				dTextWidth = text.Width;
				dc.DrawText(text, new Point(dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + 70 * dScale));
			}
		}

		public override string HelpString()
		{
			return "Pulse block";
		} 

		public override int GetHashCode()
		{
			// Built from the base hash and the same three values that Equals compares; Output is
			// in neither.
			string hashThis = String.Format("{0}{1}{2}{3}",
                base.GetHashCode(),				
				Trigger.ToStringNullSafe(),
				Interval.TotalSeconds,
                TriggerType.ToStringNullSafe()
				);
			return hashThis.GetHashCode();
		}

		public override bool Equals(object obj)
		{
			bool bEqual = false;

			if (obj is PulseFunctionBlock)
			{
				bEqual = base.Equals(obj);

				if (bEqual)
				{
					PulseFunctionBlock oOther = obj as PulseFunctionBlock;

					bEqual = Trigger.Equals(oOther.Trigger)
						&& Interval.TotalSeconds == oOther.Interval.TotalSeconds
						&& TriggerType == oOther.TriggerType;
				}
			}

			return bEqual;
		}
		#endregion

		#region Archiving
		public override void SerializeAll(XmlArchive ar, string strInstance)
		{
            ar.SerializeClass<PulseFunctionBlock>(strInstance, this);
		}

		public override void SerializeBody(XmlArchive ar)
		{
			if (ar.IsStoring)
			{
				base.SerializeBody(ar);

	            ar.Write<Pin>("T", m_Trigger);
	            ar.Write<TimeSpan>("Interval", m_tsInterval);
	            ar.Write<int>("TriggerType", (int)m_ePFBTriggerType);
			}
			else
			{
				int iPFBTriggerType = 0;
				
				base.SerializeBody(ar);
				ar.Read<Pin>("T", ref m_Trigger);
				// The loaded pin is pointed back at this block as its owner.
				m_Trigger.FunctionBlock = this;
				ar.Read<TimeSpan>("Interval", ref m_tsInterval);
				// When Read reports false, the current value is kept, which is Rising_Edge unless
				// it was changed.
				m_ePFBTriggerType = ar.Read<int>("TriggerType", ref iPFBTriggerType) ? (PulseTriggerType)iPFBTriggerType : m_ePFBTriggerType;

                // The output pin is not read from the archive here; it is passed to
                // CorrectPinInstanceValue after loading instead.
                CorrectPinInstanceValue(ar, m_Output);
			}
		}

		public override void Serialize(Archive ar)
		{
			base.Serialize(ar);

			if (ar.IsStoring)
			{
				ar.Write(m_Trigger);
				ar.Write((Int32)m_ePFBTriggerType);
				// The interval is split into days, hours, minutes, seconds and milliseconds, so 90
				// seconds is written as 0, 0, 1, 30, 0. Anything below a millisecond is not
				// stored.
				ar.Write(m_tsInterval.Days);
				ar.Write(m_tsInterval.Hours);
				ar.Write(m_tsInterval.Minutes);
				ar.Write(m_tsInterval.Seconds);
				ar.Write(m_tsInterval.Milliseconds);
			}
			else
			{
				// Reads must follow the write order exactly: pin, trigger type, then the five
				// interval parts.
				ar.Read<Pin>(ref m_Trigger);
				m_Trigger.FunctionBlock = this;
				Int32 iPFBTriggerType = ar.ReadInt32();
				m_ePFBTriggerType = (PulseTriggerType)iPFBTriggerType;
				Int32 iDays			= ar.ReadInt32();
				Int32 iHours		= ar.ReadInt32();
				Int32 iMinutes		= ar.ReadInt32();
				Int32 iSeconds		= ar.ReadInt32();
				Int32 iMilliseconds = ar.ReadInt32();
				m_tsInterval		= new TimeSpan(iDays, iHours, iMinutes, iSeconds, iMilliseconds);

			}
		}
		#endregion

		#region Constants
		public const Byte DebugArray = 110;
		#endregion

		#region Attributes
        private Pin m_Trigger;
        private Pin m_Output;
        /// <summary>
        /// The defaults are Rising_Edge and a zero interval until set or loaded.
        /// </summary>
        private PulseTriggerType m_ePFBTriggerType = PulseTriggerType.Rising_Edge;
		private TimeSpan m_tsInterval = new TimeSpan(0,0,0);
		#endregion

        public override string ImageResourcePath
        {
            get { return @"images\Pulse.gif"; }
        }
	}
}
