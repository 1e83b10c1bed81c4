using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;

namespace auxmic.Сontrols
{
    /// <summary>
    /// Enhanced progress bar control for .Net, with several useful options related to text display.
    /// </summary>
    internal sealed partial class TextProgressBar : ProgressBar
    {
        #region Member Variables - Private

        private Color textColor;

        private static readonly Font fixedFont = new Font("Verdana", 11.0f);

        #endregion

        #region Member Variables - Public Constructors

        /// <summary>
        /// Constructor for TextProgressBar class, sets initial values for control.
        /// </summary>
        public TextProgressBar()
        {

        }

        #endregion

        #region Overridden Default Member Variables

        /// <summary>
        /// Overrides Text member to clear base-class member
        /// </summary>		
        [Browsable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        public override string Text
        {
            get
            {
                return "";
            }
            set
            {
                return;
            }
        }

        /// <summary>
        /// Overrides Font member with a fixed font.
        /// </summary>
        [Browsable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        public override Font Font
        {
            get
            {
                return fixedFont;
            }
            set
            {
                return;
            }
        }
        #endregion

        #region Events and Callbacks

        /// <summary>
        /// Override of WndProc, used for custom message processing.
        /// </summary>
        /// <param name="m">Message for processing.</param>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            switch (m.Msg)
            {
                case 15:
                    CustomDraw();
                    break;

            }
        }

        /// <summary>
        /// Draws the progress as percent text, centred on the control.
        /// </summary>
        private void CustomDraw()
        {
            using (Graphics graphics = CreateGraphics())
            using (Brush brush = new SolidBrush(TextColor))
            {
                string text = string.Format("{0}%", (Value - Minimum) * 100 / Math.Max(1, Maximum - Minimum));
                SizeF size = graphics.MeasureString(text, Font);
                graphics.DrawString(text, Font, brush, (Width - size.Width) / 2, (Height - size.Height) / 2);
            }
        }
        #endregion

        #region New Properties

        /// <summary>
        /// Gets or sets the Color property for progress bar text.
        /// </summary>
        [Browsable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        public Color TextColor
        {
            get
            {
                return textColor;
            }
            set
            {
                textColor = value;
            }
        }

        #endregion
    }
}
