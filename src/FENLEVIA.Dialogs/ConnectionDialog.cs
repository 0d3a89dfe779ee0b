/*
 * A single-screen variant of the MPDialog wizard that only collects and tests a database
 * connection. On Finish it builds a connection string from the screen's authentication mode,
 * server, database name and credentials, and tests it with a table query. If that works, it
 * publishes the string to the shared ConnectionStrings state and closes. The OK button is enabled
 * only while a database name is present, and once connected any later Finish closes at once.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;

namespace FENLEVIA.Dialogs
{
    public class ConnectionDialog : MPDialog
    {
        public ConnectionDialog() : base()
        {
            // The base constructor has already assigned Navigation, and the lines below rely on
            // that having created _connectionScreen; if it had not, they would dereference null.
            InitializeComponent();
            this.AllowsTransparency = true;
            this.Background = Brushes.Transparent;
            // Clears any application-wide override cursor so the normal pointer shows while this
            // dialog is open.
            Mouse.OverrideCursor = null;

            this._backBone.MakeTwoButton();
            this._backBone._okButton.ToolTip = "Finish";
            this._backBone._deleteButton.ToolTip="Cancel";

            this._connectionScreen._dbLabel.Visibility = Visibility.Visible;
            this._connectionScreen._dbName.Visibility = Visibility.Visible;
            this._connectionScreen._dbName.TextChanged += new TextChangedEventHandler(this._dbName_TextChanged);

            this.Loaded += new RoutedEventHandler(this.ConnectionDialog_Loaded);
        }

        void ConnectionDialog_Loaded(object sender, RoutedEventArgs e)
        {
            this.Activate();
        }

        protected override void _finish_Click(object sender, MouseButtonEventArgs e)
        {
            // If a connection was already published, Finish closes without re-testing or
            // rebuilding the string.
            if (FENLEVIA.DataAccess.ConnectionStrings.IsConnected)
            {
                this.Close();
                return;
            }
            if (this._backBone._okButton.IsActive != true)
            {
                return;
            }
            this._backBone._okButton.Cursor = Cursors.Arrow;
            // The combo box text picks the template: the integrated one takes only server and
            // database, and any other text uses the SQL template, which adds user name and
            // password.
            if (this._connectionScreen._authenticationComboBox.Text == "Windows Authentication")
            {
                this._connectionScreen._connectionString = ServerConnectionScreen.FormatConnectionString(this._connectionScreen._connectionStringIntegrated, this._connectionScreen._serverComboBox.Text, this._connectionScreen._dbName.Text);
            }
            else
            {
                this._connectionScreen._connectionString = ServerConnectionScreen.FormatConnectionString(this._connectionScreen._connectionStringSql, this._connectionScreen._serverComboBox.Text, this._connectionScreen._dbName.Text, this._connectionScreen._userNameTextBox.Text, this._connectionScreen._passwordTextBox.Password);
            }
            // Passing true makes TestConnection query the table collection rather than only the
            // database list, so a server that accepts the login but lacks the named database still
            // fails.
            this._connectionStringWorks = this.TestConnection(true);
            if (this._connectionStringWorks)
            {
                this._serverName = this._connectionScreen.ServerName;
                this._databaseName = this._connectionScreen._dbName.Text;
                FENLEVIA.DataAccess.ConnectionStrings.ConnectionString = this._connectionScreen._connectionString;
                // Setting IsConnected makes the first check in this method close the dialog on any
                // later Finish.
                FENLEVIA.DataAccess.ConnectionStrings.IsConnected = true;

                this.Close();
                return;
            }
            // On failure the dialog stays open, so the user can correct the fields and press
            // Finish again.
            MessageBox.Show("Cannot connect to the database with the supplied credentials. Please contact your Administrator.", "Incorrect Credentials", MessageBoxButton.OK, MessageBoxImage.Hand);


        }


        protected override void _cancel_Click(object sender, MouseButtonEventArgs e)
        {
            if (this._backBone._deleteButton.IsActive == true)
            {
                // Callers read this flag through WasCancelled to tell Cancel apart from a
                // successful Finish.
                this._wasCancelled = true;
                this.Close();
            }
        }

        private void _dbName_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Rebuilds the connection string on every keystroke. Any exception is swallowed so
                // the OK-button update below still runs.
                if (_connectionScreen._authenticationComboBox.Text == "Windows Authentication")
                {
                    this._connectionScreen._connectionString = ServerConnectionScreen.FormatConnectionString(this._connectionScreen._connectionStringIntegrated, this._connectionScreen._serverComboBox.Text, this._connectionScreen._dbName.Text);
                }
                else
                {
                    this._connectionScreen._connectionString = ServerConnectionScreen.FormatConnectionString(this._connectionScreen._connectionStringSql, this._connectionScreen._serverComboBox.Text, this._connectionScreen._dbName.Text, this._connectionScreen._userNameTextBox.Text, this._connectionScreen._passwordTextBox.Password);
                }
            }
            catch
            {
            }
            // For example, an empty name gives length 0, which leaves Finish inactive, and typing
            // "x" enables it.
            if (_connectionScreen._dbName.Text.Length > 0)
            {
                this._backBone._okButton.IsActive = true;
                return;
            }
            this._backBone._okButton.IsActive = false;
        }
    }
}
