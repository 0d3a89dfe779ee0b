/*
 * Holds the column-by-column display choices for the starting table, plus one entry per column
 * with its name, a sample value, its position and a selected flag. Assigning a DataRow to
 * CompactDisplayInfo.Cache rebuilds the collection from that row's columns. Both classes implement
 * ISerializable by hand, writing each value under a fixed string key that the serialization
 * constructor reads back.
 */
using System.Runtime.Serialization;
using System;
using System.Collections.ObjectModel;
using System.Data;

namespace FENLEVIA.Dialogs
{
    [Serializable()]
    public class CompactDisplayInfo : ObservableCollection<CompactDisplayDetail>, ISerializable
    {
        /// <summary>
        /// Not written by GetObjectData, so after deserialization Cache is null even though the
        /// items are restored.
        /// </summary>
        private DataRow _cache = null;

        public CompactDisplayInfo() : base() { }

        /// <summary>
        /// Reads "count", then items keyed "0" through "count-1", matching what GetObjectData
        /// writes. The as-cast means a stored value of another type is added as null.
        /// </summary>
        public CompactDisplayInfo(SerializationInfo info, StreamingContext context)
        {
            try
            {
                int count = info.GetInt32("count");
                CompactDisplayDetail detail;
                for (int i = 0; i < count; i++)
                {
                    detail = info.GetValue(i.ToString(), typeof(CompactDisplayDetail)) as CompactDisplayDetail;
                    this.Add(detail);
                }
            }
            catch (Exception ex)
            {
                throw (ex);
            }
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // For example, two items are written as "count" = 2, "0" = first item, "1" = second
            // item.
            info.AddValue("count", this.Count);
            CompactDisplayDetail detail;
            for (int i = 0; i < this.Count; i++)
            {
                detail = this[i];
                info.AddValue(i.ToString(), detail, typeof(CompactDisplayDetail));
            }
        }

        public DataRow Cache
        {
            get
            {
                return this._cache;
            }
            // The value must not be null, because the loop reads its Table. Clearing first means
            // the collection always matches only the latest row. For example, a row with Id = 5
            // and Name = "A" yields ("Id", "5", 0) and ("Name", "A", 1). A DBNull value becomes an
            // empty string through ToString.
            set
            {
                this._cache = value;
                this.Clear();
                for (int i = 0; i < this._cache.Table.Columns.Count; i++)
                {
                    this.Add(new CompactDisplayDetail(this._cache.Table.Columns[i].ColumnName, this._cache[i].ToString(), i));
                }
            }
        }
    }


    /// <summary>
    /// One column of the starting table: its name, the sample value as text, its position in the
    /// row, and whether it is selected for display.
    /// </summary>
    [Serializable()]
    public class CompactDisplayDetail : ISerializable
    {
        private bool _isSelected;
        private string _columnName = string.Empty;
        private string _columnValue = string.Empty;
        private int _ordinal = int.MinValue;

        /// <summary>
        /// IsSelected is not set here, so new details start unselected.
        /// </summary>
        public CompactDisplayDetail(string columnName, string columnValue, int ordinal)
        {
            this._columnName = columnName;
            this._columnValue = columnValue;
            this._ordinal = ordinal;
        }

        /// <summary>
        /// The keys must match those written in GetObjectData exactly, or the Get calls throw.
        /// </summary>
        public CompactDisplayDetail(SerializationInfo info, StreamingContext context)
        {
            this._columnName = info.GetString("ColumnName");
            this._columnValue = info.GetString("ColumnValue");
            this._ordinal = info.GetInt32("Ordinal");
            this._isSelected = info.GetBoolean("IsSelected");
        }

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ColumnName", this._columnName);
            info.AddValue("ColumnValue", this._columnValue);
            info.AddValue("Ordinal", this._ordinal);
            info.AddValue("IsSelected", this._isSelected);
        }

        public bool IsSelected
        {
            get
            {
                return this._isSelected;
            }
            set
            {
                this._isSelected = value;
            }
        }
        public string ColumnName
        {
            get
            {
                return this._columnName;
            }
            set
            {
                this._columnName = value;
            }
        }
        public string ColumnValue
        {
            get
            {
                return this._columnValue;
            }
            set
            {
                this._columnValue = value;
            }
        }
        public int Ordinal
        {
            get
            {
                return this._ordinal;
            }
            set
            {
                this._ordinal = value;
            }
        }


    }
}
