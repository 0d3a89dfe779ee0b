/*
 * Wires the toolbar buttons and the discovery space's events to the window's parts. New runs the
 * MPDialog wizard and, when it was finished, clears the work area, copies the wizard's colours,
 * display columns and table data into the discovery space, and sets the primary object id last
 * under a busy cursor. Open reads a saved work area, asks for a connection when none exists, then
 * rebuilds the primary and detached collections, while Save writes the discovery space through
 * DiscoverySpaceSerializer. The remaining handlers move collections into or out of the detached
 * area, set its width, recentre the scroll view and update status bar items.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using FENLEVIA.Assembled;
using FENLEVIA.DataAccess;
using FENLEVIA.Dialogs;

namespace MpMain
{
	/// <summary>
	/// The main window: the toolbar, the discovery space, the detached area and the status bar.
	/// </summary>
	public partial class MainWindow : Window
	{
		#region Members
		/// <summary>
		/// Shared by the open and save dialogs, so files are saved and opened under one extension.
		/// </summary>
		private const string _fileFilter = "Sql Scout work area (*.scout)|*.scout";
		/// <summary>
		/// The detached area's normal width; the wider one below is used while
		/// DetachedBigScreenButtonCount is above zero.
		/// </summary>
		private const double _detachedWidth = 255;
		private const double _detachedBigWidth = 620;
		/// <summary>
		/// Kept so the registration callback can close the modal window; replaced each time the
		/// register screen opens.
		/// </summary>
		private Window _registerWindow;
		#endregion

		#region Constructors
		public MainWindow()
		{
			InitializeComponent();

			_newButton.MouseDown += new MouseButtonEventHandler(_newButton_MouseDown);
			_openButton.MouseDown += new MouseButtonEventHandler(_openButton_MouseDown);
			_saveButton.MouseDown += new MouseButtonEventHandler(_saveButton_MouseDown);
			_clearButton.MouseDown += new MouseButtonEventHandler(_clearButton_MouseDown);
			_helpButton.MouseDown += new MouseButtonEventHandler(_helpButton_MouseDown);
			_buyButton.MouseDown += new MouseButtonEventHandler(_buyButton_MouseDown);

			// Each discovery-space event goes to a handler below; ActivateBuy reuses the method
			// behind the Buy button.
			_discovery.TheSizeChanged += new DiscoverySpace.ResizeHandler(_discovery_TheSizeChanged);
			_discovery.DetachThis += new DiscoverySpace.DetachHandler(_discovery_DetachThis);
			_discovery.DeleteThis += new DiscoverySpace.DeleteHandler(_discovery_DeleteThis);
			_discovery.DetachedBigScreen += new DiscoverySpace.DetachedBigScreenHandler(_discovery_DetachedBigScreen);
			_discovery.StatusBarAdjuster += new DiscoverySpace.StatusBarAdjusterHandler(_discovery_StatusBarAdjuster);
			_discovery.ActivateBuy += new DiscoverySpace.RegistrationHandler(ShowRegisterScreen);
		}
		#endregion

		#region Toolbar Events
		private void _newButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			MPDialog dialog = new MPDialog();
			dialog.Owner = this;
			dialog.ShowDialog();
			// ShortDisplay is set by Finish only: a wizard closed otherwise (Alt+F4) counts as cancelled
			if (dialog.WasCancelled || dialog.ShortDisplay == null)
			{
				return;
			}

			// Cleared before the new settings are applied, so no collection from the previous work
			// area remains.
			_discovery.ClearWorkArea();
			_discovery.PrimaryBasic = dialog.PrimaryBasic;
			_discovery.PrimaryHighlight = dialog.PrimaryHighlight;
			_discovery.PrimaryText = dialog.PrimaryText;
			_discovery.ParentBasic = dialog.ParentBasic;
			_discovery.ParentHighlight = dialog.ParentHighlight;
			_discovery.ParentText = dialog.ParentText;
			_discovery.ChildBasic = dialog.ChildBasic;
			_discovery.ChildHighlight = dialog.ChildHighlight;
			_discovery.ChildText = dialog.ChildText;
			_discovery.DisplayInformation = dialog.ShortDisplay;
			_discovery.TableInformation = dialog.TableInformation;
			_discovery.ExcludeEmptyTables = dialog.ExcludeEmptyTables;
			_discovery.HasRecordCount = dialog.HasRecordCount;

			// The primary object id is set after every colour, display and table setting is in
			// place. The finally block resets the cursor even if the setter throws, and the
			// exception then leaves the handler before the status bar is updated.
			Mouse.OverrideCursor = Cursors.AppStarting;
			try
			{
				_discovery.PrimaryObjectId = dialog.PrimaryObjectId;
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
			// Status bar items 1 and 3 receive the server and database names.
			_discovery_StatusBarAdjuster(1, dialog.ServerName);
			_discovery_StatusBarAdjuster(3, dialog.DatabaseName);
		}

		private void _openButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			OpenFileDialog fileDialog = new OpenFileDialog();
			fileDialog.Filter = _fileFilter;
			// ShowDialog returns a nullable bool, so false or null both count as cancelled.
			if (fileDialog.ShowDialog(this) != true)
			{
				return;
			}

			DiscoverySpaceSerializer serializer = new DiscoverySpaceSerializer();
			try
			{
				// Read errors and format errors both reach the catch, which returns before the
				// work area is touched.
				serializer.FromByteArray(File.ReadAllBytes(fileDialog.FileName));
			}
			catch (Exception ex)
			{
				MessageBox.Show("The file could not be read:\r" + ex.Message, "Open", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}
			// A file that was read but fails the compatibility check is refused before anything is
			// cleared.
			if (!serializer.IsDeserialisationCompatible)
			{
				MessageBox.Show("The file was not written by this version of Sql Scout.", "Open", MessageBoxButton.OK, MessageBoxImage.Hand);
				return;
			}

			// A dialog closed without connecting returns before the work area is cleared.
			if (!ConnectionStrings.IsConnected)
			{
				ConnectionDialog cd = new ConnectionDialog();
				cd.Title = "Not currently connected";
				cd.SubTitleText = "Please log on to the relevant Sql Server instance.";
				cd.ShowDialog();
				if (cd.WasCancelled || !ConnectionStrings.IsConnected)
				{
					return;
				}
				_discovery_StatusBarAdjuster(1, cd.ServerName);
				_discovery_StatusBarAdjuster(3, cd.DatabaseName);
			}

			_discovery.ClearWorkArea();
			_discovery.PrimaryBasic = serializer.PrimaryBasic;
			_discovery.PrimaryHighlight = serializer.PrimaryHighlight;
			_discovery.PrimaryText = serializer.PrimaryText;
			_discovery.ParentBasic = serializer.ParentBasic;
			_discovery.ParentHighlight = serializer.ParentHighlight;
			_discovery.ParentText = serializer.ParentText;
			_discovery.ChildBasic = serializer.ChildBasic;
			_discovery.ChildHighlight = serializer.ChildHighlight;
			_discovery.ChildText = serializer.ChildText;
			_discovery.ReconstitutePrimary(serializer.TableCollection);
			_discovery.ReconstituteDetachedArea(serializer.DetachedCollection);
		}

		private void _saveButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			SaveFileDialog fileDialog = new SaveFileDialog();
			fileDialog.Filter = _fileFilter;
			if (fileDialog.ShowDialog(this) != true)
			{
				return;
			}
			try
			{
				File.WriteAllBytes(fileDialog.FileName, new DiscoverySpaceSerializer(_discovery).ToByteArray());
			}
			catch (Exception ex)
			{
				MessageBox.Show("The file could not be written:\r" + ex.Message, "Save", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}

		private void _clearButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Clears without asking, and leaves the status bar and the connection as they are.
			_discovery.ClearWorkArea();
		}

		private void _helpButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			MessageBox.Show(
				"New: connect to a SQL Server, choose a database and a starting table.\r" +
				"Double-click a table to discover its parent and child tables; the related tables follow the active record.\r" +
				"On each table: previous/next record, less/more records, minimise/restore, configure the display columns, " +
				"expand the record, search, detach to the side area, delete.\r" +
				"Open/Save: keep a work area in a file. Clear: empty the work area. Buy: register Sql Scout.",
				"Sql Scout Help", MessageBoxButton.OK, MessageBoxImage.Information);
		}

		private void _buyButton_MouseDown(object sender, MouseButtonEventArgs e)
		{
			ShowRegisterScreen();
		}
		#endregion

		#region Discovery Space Events
		private void _discovery_TheSizeChanged(Point p)
		{
			// Layout is updated first, so ExtentWidth and the viewport sizes reflect the new size
			// before the offsets are computed.
			_discoveryScroll.UpdateLayout();
			// Centres horizontally: for example, an extent of 1000 and a viewport of 600 scroll to
			// 200. Vertically it centres on p.Y, clamped at 0 so a point near the top never gives
			// a negative offset.
			_discoveryScroll.ScrollToHorizontalOffset((_discoveryScroll.ExtentWidth - _discoveryScroll.ViewportWidth) / 2);
			_discoveryScroll.ScrollToVerticalOffset(Math.Max(0, p.Y - _discoveryScroll.ViewportHeight / 2));
		}

		private void _discovery_DetachThis(DataButtonCollection button)
		{
			_detachedArea.Children.Add(button);
		}

		private void _discovery_DeleteThis(DataButtonCollection button)
		{
			// Remove does nothing when the collection is not in the detached area. The width is
			// recalculated afterwards because a big-screen collection may have been removed.
			_detachedArea.Children.Remove(button);
			_discovery_DetachedBigScreen();
		}

		private void _discovery_DetachedBigScreen()
		{
			// For example, with one big-screen collection left the area is 620 wide; with none it
			// returns to 255.
			_detachedScroll.Width = _discovery.DetachedBigScreenButtonCount() > 0 ? _detachedBigWidth : _detachedWidth;
		}

		/// <summary>
		/// ordinal indexes the status bar's items, and an index past the end throws.
		/// </summary>
		private void _discovery_StatusBarAdjuster(int ordinal, string value)
		{
			((StatusBarItem)_statusBar.Items[ordinal]).Content = value;
		}

		private void ShowRegisterScreen()
		{
			RegisterScreen register = new RegisterScreen();
			register.UserDoneRegistration += new RegisterScreen.UserDoneRegistrationHandler(register_UserDoneRegistration);
			_registerWindow = new Window();
			_registerWindow.Title = "Register Sql Scout";
			_registerWindow.Owner = this;
			_registerWindow.Width = 480;
			// The width is fixed, and the height follows the register screen's content.
			_registerWindow.SizeToContent = SizeToContent.Height;
			_registerWindow.Content = register;
			// Blocks until the window closes, which happens when the registration callback calls
			// Close through _registerWindow.
			_registerWindow.ShowDialog();
		}

		private void register_UserDoneRegistration()
		{
			// Ends the modal ShowDialog call in ShowRegisterScreen.
			_registerWindow.Close();
		}
		#endregion
	}
}
