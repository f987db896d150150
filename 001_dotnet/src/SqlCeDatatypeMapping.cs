using System;
using System.Data;
using System.Globalization;

namespace Microsoft.Synchronization.Data.SqlServerCe
{
    /// <summary>
    /// Maps the SQL Server Compact data types to SqlDbType and .NET types, and a schema's columns to
    /// SQL Server Compact column definitions.
    /// </summary>
    internal class SqlCeDatatypeMapping
    {
        /// <summary>
        /// SQL Server Compact type, SqlDbType, .NET type; where one .NET type has several SQL Server
        /// Compact types, the first is the one a schema column gets.
        /// </summary>
        private static readonly object[][] DataTypes = new object[][]
        {
            new object[] { "int", SqlDbType.Int, typeof(int) },
            new object[] { "bigint", SqlDbType.BigInt, typeof(long) },
            new object[] { "smallint", SqlDbType.SmallInt, typeof(short) },
            new object[] { "tinyint", SqlDbType.TinyInt, typeof(byte) },
            new object[] { "bit", SqlDbType.Bit, typeof(bool) },
            new object[] { "float", SqlDbType.Float, typeof(double) },
            new object[] { "real", SqlDbType.Real, typeof(float) },
            new object[] { "numeric", SqlDbType.Decimal, typeof(decimal) },
            new object[] { "money", SqlDbType.Money, typeof(decimal) },
            new object[] { "datetime", SqlDbType.DateTime, typeof(DateTime) },
            new object[] { "nvarchar", SqlDbType.NVarChar, typeof(string) },
            new object[] { "nchar", SqlDbType.NChar, typeof(string) },
            new object[] { "ntext", SqlDbType.NText, typeof(string) },
            new object[] { "varbinary", SqlDbType.VarBinary, typeof(byte[]) },
            new object[] { "binary", SqlDbType.Binary, typeof(byte[]) },
            new object[] { "image", SqlDbType.Image, typeof(byte[]) },
            new object[] { "rowversion", SqlDbType.Timestamp, typeof(byte[]) },
            new object[] { "uniqueidentifier", SqlDbType.UniqueIdentifier, typeof(Guid) },
        };

        /// <summary>
        /// The column definition of a schema column for CREATE TABLE: name, type and nullability.
        /// A decimal is numeric(28, 8); a string or binary column longer than nvarchar(4000) or
        /// varbinary(8000) allow, or of no set length, is ntext or image.
        /// </summary>
        public string GetColumnDefinition(SyncSchema syncSchema, string tableName, string columnName)
        {
            // tableName and columnName must name a table and a column that exist in the schema
            // data set.
            DataColumn column = syncSchema.SchemaDataSet.Tables[tableName].Columns[columnName];
            // The lookup is by .NET type, so the first matching row wins. decimal maps to numeric,
            // not money; string maps to nvarchar; byte[] maps to varbinary. A type with no row
            // throws.
            string dataType = (string)Find(2, column.DataType)[0];
            if ("numeric" == dataType)
            {
                dataType = "numeric(28, 8)";
            }
            else if ("nvarchar" == dataType || "varbinary" == dataType)
            {
                // The limit is 4000 characters for nvarchar and 8000 bytes for varbinary.
                int maxLength = "nvarchar" == dataType ? 4000 : 8000;
                // MaxLength is -1 when no length is set. For example, 200 gives nvarchar(200),
                // while 5000 or -1 gives ntext.
                if (column.MaxLength > 0 && column.MaxLength <= maxLength)
                {
                    dataType += string.Format(CultureInfo.InvariantCulture, "({0})", column.MaxLength);
                }
                else
                {
                    dataType = "nvarchar" == dataType ? "ntext" : "image";
                }
            }
            // For example, "[Name] nvarchar(50) NOT NULL". A name already in brackets or double
            // quotes is kept as it is.
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}",
                SqlCeSyncUtil.FormatDatabaseObjectName(column.ColumnName), dataType, column.AllowDBNull ? "NULL" : "NOT NULL");
        }

        public static SqlDbType SqlCe2SqlDbType(string seDataType)
        {
            return (SqlDbType)Find(0, seDataType)[1];
        }

        public static Type SqlCe2DotNetType(string seDataType)
        {
            return (Type)Find(0, seDataType)[2];
        }

        /// <summary>
        /// field selects the entry: 0 is the SQL Server Compact name, 1 the SqlDbType and 2 the
        /// .NET type. Strings match ignoring case, so "INT" finds "int". value must not be null,
        /// since Equals is called on it.
        /// </summary>
        private static object[] Find(int field, object value)
        {
            foreach (object[] dataType in DataTypes)
            {
                if (value.Equals(dataType[field]) ||
                    (value is string && 0 == string.Compare((string)value, (string)dataType[field], StringComparison.OrdinalIgnoreCase)))
                {
                    return dataType;
                }
            }
            throw SyncExpt.Argument("SQL Server Compact has no data type for " + value + ".", "dataType");
        }
    }
}
