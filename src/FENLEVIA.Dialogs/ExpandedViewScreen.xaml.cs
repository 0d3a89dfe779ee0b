namespace FENLEVIA.Dialogs
{
    using System.Data;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ExpandedViewScreen.xaml: every column name and value of one record
    /// </summary>
    public partial class ExpandedViewScreen : UserControl
    {
        /// <summary>
        /// Sets the record whose columns are shown
        /// </summary>
        public DataRow Cache
        {
            set
            {
                // The collection's Cache setter reads the row's Table, so a null row would throw;
                // a null row instead leaves this list empty.
                CompactDisplayInfo info = new CompactDisplayInfo();
                if (value != null)
                {
                    info.Cache = value;
                }
                _listView.ItemsSource = info;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ExpandedViewScreen()
        {
            InitializeComponent();
        }
    }
}
