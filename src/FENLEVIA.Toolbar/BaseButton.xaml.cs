namespace FENLEVIA.Toolbar {
    #region Using Directives
 
    using System.Windows;
    using System.Windows.Controls;
using System.Windows.Input;
    using System.Windows.Media;
    #endregion
 
    /// <summary>
    ///   Enumeration of the types of button being constructed.
    /// </summary>
    public enum ButtonType
    {
        /// <summary>
        /// Listed first, so Unknown is the value a ButtonType field holds until it is assigned.
        /// </summary>
        Unknown,
        NewButton,
        OpenButton,
        SaveButton,
        ClearButton,
        HelpButton,
        BuyButton
    }

    /// <summary>
    ///   This is the base class for all button usercontrols. DO NOT create or use an instance of this
    ///   class.
    /// </summary>
    public partial class BaseButton : UserControl
    {
        #region Properties
        private Brush _mouseOverColor = Brushes.Blue;
        private Brush _standardColor = Brushes.Black;
        /// <summary>
        /// Assigning repaints ButtonColor and MeToo at once, even while the pointer is over the
        /// button.
        /// </summary>
        public Brush StandardColor
        {
            get
            {
                return _standardColor;
            }

            set
            {
                _standardColor = value;
                ButtonColor.Fill = _standardColor;
                MeToo.Fill = _standardColor;
            }
        }
        /// <summary>
        /// Only stored here; the new brush first shows on the next MouseEnter.
        /// </summary>
        public Brush MouseOverColor
        {
            get
            {
                return _mouseOverColor;
            }

            set
            {
                _mouseOverColor = value;
            }
        }
        private ButtonType _buttonType;
        /// <summary>
        /// Read-only; stays Unknown until a subclass calls SetButton.
        /// </summary>
        public ButtonType ButtonType
        {
            get
            {
                return _buttonType;
            }
        }

        #endregion

        #region Constructors
        public BaseButton()
        {
            // Must run before the handlers are attached and before any color is set, because both
            // write to ButtonColor and MeToo, which this call creates.
            this.InitializeComponent();
		    MouseEnter += new System.Windows.Input.MouseEventHandler(BaseButton_MouseEnter);
		    MouseLeave += new System.Windows.Input.MouseEventHandler(BaseButton_MouseLeave);
        }
        #endregion

        #region Handle Event
        /// <summary>
        /// If the user mouses off the button, indicate the button isn't absorbing event
        /// by turning the lights off.
        /// </summary>
        private void BaseButton_MouseLeave(object sender, MouseEventArgs e)
        {
		    ButtonColor.Fill = _standardColor;
		    MeToo.Fill = _standardColor;
        }
 
	    private void BaseButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
	    {
		    ButtonColor.Fill = _mouseOverColor;
		    MeToo.Fill = _mouseOverColor;
	    }
        #endregion

	    #region Methods
        /// <summary>
        /// Overrides call this first to record the type, then load their own icon.
        /// </summary>
        protected virtual void SetButton(ButtonType buttonType)
        {
            _buttonType = buttonType;
        }
        #endregion
    }
}
