#region Using Directives

using System.Data.Common;
using System.Text;
using System.Windows.Controls;

#endregion

namespace FENLEVIA.Dialogs
{
    /// <summary>
    /// Interaction logic for ServerConnectionScreen.xaml: the server and the credentials
    /// (first screen of the New wizard, and the body of ConnectionDialog)
    /// </summary>
    public partial class ServerConnectionScreen : UserControl
    {
        #region Fields

        /// <summary>
        /// The connection string last built from the inputs
        /// </summary>
        internal string _connectionString = string.Empty;

        /// <summary>
        /// Windows authentication: {0} server, {1} database
        /// </summary>
        internal string _connectionStringIntegrated = "Data Source={0};Initial Catalog={1};Integrated Security=SSPI;";

        /// <summary>
        /// SQL Server authentication: {0} server, {1} database, {2} user, {3} password
        /// </summary>
        internal string _connectionStringSql = "Data Source={0};Initial Catalog={1};User ID={2};Password={3};";

        #endregion

        #region Properties

        /// <summary>
        /// The connection string made from the server, the authentication, the credentials and the database name
        /// </summary>
        public string ConnectionString
        {
            get
            {
                // Only this exact text selects integrated security; any other text builds a SQL
                // Server login from the user name and password.
                if (this._authenticationComboBox.Text == "Windows Authentication")
                {
                    this._connectionString = FormatConnectionString(this._connectionStringIntegrated, this._serverComboBox.Text, this._dbName.Text);
                }
                else
                {
                    this._connectionString = FormatConnectionString(this._connectionStringSql, this._serverComboBox.Text, this._dbName.Text, this._userNameTextBox.Text, this._passwordTextBox.Password);
                }
                return this._connectionString;
            }
        }

        /// <summary>
        /// The server name as entered
        /// </summary>
        public string ServerName
        {
            get
            {
                return this._serverComboBox.Text;
            }
        }

        #endregion

        #region Constructors

        public ServerConnectionScreen()
        {
            InitializeComponent();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Puts the values into one of the formats above, each written as a connection string value (quoted
        /// where it holds a semicolon, an equals sign, a quote or spaces), so that no value ends its keyword
        /// </summary>
        internal static string FormatConnectionString(string format, params string[] values)
        {
            object[] written = new object[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                StringBuilder pair = new StringBuilder();
                // The library quotes and escapes the value as connection-string syntax requires.
                // For example, a;b is written inside double quotes, so it cannot end the keyword.
                DbConnectionStringBuilder.AppendKeyValuePair(pair, "Value", values[i]);
                // The keyword is a placeholder that needs no escaping, so the pair always starts
                // with "Value=", and only the written value is kept.
                written[i] = pair.ToString().Substring("Value=".Length);
            }
            // The format decides how many values are used: {0} and {1} for integrated security,
            // and up to {3} for a SQL Server login.
            return string.Format(format, written);
        }

        #endregion
    }
}
