using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using System.Collections.Generic;
using System.Text;

using System.Data;
using FENLEVIA.DataAccess;

using System.Windows.Markup;
using System.Windows.Documents;

using System.Windows.Input;

namespace FENLEVIA.Dialogs
{
  /// <summary>
  /// Interaction logic for PrimaryConfigurationTwoScreen.xaml
  /// </summary>
  public partial class PrimaryConfigurationTwoScreen : UserControl
  {
    /// <summary>
    /// The three lists run in parallel. Index i gives a fill, a mouse-over brush and a text colour
    /// meant to go together. Cycling wraps on _basic.Count and indexes all three lists, so they
    /// must keep the same length.
    /// </summary>
    public PrimaryConfigurationTwoScreen()
    {
      InitializeComponent();
      _basic.Add(Brushes.DarkMagenta);
      _basic.Add(Brushes.DarkBlue);
      _basic.Add(Brushes.Green);
      _basic.Add(Brushes.DarkSlateGray);
      _basic.Add(Brushes.Brown);
      _basic.Add(Brushes.Yellow);
      _basic.Add(Brushes.Orange);
      _basic.Add(Brushes.Goldenrod);
      _basic.Add(Brushes.Silver);
      _basic.Add(Brushes.Beige);

      _highLight.Add(Brushes.Black);
      _highLight.Add(Brushes.Black);
      _highLight.Add(Brushes.DarkGreen);
      _highLight.Add(Brushes.Black);
      _highLight.Add(Brushes.Black);
      _highLight.Add(Brushes.DarkKhaki);
      _highLight.Add(Brushes.DarkOrange);
      _highLight.Add(Brushes.DarkGoldenrod);
      _highLight.Add(Brushes.DarkGray);
      _highLight.Add(Brushes.DarkKhaki);

      _text.Add(Brushes.White);
      _text.Add(Brushes.White);
      _text.Add(Brushes.White);
      _text.Add(Brushes.White);
      _text.Add(Brushes.White);
      _text.Add(Brushes.Black);
      _text.Add(Brushes.Black);
      _text.Add(Brushes.Black);
      _text.Add(Brushes.Black);
      _text.Add(Brushes.Black);
    }

    /// <summary>
    /// The three roles start on different colours: indices 0, 1 and 2.
    /// </summary>
    int _primary = 0;
    int _parent = 1;
    int _child = 2;

    List<Brush> _basic = new List<Brush>();
    List<Brush> _highLight = new List<Brush>();
    List<Brush> _text = new List<Brush>();

    public Brush PrimaryBasic
    {
      get
      {
        return _basic[_primary];
      }
    }
    public Brush PrimaryHighlight
    {
      get
      {
        return _highLight[_primary];
      }
    }
    public Brush PrimaryText
    {
      get
      {
        return _text[_primary];
      }
    }

    public Brush ParentBasic
    {
      get
      {
        return _basic[_parent];
      }
    }
    public Brush ParentHighlight
    {
      get
      {
        return _highLight[_parent];
      }
    }
    public Brush ParentText
    {
      get
      {
        return _text[_parent];
      }
    }
    public Brush ChildBasic
    {
      get
      {
        return _basic[_child];
      }
    }
    public Brush ChildHighlight
    {
      get
      {
        return _highLight[_child];
      }
    }
    public Brush ChildText
    {
      get
      {
        return _text[_child];
      }
    }

    /// <summary>
    /// Each click moves to the next colour and wraps after the last, e.g. 9 goes to 0. core4 takes
    /// the primary colours too, as it shows the selected values.
    /// </summary>
    private void core1_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      _primary++;
      if (_primary == _basic.Count) _primary = 0;
      core1.BasicBrush = _basic[_primary];
      core1.MouseOverBrush = _highLight[_primary];
      core1.TextColour = _text[_primary];
      core4.BasicBrush = _basic[_primary];
      core4.MouseOverBrush = _highLight[_primary];
      core4.TextColour = _text[_primary];
    }

    private void core2_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      _parent++;
      if (_parent == _basic.Count) _parent = 0;
      core2.BasicBrush = _basic[_parent];
      core2.MouseOverBrush = _highLight[_parent];
      core2.TextColour = _text[_parent];
    }

    private void core3_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      _child++;
      if (_child == _basic.Count) _child = 0;
      core3.BasicBrush = _basic[_child];
      core3.MouseOverBrush = _highLight[_child];
      core3.TextColour = _text[_child];
    }

    DataRow _cache;
    public DataRow Cache
    {
      get
      {
        return _cache;
      }
      set
      {
        // The same _displayInfo is refilled rather than replaced, so DisplayInfo, which is read on
        // Finish, always reflects the current row.
        _cache = value;
        _displayInfo.Cache = value;
        _listView.ItemsSource = _displayInfo;
      }
    }

    CompactDisplayInfo _displayInfo = new CompactDisplayInfo();
    public CompactDisplayInfo DisplayInfo
    {
      get
      {
        return _displayInfo;
      }
    }
    public bool ExcludeEmptyTables
    {
      get
      {
        // Reading Value assumes the check box is never left in the indeterminate state, which
        // would make IsChecked null.
        if (_checkBox.IsChecked.Value)
          return true;
        else
          return false;
      }
    }

    public delegate void ActivateFinishHandler();
    public event ActivateFinishHandler ActivateFinish;
    public delegate void DeactivateFinishHandler();
    public event DeactivateFinishHandler DeactivateFinish;

    private void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
    {
      // sorts the view only: _displayInfo stays in ordinal order, which the selection relies on
      GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
      if (header == null || header.Column == null)
        return;
      // Clicking the header that is already sorted ascending switches to descending. Any other
      // header click sorts ascending.
      string property = ((System.Windows.Data.Binding)header.Column.DisplayMemberBinding).Path.Path;
      System.ComponentModel.ICollectionView view = System.Windows.Data.CollectionViewSource.GetDefaultView(_listView.ItemsSource);
      System.ComponentModel.ListSortDirection direction = System.ComponentModel.ListSortDirection.Ascending;
      if (view.SortDescriptions.Count > 0 && view.SortDescriptions[0].PropertyName == property && view.SortDescriptions[0].Direction == direction)
        direction = System.ComponentModel.ListSortDirection.Descending;
      view.SortDescriptions.Clear();
      view.SortDescriptions.Add(new System.ComponentModel.SortDescription(property, direction));
    }

    /// <summary>
    /// All selection flags are cleared and then set again from the current selection. row.Ordinal
    /// indexes _displayInfo because the Cache setter gives each detail its position as Ordinal.
    /// </summary>
    private void _tableListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      for (int i = 0; i < _displayInfo.Count; i++)
      {
        _displayInfo[i].IsSelected = false;
      }

      StringBuilder sb = new StringBuilder();
      char[] trim = new char[] { ' ' };
      for (int i = 0; i < _listView.SelectedItems.Count; i++)
      {
        CompactDisplayDetail row = _listView.SelectedItems[i] as CompactDisplayDetail;
        sb.Append(row.ColumnValue + " ");
        _displayInfo[row.Ordinal].IsSelected = true;
      }
      // Selected values are joined with spaces in selection order, e.g. "Smith" then "John" gives
      // "Smith John".
      core4.Description = sb.ToString().TrimEnd(trim);

      // Finish depends on the joined text, not the selection count. If every selected column's
      // value is empty or spaces, Finish stays disabled.
      if (sb.ToString().TrimEnd(trim).Length == 0)
        DeactivateFinish();
      else
        ActivateFinish();
    }
  }
}
