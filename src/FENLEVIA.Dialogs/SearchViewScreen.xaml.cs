namespace FENLEVIA.Dialogs
{
    using System.Data;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using FENLEVIA.DataAccess;

    /// <summary>
    /// Interaction logic for SearchViewScreen.xaml: one MinorSearch row (operand and value) per
    /// searchable column; the clause must parse before Ok is enabled
    /// </summary>
    public partial class SearchViewScreen : UserControl
    {
        string _qualifiedName = string.Empty;
        string _integrityClause = string.Empty;

        public delegate void EnableOkHandler(bool enabled);
        /// <summary>
        /// Raised to enable or disable the Ok button of the screen's frame
        /// </summary>
        public event EnableOkHandler EnableOk;

        /// <summary>
        /// Sets the record whose table's columns can be searched
        /// </summary>
        public DataRow Cache
        {
            set
            {
                // Rows from an earlier record are dropped along with their handlers, so each
                // column appears only once.
                _rows.Children.Clear();
                for (int i = 0; i < value.Table.Columns.Count; i++)
                {
                    MinorSearch row = new MinorSearch();
                    row.Cache = value.Table.Columns[i];
                    if (row.DoNotPlace)
                    {
                        continue;
                    }
                    // The first operand is selected before the handlers are attached, so building
                    // a row does not reset the parse message or disable Ok.
                    row._operand.SelectedIndex = 0;
                    row._operand.SelectionChanged += new SelectionChangedEventHandler(_row_Changed);
                    row._columnValue.TextChanged += new TextChangedEventHandler(_row_Changed);
                    _rows.Children.Add(row);
                }
            }
        }

        /// <summary>
        /// Gets or sets the table searched, as [schema].[table]
        /// </summary>
        public string QualifiedName
        {
            get
            {
                return _qualifiedName;
            }
            set
            {
                _qualifiedName = value;
            }
        }

        /// <summary>
        /// Gets or sets the clause that ties the table to its related record (" WHERE ..." or empty)
        /// </summary>
        public string IntegrityClause
        {
            get
            {
                return _integrityClause;
            }
            set
            {
                _integrityClause = value;
            }
        }

        /// <summary>
        /// Gets " WHERE [column] operand value AND ..." from the rows that have a value; empty when none has
        /// </summary>
        public string WhereClause
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < _rows.Children.Count; i++)
                {
                    MinorSearch row = (MinorSearch)_rows.Children[i];
                    // A blank value adds no condition, so an empty string can never be searched
                    // for.
                    if (row._columnValue.Text.Length == 0)
                    {
                        continue;
                    }
                    // The first condition opens with WHERE and every later one is joined with AND.
                    sb.Append(sb.Length == 0 ? " WHERE " : " AND ");
                    // A "]" is doubled so that a column name cannot close its own brackets. For
                    // example, a]b is written as [a]]b].
                    sb.Append("[" + row.Cache.ColumnName.Replace("]", "]]") + "] " + row._operand.SelectedItem + " ");
                    if (row.PutInQuotes)
                    {
                        // A single quote is doubled inside the literal. For example, O'Neil is
                        // written as 'O''Neil'.
                        sb.Append("'" + row._columnValue.Text.Replace("'", "''") + "'");
                    }
                    else
                    {
                        sb.Append(row._columnValue.Text);
                    }
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public SearchViewScreen()
        {
            InitializeComponent();
            _parseButton.MouseDown += new MouseButtonEventHandler(_parseButton_MouseDown);
        }

        /// <summary>
        /// Enables or disables the Ok button of the screen's frame
        /// </summary>
        /// <param name="enabled"></param>
        public void SetOkButton(bool enabled)
        {
            if (EnableOk != null)
            {
                EnableOk(enabled);
            }
        }

        /// <summary>
        /// A changed operand or value needs a new parse before Ok
        /// </summary>
        private void _row_Changed(object sender, RoutedEventArgs e)
        {
            // Any edit invalidates the last parse, so Ok is disabled until Parse succeeds again.
            _message.Text = "Click parse to enable continue.";
            SetOkButton(false);
        }

        private void _parseButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The button is a MouseDown target that may be inactive, so a press while inactive
            // does nothing.
            if (!_parseButton.IsActive)
            {
                return;
            }

            // The search clause is checked together with the integrity clause, because the two are
            // joined into one statement.
            Mouse.OverrideCursor = Cursors.AppStarting;
            string whereClause = WhereClause;
            if (!string.IsNullOrEmpty(_integrityClause))
            {
                // The integrity clause already opens with WHERE, so the first WHERE of the search
                // clause becomes AND. For example, " WHERE [a] = 1" and " WHERE [b] = 2" become "
                // WHERE [a] = 1 AND [b] = 2".
                whereClause = new Regex("WHERE").Replace(whereClause, "AND", 1);
            }
            string message;
            DataFactory oSql = new DataFactory(ConnectionStrings.ConnectionString);
            // Ok stays disabled until this statement, built on the real table, is accepted.
            if (oSql.ParseSqlStatement("SELECT TOP 1 * FROM " + _qualifiedName + " " + _integrityClause + " " + whereClause, out message))
            {
                _message.Text = "The search clause is valid. Click ok to apply it.";
                SetOkButton(true);
            }
            else
            {
                _message.Text = message;
                SetOkButton(false);
            }
            Mouse.OverrideCursor = null;
        }
    }
}
