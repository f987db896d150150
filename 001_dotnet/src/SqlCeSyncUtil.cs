/*
 * Reads table metadata from INFORMATION_SCHEMA through a caller-supplied SqlCeCommand and strips
 * "__sys" system tables and columns from DataSets. It converts identifiers between bracketed and
 * bare form and turns column names into hex-encoded parameter names. It also keeps a per-user
 * machine GUID in the registry and converts column values to and from raw byte layouts keyed by
 * the database type name. The metadata helpers share the caller's command: each sets CommandText,
 * adds an @tablename parameter and clears the parameters afterwards, so one command can serve
 * several calls in a row, except that TableExists2 disposes it. The two byte converters share one
 * lazily built type-name table and read and write the same layouts.
 */
using System;
using System.Text;
using System.Data.SqlServerCe;
using System.Data.SqlClient;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.Synchronization.Data.SqlServerCe
{
    internal static class SqlCeSyncUtil
    {
        internal const string   ProductName    = "Microsoft SQL Server Compact";
        internal const string   ProductHelplink = "http://www.help.example/sql/editions/compact/default.mspx";

        /// <summary>
        /// Both system table names begin with sysObjectPrefix, so RemoveSystemObjects drops them
        /// from a DataSet.
        /// </summary>
        internal const string sysTableTombstone = "__sysOCSDeletedRows";
        internal const string sysTableCommitSequence = "__sysTxCommitSequence";

        internal const int MaxRowSize = 8000;

        internal const string sysTableSyncArticles = "__sysSyncArticles";
        internal const string sysTableSyncSubscriptions = "__sysSyncSubscriptions";

        /// <summary>
        /// ParameterNameOf trims generated parameter names to this many characters.
        /// </summary>
        internal const int CchMaxIdentifier = 128;

        internal const string sysObjectPrefix = "__sys";

        /// <summary>
        /// Money is stored as a whole count of units with this many decimal places, so the
        /// converters scale by 0.0001.
        /// </summary>
        internal const int DecimalScaleOfMoney = 4;
        
        /// <summary>
        /// Shared instance that SqlCeTableColumns.GetIndex uses to match parameter names regardless
        /// of case.
        /// </summary>
        internal static DatabaseObjectComparer EqualityComparer  = new DatabaseObjectComparer();

        /// <summary>
        /// Returns the table's non-system columns, read in ordinal order, and accepts a bracketed,
        /// quoted or bare table name. Each column's position keeps that ordinal order even though
        /// SqlCeTableColumns sorts its entries by column name.
        /// </summary>
        internal static SqlCeTableColumns GetTableColumns(SqlCeCommand cmdUtil, string tableName)
        {            
            SqlCeDataReader dr = null;
            string unformatdTableName = UnformatDatabaseObjectName(tableName);
            SqlCeTableColumns tableColumns = new SqlCeTableColumns(unformatdTableName);
            SqlCeInfoSchemaColumn column = null;
            object oTmp = null;

            try
            {
                // Underscore is a LIKE wildcard, so each one is escaped with a backslash to match
                // the literal __sys prefix, and system columns never reach the collection.
                cmdUtil.CommandText = " SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH," + 
                                       " COLUMN_DEFAULT, NUMERIC_PRECISION, NUMERIC_SCALE " + 
                                       " FROM INFORMATION_SCHEMA.COLUMNS " +
                                       " WHERE COLUMN_NAME NOT LIKE '\\_\\_sys%' ESCAPE '\\' AND TABLE_NAME = @tablename" +
                                       " ORDER BY ORDINAL_POSITION ASC";
                cmdUtil.Parameters.AddWithValue("@tablename", unformatdTableName);

                dr = cmdUtil.ExecuteReader();
                while (dr.Read())
                {
                    column = new SqlCeInfoSchemaColumn();

                    column.ColumnName = dr.GetString(0);
                    column.ParamName  = ParameterNameOf(column.ColumnName);
                    column.SeDataType = dr.GetString(1);
                    column.SqlDataType = SqlCeDatatypeMapping.SqlCe2SqlDbType(column.SeDataType);
                    column.DotNetType = SqlCeDatatypeMapping.SqlCe2DotNetType(column.SeDataType);
                    // The type is matched case-insensitively: ntext and image set IsLong, decimal
                    // and numeric set IsDecimal, and every other type leaves both flags false.
                    if (0 == string.Compare(column.SeDataType, "ntext", StringComparison.OrdinalIgnoreCase) ||
                        0 == string.Compare(column.SeDataType, "image", StringComparison.OrdinalIgnoreCase))
                    {
                        column.IsLong = true;
                    }
                    else if (0 == string.Compare(column.SeDataType, "decimal", StringComparison.OrdinalIgnoreCase) ||
                             0 == string.Compare(column.SeDataType, "numeric", StringComparison.OrdinalIgnoreCase))
                    {
                        column.IsDecimal = true;
                    }

                    // Length, precision and scale are NULL for types that lack them, and the
                    // fields then keep their default of 0.
                    oTmp = dr.GetValue(2);
                    if (oTmp != null && DBNull.Value != oTmp)
                    {
                        column.MaxLength = (int)oTmp;
                    }

                    column.DefaultValue = dr.GetValue(3);
                    
                    oTmp = dr.GetValue(4);
                    if (oTmp != null && DBNull.Value != oTmp)
                    {
                        column.Precision = Convert.ToByte(oTmp, CultureInfo.InvariantCulture);
                    }

                    oTmp = dr.GetValue(5);
                    if (oTmp != null && DBNull.Value != oTmp)
                    {
                        column.Scale = Convert.ToByte(oTmp, CultureInfo.InvariantCulture);
                    }
                    
                    
                    tableColumns.Add(column);
                }
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr.Dispose();
                    dr = null;
                }
                // Clearing here, even after an exception, lets the same command take a fresh
                // @tablename parameter in the next helper call.
                cmdUtil.Parameters.Clear();
            }
            return tableColumns;
        }

        internal static void RemoveSystemObjects(DataTable dataTable)
        {
            // Stepping i back after RemoveAt re-examines the column that slid into slot i. For
            // columns [a, __sysX, __sysY, b], removing __sysX at i=1 moves __sysY to 1, and the
            // loop checks it next.
            for (int i = 0; i < dataTable.Columns.Count; i++)
            {
                DataColumn col = dataTable.Columns[i];

                //-- <<<If we find __sys columns then remove it form the datatable >> 
                if (col.ColumnName.StartsWith(SqlCeSyncUtil.sysObjectPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    dataTable.Columns.RemoveAt(i);
                    i--;
                }
            }
        }

        internal static void RemoveSystemObjects(DataSet dataSet)
        {
            // System tables are dropped whole, while every other table keeps its rows but loses
            // its __sys columns.
            for (int i = 0; i < dataSet.Tables.Count; i++)
            {
                DataTable dataTable = dataSet.Tables[i];
                //-- <<<If we find any table name has __sys<<< remove the table from dataset >> 
                if (dataTable.TableName.StartsWith(SqlCeSyncUtil.sysObjectPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    dataSet.Tables.RemoveAt(i);
                    i--;
                }
                else
                {
                    RemoveSystemObjects(dataTable);
                }
            }
        }

        /// <summary>
        /// Gives the same answer as TableExists, but the command is disposed in the finally block
        /// even when the query throws, so the caller must not use it afterwards.
        /// </summary>
        internal static bool TableExists2(SqlCeCommand cmdUtil, string tableName)
        {
            bool blnTableExists = false;

            //-- << for checking existence of table we sould ask for "CUSTOMER" or [CUSTOMER] >>

            try
            {
                //-- << for checking existence of table we sould ask for "CUSTOMER" or [CUSTOMER] >>
                blnTableExists = TableExists(cmdUtil, tableName);
            }
            finally
            {
                if (cmdUtil != null)
                {
                    cmdUtil.Dispose();
                    cmdUtil = null;
                }
            }

            return blnTableExists;
        }

        internal static bool TableExists(SqlCeCommand cmdUtil, string tableName)
        {
            bool blnTableExist = false;
            string tblFromTableInFormationSchema = null;

            //-- << for checking existence of table we sould ask for "customer" or customer >>
            string unformatdTableName = UnformatDatabaseObjectName(tableName);
            
            try
            {
                // INFORMATION_SCHEMA holds bare names, hence the unformatted name. ExecuteScalar
                // gives null when no row matches, and string.Compare orders null before any
                // string, so the result is then false.
                cmdUtil.CommandText = "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tablename";
                cmdUtil.Parameters.AddWithValue("@tablename", unformatdTableName);
                tblFromTableInFormationSchema = (string)cmdUtil.ExecuteScalar();

                //if the tables is found, then Table Exist      
                if (0 == string.Compare(tblFromTableInFormationSchema, unformatdTableName, StringComparison.OrdinalIgnoreCase))
                {
                    blnTableExist = true;
                }
             }
            finally
            {
                cmdUtil.Parameters.Clear();
            }

            return blnTableExist;
        }

        /// <summary>
        /// Wraps a name in square brackets unless it is already enclosed in brackets or double
        /// quotes: Orders becomes [Orders], while [Orders] and "Orders" come back unchanged. An
        /// empty name throws at dbObjName[0].
        /// </summary>
        internal static string FormatDatabaseObjectName(string dbObjName)
        {
            if (('[' == dbObjName[0] && ']' == dbObjName[dbObjName.Length-1]) ||
                ('"' == dbObjName[0] && '"' == dbObjName[dbObjName.Length-1]))
            {
                return dbObjName;
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("[").Append(dbObjName).Append("]");
            return sb.ToString();
        }

        /// <summary>
        /// Reverses FormatDatabaseObjectName: [Orders] and "Orders" become Orders, while a name
        /// with unmatched delimiters such as [Orders" is returned as is.
        /// </summary>
        internal static string UnformatDatabaseObjectName(string dbObjName)
        {
            if (('[' == dbObjName[0] && ']' == dbObjName[dbObjName.Length-1]) ||
                ('"' == dbObjName[0] && '"' == dbObjName[dbObjName.Length-1]))
            {
                return dbObjName.Substring(1, dbObjName.Length-2);
            }

            return dbObjName;
        }

        internal static string ParameterNameOf(string columnName)
        {
            StringBuilder paramName = new StringBuilder();
            paramName.Append("@P_");

            // The buffer is sized by GetMaxByteCount, which for n characters is (n + 1) * 2 bytes,
            // and the whole buffer is hex-encoded. Unused trailing bytes therefore appear as
            // zeros: ID gives bytes 49 00 44 00 00 00 and the name @P_490044000000.
            byte[] bytes = new byte[Encoding.Unicode.GetMaxByteCount(columnName.Length)];
            int bytesUsed, charsUsed;
            bool completed;
            Encoding.Unicode.GetEncoder().Convert(columnName.ToUpper(CultureInfo.InvariantCulture).ToCharArray(), 0, columnName.Length, bytes, 0, bytes.Length, true, out charsUsed, out bytesUsed, out completed);
            paramName.Append(BitConverter.ToString(bytes));
            paramName.Replace("-", "");

            //-- <<IF parameter name length is greater than Max Identifire length then trim it with max Identifier length>> 
            if (paramName.Length > SqlCeSyncUtil.CchMaxIdentifier)
            {
                paramName.Remove(SqlCeSyncUtil.CchMaxIdentifier, paramName.Length - SqlCeSyncUtil.CchMaxIdentifier);
            }

            return paramName.ToString();
        }
        
        /// <summary>
        /// Returns every column flagged as a row GUID if any exist, otherwise the primary key
        /// columns in index ordinal order, otherwise an empty list. fRowGuidFound is reset to false
        /// first and tells which source was used.
        /// </summary>
        internal static List<string> GetTableRowKey(SqlCeCommand cmdUtil, string tableName, ref bool fRowGuidFound)
        {
            fRowGuidFound = false;
            string unformatdTableName = UnformatDatabaseObjectName(tableName);
            List<string> keyColumns = new List<string>();

            cmdUtil.CommandText = "SELECT COLUMN_NAME, COLUMN_FLAGS FROM INFORMATION_SCHEMA.COLUMNS " +
                                   " WHERE TABLE_NAME = @tablename";
            cmdUtil.Parameters.AddWithValue("@tablename", unformatdTableName);
            DbColumnFlags flags;
            SqlCeDataReader dr = cmdUtil.ExecuteReader();
            while (dr.Read())
            {
                flags = (DbColumnFlags)dr.GetInt32(1);
                if ((flags & DbColumnFlags.isRowGuid) != 0)
                {
                    keyColumns.Add(dr.GetString(0));
                    fRowGuidFound = true;
                }
            }
            dr.Close();
            dr.Dispose();
            cmdUtil.Parameters.Clear();

            if (!fRowGuidFound)
            {
                cmdUtil.CommandText = "SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.INDEXES " +
                                       " WHERE PRIMARY_KEY=1 AND TABLE_NAME = @tablename ORDER BY ORDINAL_POSITION ASC";
                cmdUtil.Parameters.AddWithValue("@tablename", unformatdTableName);
                SqlCeDataReader dr2 = cmdUtil.ExecuteReader();
                while (dr2.Read())
                {
                    keyColumns.Add(dr2.GetString(0));
                }
                dr2.Close();
                dr2.Dispose();
                cmdUtil.Parameters.Clear();
            }

            return keyColumns;
        }

        /// <summary>
        /// Returns the per-user machine ID stored as a GUID string in the MachineID value of the
        /// product registry key. The key and a new random GUID are created on first use. If the key
        /// cannot be reopened for the write, nothing is stored and Guid.Empty is returned.
        /// </summary>
        internal static Guid CreateMachineID()
        {
            Guid machineId = Guid.Empty;

            RegistryKey registryRoot = SqlCeUtil.RegistryOpenProductRootKey(Registry.CurrentUser, false);
            if (registryRoot == null)
            {
                // create the product registry key if it doesnt exist
                registryRoot = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Microsoft SQL Server Compact Edition\\v3.5");
            }
            object oTmp = registryRoot.GetValue("MachineID");
            if (oTmp == null) 
            {
                registryRoot.Close();
                registryRoot = null;
                
                registryRoot = SqlCeUtil.RegistryOpenProductRootKey(Registry.CurrentUser, true);
                if (registryRoot != null)
                {
                    // The new GUID is assigned to machineId in the same expression, so the value
                    // returned is the one written.
                    registryRoot.SetValue("MachineID", (machineId = Guid.NewGuid()).ToString(), RegistryValueKind.String);
                }
            }
            else
            {
                // A stored value that is not a GUID string makes the Guid constructor throw
                // FormatException.
                machineId = new Guid(oTmp.ToString());
            }

            if (registryRoot != null)
            {
                registryRoot.Close();
            }

            return machineId;
        }

        // Dictionary to lookup the data types using ordinal value instead of string comparisons
        static Dictionary<string, int> SeDataTypeToKeywordNumberMap;


        // convert an array of bytes to an object
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        internal static object BitConverterGetObject(string seDataType, byte[] fullBytes, int offset, int length)
        {
            // DBNull is the result for a zero length, an unknown type name, and ntext or image.
            object oReturn = DBNull.Value;

            if (length == 0)
            {
                return oReturn;
            }

            // The table is built on first use by either converter. Lookups upper-case the type
            // name, so matching ignores case. INTEGER and INT, and ROWVERSION and TIMESTAMP, get
            // distinct numbers but share switch cases.
            if (SeDataTypeToKeywordNumberMap == null)
            {
                Dictionary<string, int> map = new Dictionary<string, int>(20);

                map.Add("INTEGER", 0);
                map.Add("INT", 1);
                map.Add("BIGINT", 2);
                map.Add("SMALLINT", 3);
                map.Add("TINYINT", 4);
                map.Add("BIT", 5);
                map.Add("FLOAT", 6);
                map.Add("REAL", 7);
                map.Add("NCHAR", 8);
                map.Add("NVARCHAR", 9);
                map.Add("UNIQUEIDENTIFIER", 10);
                map.Add("NUMERIC", 11);
                map.Add("MONEY", 12);
                map.Add("DATETIME", 13);
                map.Add("ROWVERSION", 14);
                map.Add("TIMESTAMP", 15);
                map.Add("BINARY", 16);
                map.Add("VARBINARY", 17);
                map.Add("NTEXT", 18);
                map.Add("IMAGE", 19);

                SeDataTypeToKeywordNumberMap = map;
            }
            
            int index;

            if (SeDataTypeToKeywordNumberMap.TryGetValue(seDataType.ToUpper(CultureInfo.InvariantCulture), out index))
            {
                switch (index)
                {
                    case 18:
                    case 19:
                        //-- <<Currently raw bytes stored as user (client) specified, it might be we need to convert from letter to raw bytes>> 
                        break;
                    // Integer and float widths come from the type (4, 8, 2, 1, 8 and 4 bytes) and
                    // are read in BitConverter's machine byte order. Here length matters only for
                    // being non-zero.
                    case 0:
                    case 1:
                        oReturn = BitConverter.ToInt32(fullBytes, offset);
                        break;
                    case 2:
                        oReturn = BitConverter.ToInt64(fullBytes, offset);
                        break;
                    case 3:
                        oReturn = BitConverter.ToInt16(fullBytes, offset);
                        break;
                    case 4:
                        oReturn = fullBytes[offset];
                        break;
                    case 5:
                        // Only the first byte is read, and any non-zero value is true.
                        // BitConverterGetBytes writes BIT as two bytes, 1 or 0 followed by 0.
                        oReturn = BitConverter.ToBoolean(fullBytes, offset);
                        break;
                    case 6:
                        oReturn = BitConverter.ToDouble(fullBytes, offset);
                        break;
                    case 7:
                        oReturn = BitConverter.ToSingle(fullBytes, offset);
                        break;
                    case 8:
                    case 9:
                    {
                        int charsUsed, bytesUsed;
                        bool completed;
                        // Decodes length bytes as UTF-16 little-endian into a worst-case buffer
                        // and keeps only charsUsed characters, so bytes 41 00 42 00 give AB.
                        char[] chars = new char[Encoding.Unicode.GetMaxCharCount(length)];
                        Encoding.Unicode.GetDecoder().Convert(fullBytes, offset, length, chars, 0, chars.Length, true , out bytesUsed, out charsUsed, out completed);
                        oReturn = new String(chars, 0, charsUsed);
                    }
                        break;
                    case 10:
                    {
                        //guid
                        byte[] suspectGuid = new byte[length];
                        // Guid(byte[]) needs exactly 16 bytes, so any other length throws
                        // ArgumentException.
                        System.Buffer.BlockCopy(fullBytes, offset, suspectGuid, 0, length);
                        oReturn = new Guid(suspectGuid);
                    }
                        break;
                    case 11:
                    {
                        // The NUMERIC layout matches the writer: byte 1 holds the scale, byte 2
                        // holds a flag that is 1 for a non-negative value, and bytes 3 to 14 hold
                        // the low, mid and high 32-bit parts. The flag's negation is passed as
                        // isNegative, so 12.34, stored as low 1234, scale 2 and flag 1, reads back
                        // as 12.34.
                        byte scale = fullBytes[offset + 1];
                        bool negative = Convert.ToBoolean(fullBytes[offset + 2]);
                        int low = BitConverter.ToInt32(fullBytes, offset + 3);
                        int mid = BitConverter.ToInt32(fullBytes, offset + 7);
                        int high = BitConverter.ToInt32(fullBytes, offset + 11);
                        oReturn = new decimal(low, mid, high, (!negative), scale);
                    }
                        break;
                    case 12:
                    {
                        // money is a 64-bit two's-complement count of ten-thousandths
                        long units = BitConverter.ToInt64(fullBytes, offset);
                        // Multiplies by 0.0001, so a stored 123456 becomes 12.3456.
                        oReturn = units * new decimal(1, 0, 0, false, (byte)SqlCeSyncUtil.DecimalScaleOfMoney);
                    }
                        break;
                    case 13:
                    {
                        DBTIMESTAMP dbt = new DBTIMESTAMP();

                        // Create DBTIMESTAMP and then use that to create DateTime
                        uint first4Bytes = BitConverter.ToUInt32(fullBytes, offset);
                        // The 8 bytes are split into an unsigned and a signed 32-bit half, which
                        // native code converts into the DBTIMESTAMP fields.
                        int second4Bytes = BitConverter.ToInt32(fullBytes, offset + 4);

                        int hr = NativeMethods.uwutil_ConvertToDBTIMESTAMP(ref dbt, first4Bytes, second4Bytes);

                        NativeMethods.Failed(hr);

                        // fraction is in nanoseconds, so dividing by 1,000,000 keeps whole
                        // milliseconds: 500,000,000 gives 500 ms.
                        oReturn = new DateTime(dbt.year, dbt.month, dbt.day, dbt.hour, dbt.minute, dbt.second, (int)(dbt.fraction / 1000000));
                    }
                        break;
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    {
                        // Copied into a new array, so the result does not share storage with
                        // fullBytes.
                        byte[] suspectVarBinary = new byte[length];
                        System.Buffer.BlockCopy(fullBytes, offset, suspectVarBinary, 0, length);
                        oReturn = suspectVarBinary;
                    }
                        break;
                }
            }
            return oReturn;
        }

        // convert an object to an array of bytes
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        internal static byte[] BitConverterGetBytes(string seDataType, object val, ref int length)
        {
            // On success, length receives the byte count of the returned array. Unknown types,
            // ntext and image return null with length -1.
            byte[] bytes;

            // This is the same lazy build as in BitConverterGetObject, and whichever converter
            // runs first fills the shared table.
            if (SeDataTypeToKeywordNumberMap == null)
            {
                Dictionary<string, int> map = new Dictionary<string, int>(20);

                map.Add("INTEGER", 0);
                map.Add("INT", 1);
                map.Add("BIGINT", 2);
                map.Add("SMALLINT", 3);
                map.Add("TINYINT", 4);
                map.Add("BIT", 5);
                map.Add("FLOAT", 6);
                map.Add("REAL", 7);
                map.Add("NCHAR", 8);
                map.Add("NVARCHAR", 9);
                map.Add("UNIQUEIDENTIFIER", 10);
                map.Add("NUMERIC", 11);
                map.Add("MONEY", 12);
                map.Add("DATETIME", 13);
                map.Add("ROWVERSION", 14);
                map.Add("TIMESTAMP", 15);
                map.Add("BINARY", 16);
                map.Add("VARBINARY", 17);
                map.Add("NTEXT", 18);
                map.Add("IMAGE", 19);

                SeDataTypeToKeywordNumberMap = map;
            }
            
            int index;

            if (SeDataTypeToKeywordNumberMap.TryGetValue(seDataType.ToUpper(CultureInfo.InvariantCulture), out index))
            {
                switch (index)
                {
                    case 18:
                    case 19:
                        //-- <<Currently raw bytes stored as user (client) specified, it might be we need to convert from letter to raw bytes>> 
                        break;
                    // The casts unbox, so val must hold exactly the matching CLR type: a boxed
                    // long for an INT column throws InvalidCastException.
                    case 0:
                    case 1:
                        length = 4;
                        return BitConverter.GetBytes((Int32)val);
                    case 2:
                        length = 8;
                        return BitConverter.GetBytes((Int64)val);
                    case 3:
                        length = 2;
                        return BitConverter.GetBytes((Int16)val);
                    case 4:
                        length = 1;
                        return new byte[] { (byte)val };
                    case 5:
                        // BIT takes two bytes, 1 or 0 then 0, though the reader looks only at the
                        // first.
                        length = 2;
                        bytes = new byte[2];
                        bytes[0] = (bool)val ? (byte)1 : (byte)0;
                        bytes[1] = (byte)0;
                        return bytes;
                    case 6:
                        length = 8;
                        return BitConverter.GetBytes((double)val);
                    case 7:
                        length = 4;
                        return BitConverter.GetBytes((float)val);
                    case 8:
                    case 9:
                    {
                        int charsUsed, bytesUsed;
                        bool completed;
                        // The string is encoded as UTF-16 little-endian into an oversized buffer
                        // and trimmed to bytesUsed, so AB gives 41 00 42 00 with length 4.
                        char[] chars = ((string)val).ToCharArray();
                        byte[] oversized = new byte[Encoding.Unicode.GetMaxByteCount(chars.Length)];
                        Encoding.Unicode.GetEncoder().Convert(chars, 0, chars.Length, oversized, 0, oversized.Length, true, out charsUsed, out bytesUsed, out completed);
                        length = bytesUsed;
                        byte[] attributeValue = new byte[length];
                        Array.Copy(oversized, attributeValue, length);
                        return attributeValue;
                    }
                    case 10:
                        //guid
                        length = 16;
                        return ((Guid)val).ToByteArray();
                    case 11:
                    {
                        decimal dec = (decimal)val;
                        int[] bits = decimal.GetBits(dec);
                        int low = bits[0];
                        int mid = bits[1];
                        int high = bits[2];
                        // bits[3] keeps the sign in bit 31 and the scale in bits 16 to 23, so a
                        // non-negative value gives a non-negative int.
                        bool positive = bits[3] >= 0;
                        byte scale = (byte)((bits[3] >> 16) & 0xFF);

                        // Bytes 0 and 15 to 18 stay 0, and bytes 1 to 14 follow the layout
                        // BitConverterGetObject reads.
                        length = 19;
                        bytes = new byte[19];
                        bytes[1] = scale;
                        bytes[2] = Convert.ToByte(positive);
                        BitConverter.GetBytes(low).CopyTo(bytes, 3);
                        BitConverter.GetBytes(mid).CopyTo(bytes, 7);
                        BitConverter.GetBytes(high).CopyTo(bytes, 11);

                        return bytes;
                    }
                    case 12:
                    {
                        decimal dec = (decimal)val;
                        // Dividing by 0.0001 and truncating toward zero gives the unit count, so
                        // 1.23456 becomes 12345. A value outside the long range throws
                        // OverflowException.
                        long units = decimal.ToInt64(dec / new decimal(1, 0, 0, false, (byte)SqlCeSyncUtil.DecimalScaleOfMoney));

                        byte[] money = BitConverter.GetBytes(units);
                        length = 8; // MONEY fields are 8 bytes

                        return money;
                    }
                    case 13:
                    {
                        DateTime dt = (DateTime)val;
                        DBTIMESTAMP dbt = new DBTIMESTAMP();

                        //-- <<Create DBTIMESTAMP from DateTime obj and then use it to create BLOB>> 
                        dbt.year = (short)dt.Year;
                        dbt.month = (ushort)dt.Month;
                        dbt.day = (ushort)dt.Day;
                        dbt.hour = (ushort)dt.Hour;
                        dbt.minute = (ushort)dt.Minute;
                        dbt.second = (ushort)dt.Second;
                        // Only whole milliseconds survive, matching the reader, which divides
                        // fraction by the same 1,000,000.
                        dbt.fraction = (uint)dt.Millisecond * 1000000; //fraction is in nanoseconds

                        length = 8; // Datetime fields are 8 bytes

                        byte[] sizedByte = new byte[8];

                        uint first4Bytes = 0;
                        int second4Bytes = 0;

                        // Native code packs the DBTIMESTAMP into the two halves that become bytes
                        // 0 to 3 and 4 to 7.
                        int hr = NativeMethods.uwutil_ConvertFromDBTIMESTAMP(dbt, ref first4Bytes, ref second4Bytes);

                        NativeMethods.Failed(hr);

                        BitConverter.GetBytes(first4Bytes).CopyTo(sizedByte, 0);
                        BitConverter.GetBytes(second4Bytes).CopyTo(sizedByte, 4);

                        return sizedByte;
                    }
                    case 14:
                    case 15:
                    case 16:
                    case 17:
                    {
                        // The copy makes the returned array independent of the caller's, and
                        // length is the full array length.
                        byte[] suspected = (byte[])val;
                        byte[] vardata = new byte[suspected.Length];
                        length = vardata.Length;
                        System.Buffer.BlockCopy(suspected, 0, vardata, 0, vardata.Length);
                        return vardata;
                    }
                }
            }

            // Reached for unknown type names and for ntext and image, whose case breaks out of the
            // switch.
            length = -1;
            return null;
        }
    }
}
