// Stand-in for the CppSQLite3 wrapper's structures and calls that src/Module1.cs uses. The work is
// handed on to SQLite itself (libsqlite3 through DllImport) and atoi/atof to the C library.
using System;
using System.Runtime.InteropServices;

/// <summary>
/// A buffer from SQLite's allocator, freed with sqlite3_free.
/// </summary>
internal unsafe struct CppSQLite3Buffer
{
    internal sbyte* mpBuf;
}

/// <summary>
/// Binary data in a buffer from SQLite's allocator.
/// </summary>
internal unsafe struct CppSQLite3Binary
{
    internal byte* mpBuf;
    internal int mnBinaryLen;
}

/// <summary>
/// A prepared statement stepped to a row.
/// </summary>
internal struct CppSQLite3Query
{
    internal IntPtr mpVM;
}

/// <summary>
/// The result of sqlite3_get_table: row 0 holds the column names, then come the rows.
/// </summary>
internal unsafe struct CppSQLite3Table
{
    internal sbyte** mpaszResults;
    internal int mnRows;
    internal int mnCols;
    internal int mnCurrentRow;
}

/// <summary>
/// A database and a statement prepared on it.
/// </summary>
internal struct CppSQLite3Statement
{
    internal IntPtr mpDB;
    internal IntPtr mpVM;
}

internal partial class Module1
{
    private const int SQLITE_OK = 0;

    // Tells SQLite to copy what is bound.
    private static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

    [DllImport("sqlite3")] internal static extern unsafe void sqlite3_free(void* p);
    [DllImport("sqlite3")] private static extern int sqlite3_column_count(IntPtr stmt);
    [DllImport("sqlite3")] private static extern IntPtr sqlite3_column_name(IntPtr stmt, int n);
    [DllImport("sqlite3")] private static extern int sqlite3_column_type(IntPtr stmt, int n);
    [DllImport("sqlite3")] private static extern unsafe byte* sqlite3_column_blob(IntPtr stmt, int n);
    [DllImport("sqlite3")] private static extern int sqlite3_column_bytes(IntPtr stmt, int n);
    [DllImport("sqlite3")] private static extern unsafe int sqlite3_bind_parameter_index(IntPtr stmt, sbyte* name);
    [DllImport("sqlite3")] private static extern unsafe int sqlite3_bind_text(IntPtr stmt, int n, sbyte* value, int len, IntPtr destructor);
    [DllImport("sqlite3")] private static extern int sqlite3_bind_int(IntPtr stmt, int n, int value);
    [DllImport("sqlite3")] private static extern int sqlite3_bind_double(IntPtr stmt, int n, double value);
    [DllImport("sqlite3")] private static extern unsafe int sqlite3_bind_blob(IntPtr stmt, int n, byte* value, int len, IntPtr destructor);
    [DllImport("sqlite3")] private static extern int sqlite3_bind_null(IntPtr stmt, int n);
    [DllImport("sqlite3")] private static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport("msvcrt")] internal static extern unsafe int atoi(sbyte* str);
    [DllImport("msvcrt")] internal static extern unsafe double atof(sbyte* str);

    internal static unsafe void ClearBinaryBuffer(CppSQLite3Binary* binary)
    {
        sqlite3_free(binary->mpBuf);
        binary->mpBuf = null;
        binary->mnBinaryLen = 0;
    }

    internal static unsafe int GetFieldIndex(CppSQLite3Query* query, sbyte* szField)
    {
        string name = new string(szField);
        for (int nField = 0; nField < sqlite3_column_count(query->mpVM); nField++)
        {
            if (Marshal.PtrToStringAnsi(sqlite3_column_name(query->mpVM, nField)) == name) { return nField; }
        }
        // The CppSQLite3 wrapper throws its own CppSQLite3Exception for an unknown field name;
        // this stub throws ArgumentException instead, so code catching the wrapper's type would
        // not see it.
        throw new ArgumentException("Invalid field name requested: " + name);
    }

    internal static unsafe int GetFieldDataType(CppSQLite3Query* query, int nField) { return sqlite3_column_type(query->mpVM, nField); }

    internal static unsafe byte* GetBlob(CppSQLite3Query* query, int nField, int* nLen)
    {
        byte* blob = sqlite3_column_blob(query->mpVM, nField);
        *nLen = sqlite3_column_bytes(query->mpVM, nField);
        return blob;
    }

    internal static unsafe bool IsTableFieldNull(CppSQLite3Table* table, int nField) { return GetTableFieldValue(table, nField) == null; }

    internal static unsafe bool IsTableFieldNull(CppSQLite3Table* table, sbyte* szField) { return GetTableFieldValue(table, szField) == null; }

    internal static unsafe sbyte* GetTableFieldValue(CppSQLite3Table* table, int nField)
    {
        if (nField < 0 || nField >= table->mnCols) { throw new ArgumentException("Invalid field index requested: " + nField); }
        // The wrapper's fieldValue checks only the column index; this stub also refuses a current
        // row outside 0 to mnRows-1, and it throws .NET exceptions rather than
        // CppSQLite3Exception.
        if (table->mnCurrentRow < 0 || table->mnCurrentRow >= table->mnRows) { throw new InvalidOperationException("Table has no current row: " + table->mnCurrentRow); }
        return table->mpaszResults[(table->mnCurrentRow + 1) * table->mnCols + nField];
    }

    internal static unsafe sbyte* GetTableFieldValue(CppSQLite3Table* table, sbyte* szField)
    {
        string name = new string(szField);
        for (int nField = 0; nField < table->mnCols; nField++)
        {
            if (new string(table->mpaszResults[nField]) == name) { return GetTableFieldValue(table, nField); }
        }
        throw new ArgumentException("Invalid field name requested: " + name);
    }

    internal static unsafe int GetBindParameterIndex(CppSQLite3Statement* statement, sbyte* szParam)
    {
        int nParam = sqlite3_bind_parameter_index(statement->mpVM, szParam);
        if (nParam == 0) { throw new ArgumentException("Parameter '" + new string(szParam) + "' is not valid for this statement"); }
        return nParam;
    }

    internal static unsafe void Bind(CppSQLite3Statement* statement, int nParam, sbyte* szValue)
    {
        CheckBind(statement, sqlite3_bind_text(statement->mpVM, nParam, szValue, -1, SQLITE_TRANSIENT));
    }

    internal static unsafe void Bind(CppSQLite3Statement* statement, int nParam, int nValue)
    {
        CheckBind(statement, sqlite3_bind_int(statement->mpVM, nParam, nValue));
    }

    internal static unsafe void Bind(CppSQLite3Statement* statement, int nParam, double dValue)
    {
        CheckBind(statement, sqlite3_bind_double(statement->mpVM, nParam, dValue));
    }

    internal static unsafe void Bind(CppSQLite3Statement* statement, int nParam, byte* blobValue, int nLen)
    {
        CheckBind(statement, sqlite3_bind_blob(statement->mpVM, nParam, blobValue, nLen, SQLITE_TRANSIENT));
    }

    internal static unsafe void BindNull(CppSQLite3Statement* statement, int nParam)
    {
        CheckBind(statement, sqlite3_bind_null(statement->mpVM, nParam));
    }

    private static unsafe void CheckBind(CppSQLite3Statement* statement, int rc)
    {
        // On a failed bind the wrapper throws CppSQLite3Exception with SQLite's result code and a
        // fixed message; this stub throws InvalidOperationException carrying the database's error
        // text.
        if (rc != SQLITE_OK) { throw new InvalidOperationException(Marshal.PtrToStringAnsi(sqlite3_errmsg(statement->mpDB))); }
    }
}
