// Stand-in for the NumberBox control of the author's library Zalrator.ExtendedCSharpItems,
// which can't be had here. It holds only what MainForm.cs and DeviceEdit.cs use.
using System;
using System.Windows.Forms;

namespace Zalrator.ExtendedCSharpItems.Controls
{
    /// <summary>
    /// A text box for a whole number; Value always lies within Min..Max.
    /// </summary>
    public class NumberBox : TextBox
    {
        /// <summary>
        /// Raised whenever the number in the box is edited or set.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Taken, kept within Min..Max, while the text holds no number.
        /// </summary>
        public uint Default { get; set; }

        public uint Min { get; set; }

        public uint Max { get; set; } = UInt32.MaxValue;

        public uint Value
        {
            get
            {
                uint v;
                if (!UInt32.TryParse(Text, out v))
                    v = Default;
                return Clamp(v);
            }
            set { Text = Clamp(value).ToString(); }
        }

        private uint Clamp(uint v)
        {
            if (v < Min) return Min;
            if (v > Max) return Max;
            return v;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only digits and control keys such as Backspace reach the text.
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
            base.OnKeyPress(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }

        protected override void OnValidated(EventArgs e)
        {
            // On leaving, the text shows the number that Value gives.
            string s = Value.ToString();
            if (Text != s)
                Text = s;
            base.OnValidated(e);
        }
    }
}
