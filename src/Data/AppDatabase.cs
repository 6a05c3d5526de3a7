/*
 * Opens or creates the book as a SQLite file with write-ahead logging and foreign keys on, or as a
 * private in-memory database. A new book gets the embedded schema script and then the catch-up
 * steps. An existing one gets the one-time stock repair, then the catch-up steps, then the
 * spelling repair. Settings live in the app_settings table, and each write passes first through an
 * optional gate and, for an edition image, the machine file. Write sessions share one transaction
 * through the _write field, which BeginWrite sets and Finished clears.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// The desktop's handle on the book file. It opens the file, or an
/// in-memory copy of it. It creates the schema for a new book and catches
/// up an older one. It also reads and writes the app settings.
/// </summary>
public sealed class AppDatabase : IDisposable
{
    /// <summary>
    /// Owned for the object's lifetime and disposed with it; every query and transaction in this
    /// class runs on it.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// The outermost open write session, or null when none is open; later BeginWrite calls join it
    /// instead of opening a new one.
    /// </summary>
    private BookWrite? _write;
    // Set for an edition image: settings written through SetSetting and
    // DeleteSetting are also remembered in the machine file.
    private bool _keepsMachineFile;

    private AppDatabase(SqliteConnection connection)
    {
        _connection = connection;
    }

    public SqliteConnection Connection => _connection;

    /// <summary>
    /// Where the book lives when no path is given.
    /// </summary>
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Edition.DataFolder, Edition.DatabaseFile);

    public static AppDatabase Open(string? path = null)
    {
        path ??= DefaultPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Checked before the connection opens, because opening in ReadWriteCreate mode creates a
        // missing file and it would then look like an existing book.
        var isNew = !File.Exists(path);

        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString());
        connection.Open();

        using (var wal = connection.CreateCommand())
        {
            // foreign_keys is a per-connection setting, so it is set on every open, before any
            // schema or repair work runs.
            wal.CommandText = "PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;";
            wal.ExecuteNonQuery();
        }

        var db = new AppDatabase(connection);
        if (isNew)
        {
            db.CreateSchema();
            db.CatchUpSchema();
        }
        else
        {
            // An existing book is repaired and brought up to the current
            // shape before it is used.
            db.RepairInflatedStock();
            db.CatchUpSchema();
            db.RepairServerSpelling();
        }

        return db;
    }

    /// <summary>
    /// Vocabulary values stored with a capital first letter ('Cash',
    /// 'Checked') get it lowercased, so they match the spelling the app
    /// queries with.
    /// </summary>
    private void RepairServerSpelling()
    {
        // Each pair names a table and a text column that holds a fixed vocabulary.
        var vocab = new (string Table, string Column)[]
        {
            ("sales", "status"),
            ("sales", "payment_mode"),
            ("purchases", "status"),
            ("purchases", "payment_mode"),
            ("parties", "kind"),
            ("categories", "kind"),
            ("categories", "direction"),
            ("expenses", "payment_mode"),
            ("expenses", "direction"),
            ("stock_moves", "kind"),
        };
        // One transaction covers every update, so either all listed columns are repaired or none
        // is.
        using (var tx = _connection.BeginTransaction())
        {
            foreach (var (table, column) in vocab)
            {
                if (!HasColumn(table, column))
                    continue;
                using (var cmd = _connection.CreateCommand())
                {
                    // Microsoft.Data.Sqlite refuses to run a command on a connection with a
                    // pending transaction unless the command is enlisted in it.
                    cmd.Transaction = tx;
                    // GLOB is case-sensitive, so only values starting with an ASCII capital match,
                    // and only their first character changes: 'Cash' becomes 'cash', 'Checked'
                    // becomes 'checked', and already lowercase values are left alone.
                    cmd.CommandText =
                        $"UPDATE {table} SET {column} = lower(substr({column}, 1, 1)) || substr({column}, 2) " +
                        $"WHERE {column} GLOB '[A-Z]*'";
                    cmd.ExecuteNonQuery();
                }
            }
            tx.Commit();
        }
    }

    /// <summary>
    /// Adds the tables, columns and indexes that an older book lacks, so it
    /// has the shape this build works with. Each step only runs where its
    /// table or column is missing.
    /// </summary>
    private void CatchUpSchema()
    {
        // Each step checks the current shape first, so the method can run on every open and on a
        // fresh book without failing on what already exists. No transaction wraps these steps, so
        // if one fails the earlier ones stay, and the next call skips them.
        if (!HasTable("stock_batches"))
        {
            using (var create = _connection.CreateCommand())
            {
                create.CommandText =
                    "CREATE TABLE \"stock_batches\" (\"sync_id\" TEXT NOT NULL, \"device_id\" TEXT NOT NULL, \"updated_at\" INTEGER NOT NULL DEFAULT (CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER)), \"id\" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \"product_id\" INTEGER NOT NULL REFERENCES products (id), \"batch_no\" TEXT NOT NULL DEFAULT '', \"expiry_date\" INTEGER NULL, \"mfg_date\" INTEGER NULL, \"purchase_rate\" REAL NULL, \"created_at\" INTEGER NOT NULL DEFAULT (CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER)))";
                create.ExecuteNonQuery();
                // The indexes go in only when the table was just created, from one command text
                // holding three statements.
                using var idx = _connection.CreateCommand();
                idx.CommandText =
                    "CREATE INDEX IF NOT EXISTS idx_batch_product   ON stock_batches (product_id, expiry_date);" +
                    "CREATE UNIQUE INDEX IF NOT EXISTS idx_stock_batches_sync_id   ON stock_batches (sync_id);" +
                    "CREATE INDEX IF NOT EXISTS idx_stock_batches_updated   ON stock_batches (updated_at);";
                idx.ExecuteNonQuery();
            }
        }
        // batch_id is nullable, so existing moves keep no batch; the index serves lookups of moves
        // by batch.
        if (!HasColumn("stock_moves", "batch_id"))
        {
            using (var alter = _connection.CreateCommand())
            {
                alter.CommandText = "ALTER TABLE stock_moves ADD COLUMN batch_id INTEGER NULL";
                alter.ExecuteNonQuery();
                using var index = _connection.CreateCommand();
                index.CommandText =
                    "CREATE INDEX IF NOT EXISTS idx_move_batch ON stock_moves (batch_id)";
                index.ExecuteNonQuery();
            }
        }
        // The per-line tax. SQLite cannot add a NOT NULL column without a
        // default, so the ALTER carries one.
        foreach (var table in new[] { "sale_items", "purchase_items" })
        {
            if (!HasColumn(table, "tax_amount"))
            {
                using var alter = _connection.CreateCommand();
                alter.CommandText =
                    $"ALTER TABLE {table} ADD COLUMN tax_amount REAL NOT NULL DEFAULT 0.0";
                alter.ExecuteNonQuery();
            }
        }
        // Whether an expense, or a category's default, is money in or out.
        foreach (var table in new[] { "expenses", "categories" })
        {
            if (!HasColumn(table, "direction"))
            {
                using var alter = _connection.CreateCommand();
                // Every existing row reads 'moneyOut' once the column is added.
                alter.CommandText =
                    $"ALTER TABLE {table} ADD COLUMN direction TEXT NOT NULL DEFAULT 'moneyOut'";
                alter.ExecuteNonQuery();
            }
        }
        // sync_id is unique through the table constraint, and is_default and is_archived are
        // limited to 0 or 1.
        if (!HasTable("stores"))
        {
            using var create = _connection.CreateCommand();
            create.CommandText =
                "CREATE TABLE \"stores\" (\"id\" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \"sync_id\" TEXT NOT NULL, \"name\" TEXT NOT NULL, \"kind\" TEXT NOT NULL, \"gstin\" TEXT NULL, \"prefix\" TEXT NOT NULL DEFAULT '', \"is_default\" INTEGER NOT NULL DEFAULT 0 CHECK (\"is_default\" IN (0, 1)), \"is_archived\" INTEGER NOT NULL DEFAULT 0 CHECK (\"is_archived\" IN (0, 1)), \"sort_order\" INTEGER NOT NULL DEFAULT 0, \"updated_at\" INTEGER NOT NULL DEFAULT (CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER)), UNIQUE (\"sync_id\"))";
            create.ExecuteNonQuery();
        }
        // The shop a bill belongs to. NULL, so older bills keep no shop.
        foreach (var table in new[] { "sales", "purchases" })
        {
            if (!HasColumn(table, "store_sync_id"))
            {
                using var alter = _connection.CreateCommand();
                alter.CommandText =
                    $"ALTER TABLE {table} ADD COLUMN store_sync_id TEXT NULL";
                alter.ExecuteNonQuery();
            }
        }
        // Godowns, and the columns that name which godown a purchase or a
        // stock move belongs to.
        if (!HasTable("godowns"))
        {
            using var create = _connection.CreateCommand();
            create.CommandText =
                "CREATE TABLE \"godowns\" (\"id\" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, \"sync_id\" TEXT NOT NULL, \"device_id\" TEXT NOT NULL, \"updated_at\" INTEGER NOT NULL DEFAULT (CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER)), \"name\" TEXT NOT NULL, \"is_archived\" INTEGER NOT NULL DEFAULT 0 CHECK (\"is_archived\" IN (0, 1)), \"created_at\" INTEGER NOT NULL DEFAULT (CAST(strftime('%s', CURRENT_TIMESTAMP) AS INTEGER)))";
            create.ExecuteNonQuery();
            using var index = _connection.CreateCommand();
            index.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS idx_godowns_sync_id ON godowns (sync_id)";
            index.ExecuteNonQuery();
        }
        // Both godown columns are nullable, so purchases and moves made before godowns existed
        // name none.
        if (!HasColumn("purchases", "godown_id"))
        {
            using var alter = _connection.CreateCommand();
            alter.CommandText = "ALTER TABLE purchases ADD COLUMN godown_id INTEGER NULL";
            alter.ExecuteNonQuery();
        }
        if (!HasColumn("stock_moves", "godown_id"))
        {
            using var alter = _connection.CreateCommand();
            alter.CommandText = "ALTER TABLE stock_moves ADD COLUMN godown_id INTEGER NULL";
            alter.ExecuteNonQuery();
        }
        // The flag for a sale whose number is still pending.
        if (!HasColumn("sales", "number_pending"))
        {
            // Existing sales get 0, so none of them counts as pending.
            using var alter = _connection.CreateCommand();
            alter.CommandText = "ALTER TABLE sales ADD COLUMN number_pending " +
                "INTEGER NOT NULL DEFAULT 0 CHECK (\"number_pending\" IN (0, 1))";
            alter.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Sales, products and parties in the book, counted together.
    /// </summary>
    public int RecordCount()
    {
        // Three scalar subqueries are summed in one round trip, so an empty book returns 0;
        // Convert.ToInt32 narrows the long result and throws OverflowException past int range.
        using var cmd = Command(
            "SELECT (SELECT COUNT(*) FROM sales)" +
            "      + (SELECT COUNT(*) FROM products)" +
            "      + (SELECT COUNT(*) FROM parties)");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private bool HasTable(string name)
    {
        // Only entries of type 'table' count, so a view or index with the same name does not.
        using var cmd = Command("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = $n");
        cmd.Parameters.AddWithValue("$n", name);
        return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
    }

    private bool HasColumn(string table, string column)
    {
        // Column 1 of each table_info row is the column name; the match is ordinal, so the case
        // must agree exactly.
        using var cmd = Command("PRAGMA table_info(" + table + ")");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Recomputes the stock moves of sales and purchases from their item
    /// lines (negative for sales), then resets each item line's qty_base
    /// to its qty. Runs once per book, behind a settings flag.
    /// </summary>
    private void RepairInflatedStock()
    {
        // The flag makes the repair run once per book. It is set only after the commit, so a run
        // that fails leaves it unset and the repair runs again on the next open.
        if (GetFlag("stock.qtyBaseRepaired"))
            return;

        using var tx = _connection.BeginTransaction();
        // sign goes in front of the subquery, giving -(sum) for sales and (sum) for purchases.
        foreach (var (itemTable, kind, sign) in new[]
        {
            ("sale_items", "sale", "-"),
            ("purchase_items", "purchase", ""),
        })
        {
            var refTable = itemTable == "sale_items" ? "sales" : "purchases";
            var refCol = itemTable == "sale_items" ? "sale_id" : "purchase_id";
            using (var cmd = _connection.CreateCommand())
            {
                cmd.Transaction = tx;
                // Example: a sale whose lines hold 2 and 3 of one product sets that product's sale
                // move to -5, and a purchase with the same lines sets it to 5. The EXISTS clause
                // leaves moves with no matching line untouched; without it the SUM subquery would
                // give NULL for them.
                cmd.CommandText =
                    $"UPDATE stock_moves SET qty_base = {sign}(" +
                    $"  SELECT SUM(i.qty) FROM {itemTable} i " +
                    $"  WHERE i.{refCol} = stock_moves.ref_id " +
                    $"    AND i.product_id = stock_moves.product_id) " +
                    $"WHERE kind = '{kind}' AND ref_table = '{refTable}' " +
                    $"  AND EXISTS (SELECT 1 FROM {itemTable} i " +
                    $"              WHERE i.{refCol} = stock_moves.ref_id " +
                    $"                AND i.product_id = stock_moves.product_id)";
                cmd.ExecuteNonQuery();
            }

            using var heal = _connection.CreateCommand();
            heal.Transaction = tx;
            // Runs after the moves are recomputed and touches every line of the table, with no
            // filter.
            heal.CommandText = $"UPDATE {itemTable} SET qty_base = qty";
            heal.ExecuteNonQuery();
        }
        // tx is disposed when the method ends, so if any statement throws before this point,
        // disposal rolls back the changes to both tables.
        tx.Commit();
        // This method runs only from Open, where the gate is unset and _keepsMachineFile is false,
        // so the flag goes only into app_settings.
        SetFlag("stock.qtyBaseRepaired", value: true);
    }

    public static AppDatabase OpenInMemory()
    {
        var connection = new SqliteConnection("Data Source=:memory:");
        connection.Open();
        using (var pragma = connection.CreateCommand())
        {
            pragma.CommandText = "PRAGMA foreign_keys = ON;";
            pragma.ExecuteNonQuery();
        }
        var db = new AppDatabase(connection);
        // Same order as a new file book: the script first, then the catch-up steps.
        db.CreateSchema();
        db.CatchUpSchema();
        return db;
    }

    /// <summary>
    /// Runs the embedded schema script in one transaction.
    /// </summary>
    private void CreateSchema()
    {
        var schema = ReadEmbeddedSchema();
        // If the script throws, Commit is never reached and disposing tx rolls the whole script
        // back, so no half-built schema remains.
        using var tx = _connection.BeginTransaction();
        using var create = _connection.CreateCommand();
        create.Transaction = tx;
        create.CommandText = schema;
        create.ExecuteNonQuery();
        tx.Commit();
    }

    private static string ReadEmbeddedSchema()
    {
        // Throws InvalidOperationException when the resource is not in the assembly, so no book
        // can be created without the script.
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxroVio.schema.sql")
            ?? throw new InvalidOperationException(
                "valvidor-schema.sql is missing from the build. It is generated by " +
                "`flutter test test/schema_dump_test.dart` in the lorrevan project.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>
    /// A command on the book's connection.
    /// Callers own the returned command.
    /// </summary>
    public SqliteCommand Command(string sql)
    {
        // The command is not enlisted in any transaction; a caller running it inside one must set
        // its Transaction.
        var cmd = _connection.CreateCommand();
        cmd.CommandText = sql;
        return cmd;
    }

    public SqliteTransaction BeginTransaction()
    {
        return _connection.BeginTransaction();
    }

    /// <summary>
    /// Opens a write session. A BookWrite begun while another one is open
    /// joins the open one instead of starting a second transaction.
    /// </summary>
    public BookWrite BeginWrite()
    {
        // A nested call returns a joining session over the stored one, because
        // Microsoft.Data.Sqlite does not allow a second transaction on one connection.
        if (_write is not null)
            return BookWrite.Joining(_write);
        var write = new BookWrite(this, _connection.BeginTransaction());
        _write = write;
        return write;
    }

    internal void Finished(BookWrite write)
    {
        // Only the session stored in _write clears it; any other session reporting here leaves it
        // in place.
        if (ReferenceEquals(_write, write))
            _write = null;
    }

    public string? GetSetting(string key)
    {
        using var cmd = Command("SELECT value FROM app_settings WHERE key = $key");
        cmd.Parameters.AddWithValue("$key", key);
        // ExecuteScalar gives null when no row matches, and the as cast gives null for a non-text
        // value, so callers see null in both cases.
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// An in-memory book with the machine file's settings loaded into it.
    /// Settings written to it afterwards are remembered in the machine file.
    /// </summary>
    public static AppDatabase OpenForEdition()
    {
        var db = OpenInMemory();
        // Set before the machine file loads, so _keepsMachineFile is already true while LoadInto
        // runs.
        db._keepsMachineFile = true;
        MachineFile.LoadInto(db);
        return db;
    }

    /// <summary>
    /// Called before every settings write with the key and the new value,
    /// null for a delete.
    /// </summary>
    internal Action<string, string?>? ShopSettingGate { get; set; }

    /// <summary>
    /// Writes a setting without the gate and without the machine file.
    /// </summary>
    internal void WriteSettingQuietly(string key, string value)
    {
        // Upserts: a new key is inserted, and an existing key gets the new value and a fresh
        // updated_at in Unix seconds.
        using var cmd = Command(
            "INSERT INTO app_settings (key, value, updated_at) VALUES ($key, $value, $now) " +
            "ON CONFLICT(key) DO UPDATE SET value = $value, updated_at = $now");
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    public void SetSetting(string key, string value)
    {
        // The gate runs first, so if it throws, neither the machine file nor the table is written.
        // The machine file is written before the table, so a failed table write still leaves the
        // value remembered there.
        ShopSettingGate?.Invoke(key, value);
        if (_keepsMachineFile)
            MachineFile.Remember(key, value);
        using var cmd = Command(
            "INSERT INTO app_settings (key, value, updated_at) VALUES ($key, $value, $now) " +
            "ON CONFLICT(key) DO UPDATE SET value = $value, updated_at = $now");
        cmd.Parameters.AddWithValue("$key", key);
        cmd.Parameters.AddWithValue("$value", value);
        cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes a setting, through the same gate and machine file as
    /// SetSetting.
    /// </summary>
    public void DeleteSetting(string key)
    {
        // Same order as SetSetting, with null as the value that marks a delete; deleting a missing
        // key affects no rows and raises no error.
        ShopSettingGate?.Invoke(key, null);
        if (_keepsMachineFile)
            MachineFile.Remember(key, null);
        using var cmd = Command("DELETE FROM app_settings WHERE key = $key");
        cmd.Parameters.AddWithValue("$key", key);
        cmd.ExecuteNonQuery();
    }

    public bool GetFlag(string key, bool fallback = false)
    {
        var raw = GetSetting(key);
        // Only 'true' in any case reads as set, so 'TRUE' is true while '1' or 'yes' are false; a
        // missing key gives the fallback.
        return raw is null ? fallback : raw.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public void SetFlag(string key, bool value)
    {
        // Goes through SetSetting, so the gate and the machine file see the text "true" or
        // "false".
        SetSetting(key, value ? "true" : "false");
    }

    public void Dispose()
    {
        // Only the connection is closed; for an in-memory book this also discards its whole
        // database.
        _connection.Dispose();
    }
}
