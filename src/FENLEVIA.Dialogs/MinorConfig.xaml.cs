/*
 * Shows one detail entry as a checkbox with name and value text, filled from the object assigned
 * to DetailCache.
 */
using System.Windows.Controls;

namespace FENLEVIA.Dialogs
{
    public partial class MinorConfig : UserControl
    {
        private CompactDisplayDetail _detail;

        public CompactDisplayDetail DetailCache
        {
            set 
            {
                _detail = value;
                // The controls take the detail's values only at assignment, so later changes to
                // that object do not show until it is assigned again.
                _checkBox.IsChecked = _detail.IsSelected;
                _columnName.Text = _detail.ColumnName;
                _columnValue.Text = _detail.ColumnValue;
            }
            get 
            {
                return _detail; 
            }
        }

        public MinorConfig()
        {
            this.InitializeComponent();
        }
    }
}
