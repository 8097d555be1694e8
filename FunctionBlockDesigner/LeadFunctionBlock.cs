/*
 * Defines the Lead function block: one value input R1, one value output, and a configurable lead
 * time. Attributes expose these to the property summary and tie each one to an ArrayAssignment
 * number. At runtime it reads and writes the LeadDat debug structure to show and lock pin values
 * through the communications layer. It draws the lead time on the block, and it can save and load
 * itself both to an XML archive and to a sequential binary archive. Equality and hashing are based
 * on the base block, R1 and the lead time.
 */
using System;
using TorbeFen;
using System.Windows.Media;
using System.Windows;
using FunctionBlockDesigner.Extensions;

namespace FunctionBlockDesigner
{
    public class LeadFunctionBlock : FunctionBlock, IOutput
    {
        /// <summary>
        /// Public constant identifying this block's debug array.
        /// </summary>
        public const byte DebugArray = 107;

        Pin m_R1;
        Pin m_Output;
        /// <summary>
        /// Defaults to zero.
        /// </summary>
        TimeSpan m_tsLeadTime = new TimeSpan(0, 0, 0);

        public override string ImageResourcePath
        {
            get
            {
                return @"images\Lead.gif";
            }
        }

        [ArrayAssignment(39)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin R1
        {
            get
            {
                return m_R1;
            }
            set
            {
                m_R1 = value;
            }
        }

        [ArrayAssignment(40)]
        [FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get
            {
                return m_Output;
            }
            set
            {
                m_Output = value;
            }
        }

        /// <summary>
        /// SortOrder -9999 places Name ahead of the other attributed properties when they are
        /// sorted.
        /// </summary>
        [ArrayAssignment(37)]
        [FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get
            {
                return this.m_strName;
            }
            set
            {
                // Trims the value, then passes it through EnsureUniqueName before storing it, so
                // the stored name can differ from the one assigned.
                this.m_strName = this.EnsureUniqueName(value.Trim());
            }
        }

        [ArrayAssignment(38)]
        [FBConfigurableProperty(Description = "Lead time")]
        public TimeSpan LeadTime
        {
            get
            {
                return m_tsLeadTime;
            }
            set
            {
                m_tsLeadTime = value;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public LeadFunctionBlock()
            : base()
        {
            m_strLongNamePrefix = "Led";
            m_strType = "Lead";
            // Goes through the Name setter, so the "Block" default is trimmed and made unique.
            this.Name = "Block";
            m_color = Colors.Olive;
            m_DebugStructType = typeof(LeadDat);

            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            m_Output = new Pin(this, PinType.ValueSupplier);

            // Called only after both pins exist.
            Initialize();
        }

        /// <summary>
        /// Updates X-Series' values that are locked via debug.
        /// </summary>
        public override void UpdateLockedPins()
        {
            // Starts with no flags and adds a lock bit for each locked pin, copying that pin's
            // locked value into the structure. An unlocked pin keeps the value returned by
            // GetStruct.
            OperDatFlags flags = 0;

            LeadDat ld = GetStruct<LeadDat>();

            if (R1.IsLocked)
            {
                flags = flags | OperDatFlags.LOCKREG1;
                ld.Input = R1.LockedValue;
            }
            if (Output.IsLocked)
            {
                flags = flags | OperDatFlags.LOCKOUTPUT;
                ld.Output = Output.LockedValue;
            }

            ld.Flags = (byte)flags;

            // Builds the address from R1's application, instance and register, with this block's
            // debug array number in place of R1's array.
            var addr = new X_Series_Comm.XSeriesAddress(R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber(this), R1.Address.Register);
            Communications.UpdateDebugPinValue<LeadDat>(addr, ld);
        }

        /// <summary>
        /// Updates debug values to display in FB.
        /// </summary>
        public override void UpdateDebugValues(Object oDebugStruct)
        {
            // Structures of any other type are ignored.
            if (oDebugStruct is LeadDat)
            {
                LeadDat ld = (LeadDat)oDebugStruct;

                UpdateDebugPin(R1, ld.Input, ld.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(Output, ld.Output, ld.Flags, OperDatFlags.LOCKOUTPUT);
                
            }
        }

        /// <summary>
        /// Renders the function block's visual content to the design surface.
        /// </summary>
        internal override void RenderFunctionBlockVisualContent(
            DrawingContext dc,
            int iHighlight,
            double dOffsetX,
            double dOffsetY)
        {
            // Nothing is drawn unless block details are shown, not even the base content.
            if (MainWindow.Window.ShowBlockDetails)
            {
                double scale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;
                base.RenderFunctionBlockVisualContent(
                    dc,
                    iHighlight,
                    dOffsetX,
                    dOffsetY);

                string strTextToRender = string.Format("Lead Time:\n{0}", m_tsLeadTime.ToStringFormattedForDisplay());
                FormattedText text = FunctionBlock.FormatText(strTextToRender);
                double dTextWidth = text.Width;
                // Centers the text horizontally within the block width and places it 70 units
                // down, scaled by the block scale. For example, a width of 100 and text 60 wide
                // start the text 20 in from the left.
                dc.DrawText(text, new Point(dOffsetX + ((m_dWidth - dTextWidth) / 2), dOffsetY + (70 * scale)));
            }
        }

        /// <summary>
        /// Returns a string with help documentation.
        /// </summary>
        /// <returns> Returns a string with help documentation. </returns>
        public override string HelpString()
        {
            return @"Lead block";
        }

        /// <summary>
        /// Gets the HashCode for this object.
        /// </summary>
        public override int GetHashCode()
        {
            // Uses the same fields that Equals compares (R1 and lead time, with Output left out),
            // so equal blocks produce the same string and the same hash.
            string s = String.Format("{0}{1}{2}"
                    , base.GetHashCode()
                    , R1.ToStringNullSafe()
                    , LeadTime.ToStringNullSafe()
                );
            return s.GetHashCode();
        }

        /// <summary>
        /// Evaluates two objects for equality.
        /// </summary>
        /// <returns> Returns true if the objects are equal, or false if they are not. </returns>
        public override bool Equals(
            Object obj)
        {
            bool bReturn = false;
            if (obj is LeadFunctionBlock)
            {
                bReturn = base.Equals(obj);
                if (bReturn)
                {
                    LeadFunctionBlock fb = obj as LeadFunctionBlock;

                    // The lead times are compared by total seconds.
                    if ((this.R1.Equals(fb.R1))
                        && (this.LeadTime.TotalSeconds == fb.LeadTime.TotalSeconds))
                        bReturn = true;
                    else
                        bReturn = false;
                }
            }
            return bReturn;
        }

        /// <summary>
        /// Serializes this Lead block.
        /// </summary>
        public override void SerializeAll(
            XmlArchive ar,
            string strInstance)
        {
            ar.SerializeClass<LeadFunctionBlock>(strInstance, this);
        }

        /// <summary>
        /// Serializes this Lead block.
        /// </summary>
        public override void SerializeBody(
            XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                // The XML form holds only R1 and LeadTime beyond the base data; Output is not
                // written here.
                base.SerializeBody(ar);

                ar.Write("R1", m_R1);
                ar.Write("LeadTime", m_tsLeadTime);
            }
            else
            {
                base.SerializeBody(ar);

                ar.Read("R1", ref m_R1);
                // Reading replaces the pin object, so it is pointed back at this block.
                m_R1.FunctionBlock = this;
                ar.Read("LeadTime", ref m_tsLeadTime);

                // Output is not read from XML; instead the existing output pin is passed to
                // CorrectPinInstanceValue along with the archive.
                this.CorrectPinInstanceValue(ar, this.m_Output);
            }
        }

        /// <summary>
        /// Store/restore this object with protocol archive.
        /// </summary>
        /// <param name="ar"> Archive object. </param>
        public override void Serialize(
            Archive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring)
            {
                ar.Write(m_R1);
                // Writes the lead time as five Int32 parts, which the load branch reads back in
                // the same order. For example, 1 h 30 min 2.5 s is written as 0, 1, 30, 2, 500;
                // any part smaller than a millisecond is lost.
                ar.Write(m_tsLeadTime.Days);
                ar.Write(m_tsLeadTime.Hours);
                ar.Write(m_tsLeadTime.Minutes);
                ar.Write(m_tsLeadTime.Seconds);
                ar.Write(m_tsLeadTime.Milliseconds);
            }
            else
            {
                ar.Read(ref m_R1);
                m_R1.FunctionBlock = this;

                int days = ar.ReadInt32();
                int hours = ar.ReadInt32();
                int minutes = ar.ReadInt32();
                int seconds = ar.ReadInt32();
                int ms = ar.ReadInt32();
                m_tsLeadTime = new TimeSpan(days, hours, minutes, seconds, ms);
            }
        }
    }
}
