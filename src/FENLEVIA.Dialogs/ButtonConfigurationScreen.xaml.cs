namespace FENLEVIA.Dialogs
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ButtonConfigurationScreen.xaml: one MinorConfig row per column,
    /// checked for the columns that a card displays
    /// </summary>
    public partial class ButtonConfigurationScreen : UserControl
    {
        CompactDisplayInfo _displayInfo;

        /// <summary>
        /// Gets or sets the display columns; get takes IsSelected from the rows' check boxes
        /// </summary>
        public CompactDisplayInfo DisplayInfo
        {
            get
            {
                // Reading this property commits the check box states into each row's DetailCache
                // before returning. It assumes every row is a MinorConfig, in the order the setter
                // built them.
                for (int i = 0; i < _rows.Children.Count; i++)
                {
                    MinorConfig row = (MinorConfig)_rows.Children[i];
                    row.DetailCache.IsSelected = row._checkBox.IsChecked == true;
                }
                return _displayInfo;
            }
            set
            {
                _displayInfo = value;
                // Clear first so that assigning again replaces the rows instead of adding a second
                // set. A null value throws at Count.
                _rows.Children.Clear();
                for (int i = 0; i < _displayInfo.Count; i++)
                {
                    MinorConfig row = new MinorConfig();
                    row.DetailCache = _displayInfo[i];
                    _rows.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ButtonConfigurationScreen()
        {
            InitializeComponent();
        }
    }
}
