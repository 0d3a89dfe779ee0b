/*
 * Makes a DataButtonCollection storable by the binary formatter through a subclass that implements
 * ISerializable. The copy constructor takes a snapshot of a live collection, GetObjectData writes
 * that snapshot into named SerializationInfo entries, and the protected constructor reads the same
 * entries back. Brushes and Guids travel as strings, the active row travels as one entry per
 * column keyed by its index, and the data cache table travels whole. DiscoverySpaceSerializer
 * wraps each button in this type before writing it and casts each entry back to it when reading.
 */
using System;
using System.Data;
using System.Windows.Controls;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections.Generic;
using FENLEVIA.Structs;
using FENLEVIA.Dialogs;

namespace FENLEVIA.Assembled
{
    [Serializable]
    public class DataButtonCollectionSerializer : DataButtonCollection, System.Runtime.Serialization.ISerializable
	{
		#region Constructors
        
        /// <summary>
        /// Default constructor if using the base class object as the object to be serialized
        /// </summary>
        public DataButtonCollectionSerializer() : base()
		{ 
		}
        
        /// <summary>
        /// Constructor to be used when wanting to serialize the data
        /// </summary>
        public DataButtonCollectionSerializer(DataButtonCollection source):base()
        {
            this.Width = source.Width;
            this.Height = source.Height;
            this.ButtonKind = source.ButtonKind;
            this.BasicBrush = source.BasicBrush;
            this.MouseOverBrush = source.MouseOverBrush;
            this.TextBrush = source.TextBrush;
            this.UniqueIdentifier = source.UniqueIdentifier;
            this.DisplayPreference = source.DisplayPreference;
            // A null ToolTip on the source is replaced by the tool tip of its configuration
            // screen, because GetObjectData calls GetType on the tool tip.
            this.ToolTip = source.ToolTip ?? source.ConfigurationScreen.ToolTip;
            this.Level = source.Level;
            this.ParentGuid = source.ParentGuid;
            this.IsDetached = source.IsDetached;
            // DataTable.Clone copies the columns and constraints but no rows, so the active row is
            // rebuilt below from the source's own active row.
            this._dataCache = source.DataCache.Clone();
            this._activeRow = this._dataCache.NewRow();

            // Whether the source cache holds any rows decides _isSet, which later controls whether
            // the snapshot's cache holds the active row.
            if (source.DataCache.Rows.Count > 0)
            {
                this._isSet = true;
                for (int i = 0; i < this._dataCache.Columns.Count; i++)
                {
                    if (source._activeRow[i] != null)
                    {
                        this._activeRow[i] = source._activeRow[i];
                    }
                }
            }
            else
            {
                this._isSet = false;
            }
            this._dataCache.Rows.Clear();
            this._dataCache.AcceptChanges();
            // The snapshot cache ends with one row when the source had rows and none otherwise,
            // and AcceptChanges leaves that row in the Unchanged state.
            if (this._isSet)
            {
                this._dataCache.Rows.Add(this._activeRow);
                this._dataCache.AcceptChanges();
            }
            this.ParentCount = source.ParentCount;
            this.ChildCount = source.ChildCount;
            this.IsPlaced = source.IsPlaced;
            this._isOverride = source.IsOverride;
            // The snapshot always records a big screen flag of false and marks itself pinned,
            // whatever the source's values are.
            this._isBigScreen = false;
            this.Left = source.Left;
            this._overRide = source.OverRide;
            this._objectInfo = source.SyncInformation;
            this.CompactDisplay = source.CompactDisplay;
            this._isPinned = true;
        }
        
        /// <summary>
        /// Constructor that is used by the serializer to deserialize the instance
        /// </summary>
        protected DataButtonCollectionSerializer(SerializationInfo info, StreamingContext context)
		{
			// Each key read here must match a key written in GetObjectData; the order of reads
			// does not matter because SerializationInfo looks values up by name.
			base.Width = (Double)info.GetValue("Width",typeof(Double));
			base.Height = (Double)info.GetValue("Height",typeof(Double));
			// The button kind is stored under the key "IsPrimary", so this key must stay the same
			// on both sides.
			this.ButtonKind = (DataButtonCollection.ButtonType)info.GetValue("IsPrimary",typeof(DataButtonCollection.ButtonType));
            // Brushes were written with ToString and are rebuilt from that text by
            // SerializationHelper.StringToBrush.
            this.BasicBrush = SerializationHelper.StringToBrush((String)info.GetValue("BasicBrush", typeof(String)));

            this.MouseOverBrush = SerializationHelper.StringToBrush((String)info.GetValue("MouseOverBrush", typeof(String)));

            this.TextBrush = SerializationHelper.StringToBrush((String)info.GetValue("TextBrush", typeof(String)));

            // Guids were written as strings, so they are parsed back with the Guid string
            // constructor.
            this.UniqueIdentifier = new Guid(info.GetString("UniqueIdentifier"));
            this.DisplayPreference = (List<int>)info.GetValue("DisplayPreference", typeof(List<int>));
            this.ToolTip = info.GetValue("ToolTip", typeof(Object));

            this.Level = (Int32)info.GetValue("Level", typeof(Int32));
            this.ParentGuid = new Guid(info.GetString("ParentGuid"));
            this.IsDetached = (Boolean)info.GetValue("IsDetached", typeof(Boolean));
            this.ParentCount = (Int32)info.GetValue("ParentCount", typeof(Int32));
            this.ChildCount = (Int32)info.GetValue("ChildCount", typeof(Int32));

            this._isSet = (Boolean)info.GetValue("IsSet", typeof(Boolean));

            this.IsPlaced = (Boolean)info.GetValue("IsPlaced", typeof(Boolean));
            this._isOverride = (Boolean)info.GetValue("IsOverride", typeof(Boolean));
            this._isBigScreen = (Boolean)info.GetValue("IsBigScreen", typeof(Boolean));
            this.Left = (Double)info.GetValue("Left", typeof(Double));

            this.CompactDisplay = (CompactDisplayInfo)info.GetValue("CompactDisplay", typeof(CompactDisplayInfo));
            
            // Populate the data cache

            this._dataCache = (DataTable)info.GetValue("DataCache", typeof(DataTable));
            // The table is restored before the row values because the new row needs the table's
            // columns; the loop runs once per column.
            this._activeRow = this._dataCache.NewRow();
            object[] rowValues = new object[this._dataCache.Columns.Count];
            for (int i = 0; i < this._activeRow.ItemArray.Length; i++)
            {
                // Row values are keyed by column position, so for a three column table the keys
                // "0", "1" and "2" are read in that order.
                rowValues[i] = info.GetValue(i.ToString(), typeof(object));
            }
            this._activeRow.ItemArray = rowValues;
            this._overRide = (ObjectInfo)info.GetValue("OverRide", typeof(ObjectInfo));
            this._objectInfo = (ObjectInfo)info.GetValue("SyncInformation", typeof(ObjectInfo));
            // The active row is attached only when _isSet was stored as true, which gives the same
            // zero or one row cache that the copy constructor builds.
            this._dataCache.Rows.Clear();
            if (this._isSet)
            {
                this._dataCache.Rows.Add(this._activeRow);
            }
            this._dataCache.AcceptChanges();
            this._isPinned = true;
        }
        
        #endregion

        #region ISerializable Members
		/// <summary>
		/// Writes every field under a fixed key that the protected constructor reads back. GetType
		/// is called on each value, so ToolTip, SyncInformation, OverRide, CompactDisplay,
		/// DisplayPreference and every active row value must be non-null. A DBNull cell is accepted
		/// because DBNull is an object.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("Width", base.Width,base.Width.GetType());
			info.AddValue("Height", base.Height,base.Height.GetType());
            info.AddValue("IsPrimary", this.ButtonKind, this.ButtonKind.GetType());
            // Each brush is written as its ToString text instead of the brush object.
            info.AddValue("BasicBrush", this.BasicBrush.ToString(), typeof(String));
            info.AddValue("MouseOverBrush", this.MouseOverBrush.ToString(), typeof(String));
            info.AddValue("TextBrush", this.TextBrush.ToString(), typeof(String));
            info.AddValue("UniqueIdentifier", UniqueIdentifier.ToString(), typeof(String));
            info.AddValue("DisplayPreference", base.DisplayPreference, base.DisplayPreference.GetType());
            info.AddValue("ToolTip", this.ToolTip, this.ToolTip.GetType());
            info.AddValue("Level", this.Level, this.Level.GetType());
            info.AddValue("ParentGuid", this.ParentGuid.ToString(), typeof(String));
            info.AddValue("IsDetached", this.IsDetached, this.IsDetached.GetType());
            info.AddValue("SyncInformation", this.SyncInformation, this.SyncInformation.GetType());
            info.AddValue("OverRide", this.OverRide, this.OverRide.GetType());
            info.AddValue("ParentCount", this.ParentCount, this.ParentCount.GetType());
            info.AddValue("ChildCount", this.ChildCount, this.ChildCount.GetType());
            info.AddValue("IsSet", this._isSet, this._isSet.GetType());
            info.AddValue("IsPlaced", this.IsPlaced, this.IsPlaced.GetType());
            info.AddValue("IsOverride", this._isOverride, this._isOverride.GetType());
            info.AddValue("IsBigScreen", this._isBigScreen, this._isBigScreen.GetType());
            info.AddValue("Left", this.Left, this.Left.GetType());
            info.AddValue("CompactDisplay", base.CompactDisplay, base.CompactDisplay.GetType());
            Int32 i;
            // One entry per column of the active row, named by its index, so a table with columns
            // A and B writes "0" for A and "1" for B.
            for (i = 0; i < this._activeRow.ItemArray.Length; i++)
            {
                info.AddValue(i.ToString(), this._activeRow.ItemArray[i], this._activeRow.ItemArray[i].GetType());
            }
            // The whole table is written as well, and on read it supplies the column layout for
            // rebuilding the row.
            info.AddValue("DataCache", this._dataCache, this._dataCache.GetType());
		}
        #endregion
    }
}
