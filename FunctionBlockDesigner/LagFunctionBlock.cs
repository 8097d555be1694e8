/*
 * Models a lag block with one input pin R1, one output pin and a configurable lag time, and draws
 * it on the design canvas in light green. Its properties carry ArrayAssignment locations 33 to 36
 * and configurable-property metadata. At debug time, UpdateLockedPins packs the locked pin values
 * and lock flags into a LagDat struct and sends it through Communications. UpdateDebugValues does
 * the reverse, unpacking a received LagDat back onto the pins. State is saved both to an XML
 * archive and to a binary TorbeFen archive, and the binary form stores the lag time as five
 * integers. Equality and hashing combine the base block with R1 and the lag time.
 */
using System;

using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

using FunctionBlockDesigner.Extensions;
using X_Series_Comm;

namespace FunctionBlockDesigner
{
    public class LagFunctionBlock : FunctionBlock, IOutput
    {
        public override string ImageResourcePath { get { return "images\\Lag.gif"; } }
        public const byte DebugArray = 106;

        #region Properties

        #region Name

        [ArrayAssignment(33), FBConfigurableProperty(SortOrder = -9999)]
        public override string Name
        {
            get { return m_strName; }
            // The name is trimmed before EnsureUniqueName sees it. A null value throws at Trim.
            set { m_strName = EnsureUniqueName(value.Trim()); }
        }

        #endregion

        #region LagTime

        [ArrayAssignment(34), FBConfigurableProperty(Description = "Lag time")]
        public TimeSpan LagTime
        {
            get { return m_tsLagTime; }
            set { m_tsLagTime = value; }
        }

        /// <summary>
        /// A new block starts with a zero lag time.
        /// </summary>
        private TimeSpan m_tsLagTime = new TimeSpan(0, 0, 0);

        #endregion

        #region R1

        Pin m_R1;
        [ArrayAssignment(35), FBConfigurableProperty(SortOrder = 1)]
        public Pin R1
        {
            get { return m_R1; }
            set { m_R1 = value; }
        }

        #endregion

        #region Output

        Pin m_Output;
        [ArrayAssignment(36), FBConfigurableProperty(SortOrder = 1)]
        public Pin Output
        {
            get { return m_Output; }
            set { m_Output = value; }
        }

        #endregion

        #endregion

        /*=======================
         * Constructor
         *======================*/
        public LagFunctionBlock()
            : base()
        {
            base.m_strLongNamePrefix = "Lag";
            base.m_strType = "Lag";
            Name = "Block";
            m_color = Colors.LightGreen;

            m_R1 = new Pin(this, PinType.ValueConsumer, "R1");
            // Unlike R1, Output is created without a short name argument.
            m_Output = new Pin(this, PinType.ValueSupplier);

            Initialize();
        }

        public override void UpdateLockedPins()
        {
            // Flags start empty. Each locked pin adds its bit and writes its locked value into the
            // struct. For an unlocked pin, the field keeps whatever GetStruct returned.
            OperDatFlags uiFlags = 0;
            LagDat LagDat = GetStruct<LagDat>();

            if (R1.IsLocked)
            {
                uiFlags |= OperDatFlags.LOCKREG1;
                LagDat.Input = R1.LockedValue;
            }

            if (Output.IsLocked)
            {
                uiFlags |= OperDatFlags.LOCKOUTPUT;
                LagDat.Output = Output.LockedValue;
            }

            LagDat.Flags = (byte)uiFlags;

            // R1's app ID, instance and register are reused, but the array number is replaced by
            // this block's debug array number.
            XSeriesAddress address = new XSeriesAddress(R1.Address.AppID, R1.Address.Instance, GetDebugArrayNumber(this), R1.Address.Register);

            Communications.UpdateDebugPinValue<LagDat>(address, LagDat);
        }

        #region UpdateDebugValues

        public override void UpdateDebugValues(object oDebugStruct)
        {
            // Any other struct type is ignored, and the pins are left unchanged.
            if (oDebugStruct is LagDat)
            {
                LagDat LagDat = (LagDat)oDebugStruct;

                UpdateDebugPin(R1, LagDat.Input, LagDat.Flags, OperDatFlags.LOCKREG1);
                UpdateDebugPin(Output, LagDat.Output, LagDat.Flags, OperDatFlags.LOCKOUTPUT);
            }
        }

        #endregion 

        internal override void RenderFunctionBlockVisualContent(DrawingContext dc, int iHighlight, double dOffsetX, double dOffsetY)
        {
            // When block details are hidden, this override draws nothing, not even the pins.
            if (MainWindow.Window.ShowBlockDetails)
            {
                double dScale = MainWindow.Window.CurrentProgramControl.Canvas.ComplexFunctionBlock.BlockScale;

                base.RenderFunctionBlockVisualContent(dc, iHighlight, dOffsetX, dOffsetY);	// Render pins

                FormattedText FormattedText = FormatText(string.Format("Lag Time:\n{0}", m_tsLagTime.ToStringFormattedForDisplay()));

                double dTextWidth = FormattedText.Width;

                // The text is centred horizontally as offset + (width - textWidth) / 2. For
                // example, a width of 100 and a text width of 60 place it at offset + 20. It sits
                // 70 scaled units below the top.
                dc.DrawText(FormattedText, new Point(dOffsetX + (m_dWidth - dTextWidth) / 2, dOffsetY + 70 * dScale));
            }
        }

        #region ToString

        public override string HelpString()
        {
            return "Lag block";
        }

        #endregion

        #region GetHashCode

        public override int GetHashCode()
        {
            // The hash joins the base hash, R1 and the lag time as text and hashes that string.
            // Output is not part of it.
            string strHash = string.Format("{0}{1}{2}",
                base.GetHashCode(), 
                R1.ToStringNullSafe(),
                LagTime.ToStringNullSafe());

            return strHash.GetHashCode();
        }

        #endregion

        #region Equals

        public override bool Equals(Object obj)
        {
            bool blRet = false;

            if (obj is LagFunctionBlock)
            {
                blRet = base.Equals(obj);

                if (blRet)
                {
                    LagFunctionBlock fb = obj as LagFunctionBlock;

                    // Lag times are compared by TotalSeconds. Output is not compared, so blocks
                    // that differ only in Output count as equal.
                    if (R1.Equals(fb.R1) &&
                        LagTime.TotalSeconds == fb.LagTime.TotalSeconds)
                    {
                        blRet = true;
                    }
                    else
                    {
                        blRet = false;
                    }
                }
            }

            return blRet;
        }

        #endregion

        #region Serialize

        #region XML

        public override void SerializeAll(XmlArchive ar, string strInstance)
        {
            ar.SerializeClass<LagFunctionBlock>(strInstance, this);
        }

        public override void SerializeBody(XmlArchive ar)
        {
            if (ar.IsStoring)
            {
                // The base body is handled first in both directions, so the read order matches the
                // write order.
                base.SerializeBody(ar);

                ar.Write("R1", m_R1);
                ar.Write("LagTime", m_tsLagTime);
            }
            else
            {
                base.SerializeBody(ar);

                ar.Read("R1", ref m_R1);
                // The pin read from the archive is pointed back at this block.
                m_R1.FunctionBlock = this;

                ar.Read("LagTime", ref m_tsLagTime);

                // Output is never written to XML. On load, the Output instance built by the
                // constructor is passed to CorrectPinInstanceValue instead.
                CorrectPinInstanceValue(ar, m_Output);
            }
        }

        #endregion

        #region Proto

        public override void Serialize(TorbeFen.Archive ar)
        {
            base.Serialize(ar);

            if (ar.IsStoring)
            {
                ar.Write(m_R1 as TorbeFen.ISerialize);

                // The lag time is written as its Days, Hours, Minutes, Seconds and Milliseconds
                // parts, in that order. For example, 1 day 2:03:04.500 is written as 1, 2, 3, 4,
                // 500. Ticks finer than a millisecond are not kept.
                ar.Write(m_tsLagTime.Days);
                ar.Write(m_tsLagTime.Hours);
                ar.Write(m_tsLagTime.Minutes);
                ar.Write(m_tsLagTime.Seconds);
                ar.Write(m_tsLagTime.Milliseconds);
            }
            else
            {
                // Only R1 is read here. Output is not part of the binary archive.
                ar.Read<Pin>(ref m_R1);
                m_R1.FunctionBlock = this;

                int iDays, iHours, iMinutes, iSeconds, iMilliseconds;

                iDays = ar.ReadInt32();
                iHours = ar.ReadInt32();
                iMinutes = ar.ReadInt32();
                iSeconds = ar.ReadInt32();
                iMilliseconds = ar.ReadInt32();


                // The five integers are read back in the order they were written and rebuilt into
                // a TimeSpan.
                m_tsLagTime = new System.TimeSpan(iDays, iHours, iMinutes, iSeconds, iMilliseconds);
            }
        }

        #endregion 
        #endregion
    }
}
