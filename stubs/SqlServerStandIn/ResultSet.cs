// Stand-in for SQL Server: one result set read from SQLite, written as COLMETADATA and ROW tokens.
// Column types (int, bigint, bit, float, nvarchar, datetime, uniqueidentifier, varbinary) come from
// SQLite's declared type, or from the values for an expression column.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class ResultSet
    {
        #region Member Variables

        private enum SqlType { Int, BigInt, Bit, Float, NVarChar, DateTime, UniqueIdentifier, VarBinary }

        private readonly List<string> _names = new List<string>();
        private readonly List<SqlType> _types = new List<SqlType>();
        private readonly List<object[]> _rows = new List<object[]>();

        #endregion

        #region Properties

        public List<object[]> Rows
        {
            get { return _rows; }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Reads the reader's current result set whole, then settles each column's type
        /// </summary>
        public static ResultSet Read(SqliteDataReader reader)
        {
            var result = new ResultSet();
            var declared = new SqlType?[reader.FieldCount];
            for (int i = 0; i < reader.FieldCount; i++)
            {
                result._names.Add(reader.GetName(i));
                declared[i] = FromDeclaredType(reader.GetDataTypeName(i));
            }
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                result._rows.Add(row);
            }
            for (int i = 0; i < declared.Length; i++)
            {
                // A column without a declared type takes its type from the first non-null value
                // read, or nvarchar when all are null, whereas SQL Server fixes a column's type
                // from the query itself before any row is read.
                SqlType type = declared[i] ?? FromValues(result._rows, i);
                if (type == SqlType.Int && result._rows.Exists(r => r[i] is long && ((long)r[i] > int.MaxValue || (long)r[i] < int.MinValue)))
                    type = SqlType.BigInt;
                result._types.Add(type);
            }
            return result;
        }

        /// <summary>
        /// The SQL Server type for a SQLite declared type; null when there is none (SQLite then says BLOB)
        /// </summary>
        private static SqlType? FromDeclaredType(string declared)
        {
            string d = declared.ToUpperInvariant();
            if (d == "BLOB") return null;
            if (d.Contains("BIGINT")) return SqlType.BigInt;
            // SMALLINT and TINYINT also contain INT and are sent as a 4-byte int, unlike SQL
            // Server, which sends them with 2 and 1 bytes.
            if (d.Contains("INT")) return SqlType.Int;
            if (d.Contains("BIT") || d.Contains("BOOL")) return SqlType.Bit;
            if (d.Contains("UNIQUEIDENTIFIER") || d.Contains("GUID")) return SqlType.UniqueIdentifier;
            if (d.Contains("DATE") || d.Contains("TIME")) return SqlType.DateTime;
            // Decimal, numeric and money columns are sent as float, where SQL Server sends them
            // with their own exact types.
            if (d.Contains("FLOAT") || d.Contains("REAL") || d.Contains("DOUB") || d.Contains("DECIMAL") || d.Contains("NUMERIC") || d.Contains("MONEY")) return SqlType.Float;
            if (d.Contains("BINARY") || d.Contains("IMAGE")) return SqlType.VarBinary;
            return SqlType.NVarChar;
        }

        private static SqlType FromValues(List<object[]> rows, int column)
        {
            foreach (object[] row in rows)
            {
                if (row[column] is long) return SqlType.Int;
                if (row[column] is double) return SqlType.Float;
                if (row[column] is byte[]) return SqlType.VarBinary;
                if (row[column] is string) return SqlType.NVarChar;
            }
            return SqlType.NVarChar;
        }

        #endregion

        #region Writing

        /// <summary>
        /// Writes COLMETADATA and one ROW token per row
        /// </summary>
        public void Write(BinaryWriter w)
        {
            w.Write((byte)0x81);
            w.Write((ushort)_names.Count);
            // Every column is sent with user type 0 and as nullable, whatever its NOT NULL
            // constraint, unlike SQL Server, which reports each column's own nullability.
            for (int i = 0; i < _names.Count; i++)
            {
                w.Write(0);             // user type
                w.Write((ushort)0x0001); // nullable
                switch (_types[i])
                {
                    case SqlType.Int: w.Write((byte)0x26); w.Write((byte)4); break;
                    case SqlType.BigInt: w.Write((byte)0x26); w.Write((byte)8); break;
                    case SqlType.Bit: w.Write((byte)0x68); w.Write((byte)1); break;
                    case SqlType.Float: w.Write((byte)0x6D); w.Write((byte)8); break;
                    case SqlType.DateTime: w.Write((byte)0x6F); w.Write((byte)8); break;
                    case SqlType.UniqueIdentifier: w.Write((byte)0x24); w.Write((byte)16); break;
                    case SqlType.NVarChar: w.Write((byte)0xE7); w.Write((ushort)8000); TdsSession.WriteCollation(w); break;
                    case SqlType.VarBinary: w.Write((byte)0xA5); w.Write((ushort)8000); break;
                }
                TdsSession.WriteBVarChar(w, _names[i]);
            }
            foreach (object[] row in _rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++) WriteValue(w, _types[i], row[i]);
            }
        }

        private static void WriteValue(BinaryWriter w, SqlType type, object value)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (value == null || value is DBNull)
            {
                if (type == SqlType.NVarChar || type == SqlType.VarBinary) w.Write((ushort)0xFFFF);
                else w.Write((byte)0);
                return;
            }
            switch (type)
            {
                case SqlType.Int: w.Write((byte)4); w.Write(Convert.ToInt32(value, inv)); break;
                case SqlType.BigInt: w.Write((byte)8); w.Write(Convert.ToInt64(value, inv)); break;
                case SqlType.Bit: w.Write((byte)1); w.Write((byte)(Convert.ToInt64(value, inv) != 0 ? 1 : 0)); break;
                case SqlType.Float: w.Write((byte)8); w.Write(Convert.ToDouble(value, inv)); break;
                case SqlType.DateTime:
                    DateTime time = DateTime.Parse(Convert.ToString(value, inv), inv);
                    w.Write((byte)8);
                    w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
                    break;
                case SqlType.UniqueIdentifier:
                    w.Write((byte)16);
                    w.Write(value is byte[] ? (byte[])value : Guid.Parse(Convert.ToString(value, inv)).ToByteArray());
                    break;
                case SqlType.NVarChar:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, inv));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    break;
                case SqlType.VarBinary:
                    byte[] bytes = value is byte[] ? (byte[])value : Encoding.UTF8.GetBytes(Convert.ToString(value, inv));
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                    break;
            }
        }

        #endregion
    }
}
