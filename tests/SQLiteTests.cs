/*
 * Runs Module1's SQLite field readers, by-name binders and buffer release helpers against a real
 * in-memory SQLite database. MemoryDatabase opens the database, prepares statements into
 * CppSQLite3Statement values and builds CppSQLite3Table results with sqlite3_get_table. It keeps
 * native strings and tables until it is disposed. Each test stores values through bound parameters
 * or raw SQLite allocations, then checks what the helpers read back or free, using
 * sqlite3_memory_used to see whether memory was released.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

/// <summary>
/// An in-memory database opened with SQLite's own calls, and native copies of the strings that
/// a test hands to the program, freed with it.
/// </summary>
internal sealed unsafe class MemoryDatabase : IDisposable
{
    [DllImport("sqlite3")] private static extern int sqlite3_open(string filename, out IntPtr db);
    [DllImport("sqlite3")] private static extern int sqlite3_close(IntPtr db);
    /// <summary>
    /// An nByte of -1 reads the SQL up to its terminator, and no tail pointer is wanted.
    /// </summary>
    [DllImport("sqlite3")] private static extern int sqlite3_prepare_v2(IntPtr db, string sql, int nByte, out IntPtr stmt, IntPtr tail);
    [DllImport("sqlite3")] internal static extern int sqlite3_step(IntPtr stmt);
    [DllImport("sqlite3")] internal static extern int sqlite3_finalize(IntPtr stmt);
    /// <summary>
    /// Passing IntPtr.Zero for errmsg asks for no error text; the result array is freed with
    /// sqlite3_free_table in Dispose.
    /// </summary>
    [DllImport("sqlite3")] private static extern int sqlite3_get_table(IntPtr db, string sql, out sbyte** result, out int rows, out int cols, IntPtr errmsg);
    [DllImport("sqlite3")] private static extern void sqlite3_free_table(sbyte** result);
    [DllImport("sqlite3")] internal static extern void* sqlite3_malloc(int n);
    [DllImport("sqlite3")] internal static extern long sqlite3_memory_used();

    private readonly IntPtr db;
    /// <summary>
    /// Native strings and result tables handed out by the methods below, all freed together in
    /// Dispose.
    /// </summary>
    private readonly List<IntPtr> strings = new List<IntPtr>();
    private readonly List<IntPtr> tables = new List<IntPtr>();

    /// <summary>
    /// ":memory:" gives a fresh private database that disappears when it is closed.
    /// </summary>
    internal MemoryDatabase() { sqlite3_open(":memory:", out db); }

    /// <summary>
    /// Returns an ANSI copy in native memory that stays valid until Dispose, so helpers may keep or
    /// compare the pointer for the whole test.
    /// </summary>
    internal sbyte* Text(string value)
    {
        IntPtr native = Marshal.StringToHGlobalAnsi(value);
        strings.Add(native);
        return (sbyte*)native;
    }

    internal CppSQLite3Statement Prepare(string sql)
    {
        // The caller owns the statement and must finalize it before Dispose, since sqlite3_close
        // fails while statements remain unfinalized.
        sqlite3_prepare_v2(db, sql, -1, out IntPtr stmt, IntPtr.Zero);
        return new CppSQLite3Statement { mpDB = db, mpVM = stmt };
    }

    /// <summary>
    /// For statements that need one step and return no rows, such as CREATE TABLE.
    /// </summary>
    internal void Run(string sql)
    {
        CppSQLite3Statement statement = Prepare(sql);
        sqlite3_step(statement.mpVM);
        sqlite3_finalize(statement.mpVM);
    }

    internal CppSQLite3Table Table(string sql)
    {
        sqlite3_get_table(db, sql, out sbyte** result, out int rows, out int cols, IntPtr.Zero);
        tables.Add((IntPtr)result);
        // mnCurrentRow is left at 0, so field readers see the first data row, which sits after the
        // column-name row.
        return new CppSQLite3Table { mpaszResults = result, mnRows = rows, mnCols = cols };
    }

    public void Dispose()
    {
        tables.ForEach(table => sqlite3_free_table((sbyte**)table));
        strings.ForEach(Marshal.FreeHGlobal);
        sqlite3_close(db);
    }
}

public unsafe class SQLiteTests
{
    /// <summary>
    /// sqlite3_step returns 100 when a result row is ready.
    /// </summary>
    private const int SQLITE_ROW = 100;

    [Fact]
    public void TableFieldsReadAsTheirTypesAndNullGivesTheCallersValue()
    {
        using var db = new MemoryDatabase();
        // The columns have no declared types, so every bound text value stays text and the integer
        // and float readers must parse it themselves.
        db.Run("CREATE TABLE t (i, f, s, n)");
        CppSQLite3Statement insert = db.Prepare("INSERT INTO t VALUES (:i, :f, :s, NULL)");
        Module1.BindStringByName(&insert, db.Text(":i"), db.Text("12abc"));
        Module1.BindStringByName(&insert, db.Text(":f"), db.Text("3.5e2x"));
        Module1.BindStringByName(&insert, db.Text(":s"), db.Text("abc"));
        MemoryDatabase.sqlite3_step(insert.mpVM);
        MemoryDatabase.sqlite3_finalize(insert.mpVM);
        CppSQLite3Table table = db.Table("SELECT i, f, s, n FROM t");
        sbyte* fallback = db.Text("none");

        // Each value is read as its leading number, as in C parsing: "12abc" gives 12, "abc" gives
        // 0 and "3.5e2x" gives 350.0, while the NULL column gives back the caller's default of -1
        // or 2.5.
        Assert.Equal(12, Module1.GetIntegerField(&table, 0, -1));
        Assert.Equal(0, Module1.GetIntegerFieldByName(&table, db.Text("s"), -1));
        Assert.Equal(-1, Module1.GetIntegerField(&table, 3, -1));
        Assert.Equal(350.0, Module1.GetFloatField(&table, 1, 0.0));
        Assert.Equal(2.5, Module1.GetFloatFieldByName(&table, db.Text("n"), 2.5));
        Assert.Equal("abc", new string(Module1.GetStringField(&table, 2, null)));
        Assert.Equal("12abc", new string(Module1.GetStringFieldByName(&table, db.Text("i"), null)));
        // A NULL string field returns the caller's fallback pointer itself, not a copy.
        Assert.True(Module1.GetStringFieldByName(&table, db.Text("n"), fallback) == fallback);
    }

    [Fact]
    public void QueryFieldsSeeNullAndReturnTheStoredBlob()
    {
        using var db = new MemoryDatabase();
        // One prepared SELECT yields a single row with a bound blob column b and a NULL column n.
        CppSQLite3Statement select = db.Prepare("SELECT :b AS b, NULL AS n");
        byte[] stored = { 1, 0, 255 };
        // The array is pinned only for the bind call, so the later step relies on SQLite having
        // copied the bytes.
        fixed (byte* bytes = stored) { Module1.BindBlobByName(&select, db.Text(":b"), bytes, stored.Length); }
        Assert.Equal(SQLITE_ROW, MemoryDatabase.sqlite3_step(select.mpVM));
        // The query shares the statement's handle, so it reads the row that the step above
        // produced.
        CppSQLite3Query query = new CppSQLite3Query { mpVM = select.mpVM };

        Assert.True(Module1.IsFieldNull(&query, 1));
        Assert.True(Module1.IsFieldNullByName(&query, db.Text("n")));
        Assert.False(Module1.IsFieldNullByName(&query, db.Text("b")));
        int length;
        // The blob pointer belongs to SQLite and stays valid only until the statement moves on or
        // is finalized, so it is copied out first. The 0 and 255 bytes check that the length comes
        // from the byte count, not from a terminator.
        byte* blob = Module1.GetBlobByName(&query, db.Text("b"), &length);
        byte[] read = new byte[length];
        Marshal.Copy((IntPtr)blob, read, 0, length);
        Assert.Equal(stored, read);
        MemoryDatabase.sqlite3_finalize(select.mpVM);
    }

    [Fact]
    public void BindByNameStoresWhatWasBoundAndRefusesAnUnknownName()
    {
        using var db = new MemoryDatabase();
        db.Run("CREATE TABLE t (s, i, d, b, n)");
        CppSQLite3Statement insert = db.Prepare("INSERT INTO t VALUES (:s, :i, :d, :b, :n)");
        CppSQLite3Statement* statement = &insert;
        byte[] stored = { 1, 2, 3 };
        Module1.BindStringByName(statement, db.Text(":s"), db.Text("peak"));
        Module1.BindIntByName(statement, db.Text(":i"), 42);
        Module1.BindDoubleByName(statement, db.Text(":d"), 2.5);
        fixed (byte* bytes = stored) { Module1.BindBlobByName(statement, db.Text(":b"), bytes, stored.Length); }
        Module1.BindNullByName(statement, db.Text(":n"));
        // An unknown parameter name must throw ArgumentException; it is tried before stepping, so
        // the insert still runs with the five values bound.
        Assert.Throws<ArgumentException>(() => Module1.BindIntByName(statement, db.Text(":missing"), 1));
        MemoryDatabase.sqlite3_step(insert.mpVM);
        MemoryDatabase.sqlite3_finalize(insert.mpVM);

        // typeof shows the storage class SQLite kept for each bound value, and hex turns the blob
        // into text that get_table can return.
        CppSQLite3Table table = db.Table("SELECT s, typeof(i), i, typeof(d), d, hex(b), typeof(n) FROM t");
        var row = new List<string>();
        // Row 0 of the table holds the column names, so the first data row starts at index mnCols.
        for (int nField = 0; nField < table.mnCols; nField++) { row.Add(new string(table.mpaszResults[table.mnCols + nField])); }
        Assert.Equal(new[] { "peak", "integer", "42", "real", "2.5", "010203", "null" }, row);
    }

    [Fact]
    public void BuffersAreFreedOnceAndResetDetachesWithoutFreeing()
    {
        // sqlite3_memory_used is compared before and after to see whether each helper really
        // returned the allocation to SQLite.
        long before = MemoryDatabase.sqlite3_memory_used();
        CppSQLite3Buffer buffer = new CppSQLite3Buffer { mpBuf = (sbyte*)MemoryDatabase.sqlite3_malloc(64) };
        // The second FreeBuffer must find the pointer already cleared and free nothing again;
        // ReleaseBuffer is held to the same rule below.
        Module1.FreeBuffer(&buffer);
        Module1.FreeBuffer(&buffer);
        Assert.Equal(before, MemoryDatabase.sqlite3_memory_used());

        buffer.mpBuf = (sbyte*)MemoryDatabase.sqlite3_malloc(64);
        Module1.ReleaseBuffer(&buffer);
        Module1.ReleaseBuffer(&buffer);
        Assert.Equal(before, MemoryDatabase.sqlite3_memory_used());

        sbyte* detached = (sbyte*)MemoryDatabase.sqlite3_malloc(64);
        buffer.mpBuf = detached;
        // ResetBuffer returns its argument and detaches the pointer without freeing it.
        // ReleaseBuffer then frees nothing, memory stays above the starting level, and the test
        // frees the block itself.
        Assert.True(Module1.ResetBuffer(&buffer) == &buffer);
        Module1.ReleaseBuffer(&buffer);
        Assert.True(buffer.mpBuf == null);
        Assert.NotEqual(before, MemoryDatabase.sqlite3_memory_used());
        Module1.sqlite3_free(detached);

        CppSQLite3Binary binary = new CppSQLite3Binary { mpBuf = (byte*)MemoryDatabase.sqlite3_malloc(16), mnBinaryLen = 16 };
        // ClearBinary must free the data, null the pointer and zero the length.
        Module1.ClearBinary(&binary);
        Assert.True(binary.mpBuf == null);
        Assert.Equal(0, binary.mnBinaryLen);
        Assert.Equal(before, MemoryDatabase.sqlite3_memory_used());
    }
}
