namespace FENLEVIA.Dialogs
{
    using System.Data;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ExpandedViewScreen.xaml: every column name and value of one record
    /// </summary>
    public partial class ExpandedViewScreen : UserControl
    {
        DataRow _cache;

        /// <summary>
        /// Sets the record whose columns are shown
        /// </summary>
        public DataRow Cache
        {
            set
            {
                _cache = value;
                CompactDisplayInfo info = new CompactDisplayInfo();
                if (_cache != null)
                {
                    info.Cache = _cache;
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
