/*
 * Records one validation finding: a function block, a pin, whether that pin is required, and a
 * status text, all readable and replaceable through public properties.
 */
using System.Windows;


namespace FunctionBlockDesigner
{
    public class ValidationItem
    {
        private FunctionBlock _fb;
        private Pin _pin;
        private bool _bPinIsRequired;
        private string _strStatus;

        public FunctionBlock FunctionBlock { get { return _fb; } set { _fb = value; } }
        public Pin Pin { get { return _pin; } set { _pin = value; } }
        public bool PinIsRequired { get { return _bPinIsRequired; } set { _bPinIsRequired = value; } }
        public string Status { get { return _strStatus; } set { _strStatus = value; } }

        /// <summary>
        /// Only derived classes can create an empty item, whose block, pin and status stay null and
        /// PinIsRequired false until the setters assign them.
        /// </summary>
        protected ValidationItem() { }

        public ValidationItem(FunctionBlock fb, Pin pin, bool bPinIsRequired, string strStatus)
        {
            this.FunctionBlock = fb;
            this.Pin = pin;
            this.PinIsRequired = bPinIsRequired;
            this.Status = strStatus;
        }
    }

}
