using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Synchronization.Data.SqlServerCe
{
    internal class SqlCeInfoSchemaColumn
    {
        public string     ParamName;      // parameter name
        public string     ColumnName;     // column name
        public string     SeDataType;     // datatype as in SQL Server CE
        public SqlDbType  SqlDataType;    // corresdponding SqlDbType
        public int        MaxLength;      // max length
        public object     DefaultValue;   // default value
        public bool       IsLong;         // ntext or image
        public bool       IsDecimal;      // decimal or numeric
        public byte       Precision;      // numeric precision
        public byte       Scale;          // numeric scale
        public int        position;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Scope="DotNetType")]
        public Type       DotNetType;     // equivalent .Net common language data type

    }

    // typed collection of columns where the key is the ColumnName, each collection contains 
    // the columns of a particular table
    // the collection is sorted alphabetically by the ColumnName
    internal class SqlCeTableColumns : IEnumerable
    {
        private StringComparer _comparer= StringComparer.OrdinalIgnoreCase;
        [SuppressMessage("Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields", Scope="TableName")]
        public string   TableName;

        private SortedList<string, SqlCeInfoSchemaColumn> hashedItems;
        private int counter;

        public SqlCeTableColumns() 
        {
            // Always throws, so callers must supply a table name.
            throw SyncExpt.ArgumentNull("TableName");
        }
        
        public SqlCeTableColumns(string tableName) 
        {
            this.TableName = tableName;
            // The OrdinalIgnoreCase comparer makes names differing only in case duplicates, and
            // lookups ignore case.
            hashedItems = new SortedList<string, SqlCeInfoSchemaColumn>(_comparer);
        }

        // get index of the column based on parameter name
        public int GetIndex(string paramName)
        {
            int index = -1;
            for (int i =0; i < hashedItems.Count; i++)
            {
                // The returned index is in sorted order. The first match wins, and -1 means no
                // match.
                if (SqlCeSyncUtil.EqualityComparer.Equals(hashedItems.Values[i].ParamName, paramName))
                {
                    index = i;
                    break;
                }                
            }
            return index;
        }

        // add a column
        public void Add(SqlCeInfoSchemaColumn column)
        {
            hashedItems.Add(column.ColumnName, column);
            // position records insertion order, while this[int] and GetIndex use alphabetical
            // order, so the two can differ. SortedList.Add throws on a null or duplicate name
            // before counter moves, so a failed Add leaves Count unchanged.
            column.position = counter++;
        }        

        // clear all columns from the collection
        public void Clear(string newTableName)
        {
            hashedItems.Clear();
            this.TableName = newTableName;
            counter = 0;
        }

        // get the number of columns in the collection
        public int Count
        {
            // counter only rises after a successful Add and is reset by Clear, so it equals the
            // number of stored columns.
            get { return counter; }
        }

        // get the column by index
        public SqlCeInfoSchemaColumn this[int index]
        {
            get { return hashedItems.Values[index]; }
        }

        // get the column by parameter name
        public SqlCeInfoSchemaColumn this[string paramName]
        {
            get
            {
                int index = GetIndex(paramName);
                if (index < 0) throw SyncExpt.InvalidOperation(null);
                return this[index];
            }
        }

        public IEnumerator GetEnumerator()
        {
            // Items are KeyValuePair<string, SqlCeInfoSchemaColumn>, not bare columns.
            return hashedItems.GetEnumerator();
        }

        public bool ContainsKey(string columnName)
        {
            return hashedItems.ContainsKey(columnName);
        }

        public SqlCeInfoSchemaColumn GetValue(string columnName)
        {
            // Throws KeyNotFoundException for an absent name, so check ContainsKey first.
            return hashedItems[columnName];
        }

    }
}
