namespace FENLEVIA.Dialogs
{
    using System;
    using System.Data.OleDb;
    using System.Windows;
    using System.Windows.Controls;
    using FENLEVIA.Common;

    /// <summary>
    /// Interaction logic for DisplayConfigurationScreen.xaml
    /// </summary>
    public partial class DisplayConfigurationScreen : UserControl
    {
        Guid _guid;
        string _toolTip;

        /// <summary>
        /// Gets or sets the tool tip
        /// </summary>
        public string ToolTip
        {
            get
            {
                return _toolTip;
            }
            set
            {
                _toolTip = value;
            }
        }

        /// <summary>
        /// Gets or sets the unique identifier
        /// </summary>
        public Guid UniqueIdentifier
        {
            get
            {
                return _guid;
            }
            set
            {
                _guid = value;
            }
        }

        /// <summary>
        /// Property to return the Delete button
        /// </summary>
        public DeleteButton DeleteButton
        {
            get
            {
                return _deleteButton;
            }
        }

        /// <summary>
        /// Property to return the OK button
        /// </summary>
        public OkButton OkButton
        {
            get
            {
                return _okButton;
            }
        }

        /// <summary>
        /// Property that returns the subtitle string
        /// </summary>
        public string SubTitle
        {
            get
            {
                // This throws if Content is null.
                return _subTitle.Content.ToString();
            }
            set
            {
                _subTitle.Content = value;
            }
        }

        /// <summary>
        /// Property that returns the title string
        /// </summary>
        public string Title
        {
            get
            {
                return _title.Content.ToString();
            }
            set
            {
                _title.Content = value;
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public DisplayConfigurationScreen()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Method that removes the others buttons and only leaves the delete button, which its caller shows as OK
        /// </summary>
        public void MakeOneButton()
        {
            // Previous and Next are removed first, then OK, which leaves only the delete button.
            MakeTwoButton();
            _stackPanel.Children.Remove(_okButton);
        }

        /// <summary>
        /// Method to remove the previous and the next buttons
        /// </summary>
        public void MakeTwoButton()
        {
            _stackPanel.Children.Remove(_previousButton);
            _stackPanel.Children.Remove(_nextButton);
        }

        /// <summary>
        /// Method that is used for placing the corrent control in the work space
        /// </summary>
        /// <param name="control"></param>
        public void PlaceMainUI(UserControl control)
        {
            // Every placed control gets the same fixed 600 by 300 size at left 0, top 90, so
            // controls placed together overlap.
            control.Height = 300;
            control.Width = 600;
            this._workSpace.Children.Add(control);
            Canvas.SetLeft(control, 0);
            Canvas.SetTop(control, 90);

            // The comparison is by exact type, so subclasses of SearchViewScreen are not hooked
            // up. Placing the same search screen twice subscribes the handler twice.
            if (control.GetType() == typeof(SearchViewScreen))
            {
                SearchViewScreen search = (SearchViewScreen)control;
                search.EnableOk += new SearchViewScreen.EnableOkHandler(_search_EnableOk);
            }
        }

        /// <summary>
        /// Method that returns the main user control
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public UserControl GetMainUI(Type type)
        {
            UserControl ui = null;

            // Matching is by exact type and returns the first match. It returns null when no child
            // matches.
            for (int i = 0; i < _workSpace.Children.Count; i++)
            {
                if (_workSpace.Children[i].GetType() == type)
                {
                    ui = (UserControl)_workSpace.Children[i];
                    break;
                }
            }

            return ui;
        }

        /// <summary>
        /// Method that removes the user control
        /// </summary>
        /// <param name="control"></param>
        public void RemoveMainControl(UserControl control)
        {
            this._workSpace.Children.Remove(control);
        }

        /// <summary>
        /// Method that removes all the main controls
        /// </summary>
        public void RemoveMainControls()
        {
            // Only these three exact types are removed, and other children such as a
            // SearchViewScreen stay. After each RemoveAt, i steps back so the child that shifted
            // into slot i is checked too.
            for (int i = 0; i < this._workSpace.Children.Count; i++)
            {
                if (_workSpace.Children[i].GetType() == typeof(PrimaryConfigurationTwoScreen))
                {
                    _workSpace.Children.RemoveAt(i);
                    i--;
                }
                else if (_workSpace.Children[i].GetType() == typeof(ServerConnectionScreen))
                {
                    _workSpace.Children.RemoveAt(i);
                    i--;
                }
                else if (_workSpace.Children[i].GetType() == typeof(StartPointSelectionScreen))
                {
                    _workSpace.Children.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        /// A SearchViewScreen placed through PlaceMainUI drives whether the OK button is active.
        /// </summary>
        private void _search_EnableOk(bool enabled)
        {
            _okButton.IsActive = enabled;
        }

    }
}
