/*
 * The one write session on a book. The outermost session owns the transaction; a session begun
 * while it is open joins it and its Commit does nothing. Committing the outermost one first hands
 * the change to BookGate, which sends it to the server or refuses it, and only then commits; a
 * refusal, like any failure, leaves the transaction to be rolled back on Dispose.
 */
using IxroVio.Cloud;
using Microsoft.Data.Sqlite;

namespace IxroVio.Data;

/// <summary>
/// A write to the books: everything done under it is kept together or not at all. It converts to
/// its SqliteTransaction so a command can be enlisted with <c>cmd.Transaction = w</c>.
/// </summary>
public sealed class BookWrite : IDisposable
{
    private readonly AppDatabase _db;
    private readonly SqliteTransaction _transaction;
    /// <summary>True for a session that joined an open one: the open one decides.</summary>
    private readonly bool _joined;
    private bool _committed;
    private bool _disposed;

    public BookWrite(AppDatabase db, SqliteTransaction transaction) : this(db, transaction, joined: false)
    {
    }

    private BookWrite(AppDatabase db, SqliteTransaction transaction, bool joined)
    {
        _db = db;
        _transaction = transaction;
        _joined = joined;
    }

    /// <summary>A session inside the open one, sharing its transaction.</summary>
    public static BookWrite Joining(BookWrite open) => new(open._db, open._transaction, joined: true);

    public static implicit operator SqliteTransaction(BookWrite write) => write._transaction;

    /// <summary>
    /// Keeps the write. The server hears of it first; what it answers is taken once the
    /// transaction is committed.
    /// </summary>
    public void Commit()
    {
        if (_joined || _committed) return;
        BookGate.SendOrRefuse(_db);
        _transaction.Commit();
        _committed = true;
        _db.Finished(this);
        BookGate.Landed(_db);
    }

    /// <summary>Without a Commit, everything written under this session is undone.</summary>
    public void Dispose()
    {
        if (_joined || _disposed) return;
        _disposed = true;
        // Disposing an uncommitted Microsoft.Data.Sqlite transaction rolls it back.
        _transaction.Dispose();
        _db.Finished(this);
    }
}
