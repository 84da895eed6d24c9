/*
 * Keeps relay messages in a SQLite database file: TryAdd queues rows in Outbox, Peek and Load read
 * them in Seq order, and Complete removes finished rows and records refused ones in DeadLetter,
 * while a Handled table remembers inbound message ids until they are acknowledged. Open first
 * decides ownership through an exclusive lock file, then opens a write connection used only under
 * _wLock and a read connection used only under _rLock, both on the same WAL database. Row count
 * and byte totals live in a Stats row kept by triggers and are mirrored into fields that readers
 * get without a lock. TryAdd holds the queue under a byte cap, a file-size cap and a free-disk
 * guard, and either refuses the message or drops lower-priority rows in the same transaction.
 * Housekeeping purges old rows, trims dead letters and handled ids, frees pages and checkpoints
 * the WAL.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace SOLMEVIO.Tools.RelayClient
{
    internal sealed class OutboxStore : IDisposable
    {
        const int SchemaVersion = 1;
        /// <summary>
        /// Row batch size for housekeeping; each chunked loop stops once a batch touches fewer rows
        /// than this, which matches the LIMIT 1000 in its SQL.
        /// </summary>
        const int ChunkRows = 1000;
        /// <summary>
        /// Estimated bytes each row takes beyond its body, used only for the file-size estimate; a
        /// 1,000-byte body is counted as 1,160.
        /// </summary>
        const long RowOverhead = 160;
        /// <summary>
        /// 8 MiB, passed to journal_size_limit so SQLite truncates a larger WAL file back to this
        /// size after a checkpoint.
        /// </summary>
        const long JournalLimit = 8L << 20;
        /// <summary>
        /// 64 MiB of free pages; above this, ReclaimSpace vacuums even while the outbox still holds
        /// rows.
        /// </summary>
        const long ReclaimBytes = 64L << 20;

        readonly RelayClientOptions _o;
        readonly TimeProvider _time;
        readonly ILogger _log;
        /// <summary>
        /// Write connection, used only inside _wLock; the read connection below is used only inside
        /// _rLock.
        /// </summary>
        SqliteConnection _w;
        SqliteConnection _r;
        /// <summary>
        /// Both prepared commands belong to _w and are reused on every TryAdd under _wLock.
        /// </summary>
        SqliteCommand _insert;
        SqliteCommand _exists;
        /// <summary>
        /// Open handle on "&lt;outbox&gt;.lock" with FileShare.None; while it stays open, this
        /// instance is the owner.
        /// </summary>
        FileStream _lock;
        readonly object _wLock = new object();
        readonly object _rLock = new object();
        bool _disposed;
        /// <summary>
        /// Mirror of Stats.Cnt and Stats.Bytes, moved by Interlocked after writes and overwritten
        /// from Stats by SyncCounters.
        /// </summary>
        long _count;
        long _bytes;
        long _dead;
        /// <summary>
        /// Running total of rows removed by drop-on-full or by the age purge.
        /// </summary>
        long _dropped;
        long _enqueued;
        /// <summary>
        /// Estimated bytes that the database and WAL files occupy, less their free pages; each
        /// insert adds its row cost until the next measurement.
        /// </summary>
        long _eff;
        /// <summary>
        /// Estimated bytes held in free pages that a new row can reuse without growing the file.
        /// </summary>
        long _free;
        /// <summary>
        /// Inserts and body bytes since the last measurement; MeasureIfNeeded measures again after
        /// 32 inserts or 2 MiB.
        /// </summary>
        int _insSince;
        long _bytesSince;
        bool _measured;
        long _pageSize = 4096;
        bool _diskChecked;
        /// <summary>
        /// TimestampFrequency ticks of the last disk check; a result is reused for 30 seconds.
        /// </summary>
        long _diskCheckedAt;
        /// <summary>
        /// Written only inside _diskLock and read without it, so it is volatile.
        /// </summary>
        volatile bool _guard;
        readonly object _diskLock = new object();

        /// <summary>
        /// Incremented each time SetAside moves an unusable file away.
        /// </summary>
        public int RecoveredFiles { get; private set; }
        public bool IsOwner { get; private set; }
        /// <summary>
        /// True when the EnqueueOnly option made this instance skip the lock; IsOwner then stays
        /// false.
        /// </summary>
        public bool ByChoice { get; private set; }

        /// <summary>
        /// Private, so Open is the only way to get a store, and ownership is settled before any
        /// connection opens.
        /// </summary>
        OutboxStore(RelayClientOptions options, TimeProvider time, ILogger log)
        {
            _o = options;
            _time = time;
            _log = log;
        }

        /// <summary>
        /// Opens or creates the outbox file. Ownership is decided first, so only the owner sets a
        /// file aside that is not a usable database (SQLITE_CORRUPT or SQLITE_NOTADB). Any other
        /// failure closes what was opened, releases the lock and is thrown.
        /// </summary>
        public static OutboxStore Open(RelayClientOptions options, TimeProvider time, ILogger log)
        {
            var store = new OutboxStore(options, time, log);
            try
            {
                // Must come first: the catch filter below checks IsOwner, so a non-owner never
                // moves a file that the owner has open.
                store.AcquireOwnership();
                try
                {
                    store.OpenConnections();
                }
                catch (SqliteException ex) when (store.IsOwner && (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT || ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB))
                {
                    // The failed connections are closed before the move, so this store holds no
                    // handle on the files while they are renamed.
                    store.CloseConnections();
                    store.SetAside();
                    // A second failure here is not caught by the inner filter; it reaches the
                    // outer catch, which cleans up and rethrows.
                    store.OpenConnections();
                }
                return store;
            }
            catch
            {
                // CloseConnections and ReleaseLock use null-conditional disposal, so this works
                // however far Open got.
                store.CloseConnections();
                store.ReleaseLock();
                throw;
            }
        }

        /// <summary>
        /// Readers take no lock; Volatile.Read pairs with the Interlocked updates made under _wLock
        /// or _rLock.
        /// </summary>
        public long Count => Volatile.Read(ref _count);
        public long Bytes => Volatile.Read(ref _bytes);
        public long DeadCount => Volatile.Read(ref _dead);
        public long Dropped => Volatile.Read(ref _dropped);
        public long Enqueued => Volatile.Read(ref _enqueued);

        public bool DiskGuardActive
        {
            // Calls DiskLow first so the flag is at most 30 seconds old before it is returned.
            get { DiskLow(); return _guard; }
        }

        /// <summary>
        /// With EnqueueOnly the lock file is never tried. Otherwise only an IOException marks this
        /// instance as a non-owner; any other exception leaves it to Open's catch.
        /// </summary>
        void AcquireOwnership()
        {
            var path = Path.GetFullPath(_o.OutboxPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            if (_o.EnqueueOnly)
            {
                ByChoice = true;
                _log.LogInformation("The relay client is enqueue-only: it stores messages and leaves sending to the instance that owns the outbox file.");
                return;
            }

            try
            {
                // With FileShare.None a second open of this file from any process fails while this
                // stream lives, and that IOException is how a non-owner is detected.
                _lock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, bufferSize: 1);
                IsOwner = true;
            }
            catch (IOException ex)
            {
                _log.LogWarning("Another instance owns this relay outbox ({ExceptionType}): this instance only stores messages, the owner sends them. The send and inbox loops do not run here.",
                    ex.GetType().Name);
            }
        }

        /// <summary>
        /// Closes the lock handle but leaves the .lock file on disk; IOException on close is
        /// ignored.
        /// </summary>
        void ReleaseLock()
        {
            try { _lock?.Dispose(); }
            catch (IOException) { }
            _lock = null;
            IsOwner = false;
        }

        void OpenConnections()
        {
            var path = Path.GetFullPath(_o.OutboxPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Pooling is off, so disposing a connection closes its file instead of returning it to
            // a pool.
            var csb = new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false,
            };

            _w = new SqliteConnection(csb.ToString());
            _w.Open();
            // Waits up to 5 s for a lock held by another connection or process before failing with
            // SQLITE_BUSY.
            Exec(_w, "PRAGMA busy_timeout = 5000;");
            // INCREMENTAL, not NONE: freed space must be reclaimable.
            Exec(_w, "PRAGMA auto_vacuum = INCREMENTAL;");
            // In WAL mode the read connection can read while the write connection is writing.
            Exec(_w, "PRAGMA journal_mode = WAL;");
            // FULL syncs the WAL on every commit; NORMAL syncs at checkpoints, so the last commits
            // can be lost on power failure, though the file stays consistent.
            Exec(_w, _o.DurableCommits ? "PRAGMA synchronous = FULL;" : "PRAGMA synchronous = NORMAL;");
            Exec(_w, $"PRAGMA journal_size_limit = {JournalLimit};");
            // BEGIN IMMEDIATE takes the write lock at once, so processes opening at the same time
            // run the script one after another. The Stats row is seeded from the existing Outbox
            // only once (INSERT OR IGNORE), and the two triggers then keep it in step with every
            // insert and delete. IX_Outbox_Priority serves the drop selection in TryAdd.
            Exec(_w, @"BEGIN IMMEDIATE;
CREATE TABLE IF NOT EXISTS Outbox(Seq INTEGER PRIMARY KEY AUTOINCREMENT, MessageId TEXT NOT NULL, Type TEXT NOT NULL, SentMs INTEGER NOT NULL,
    CreatedMs INTEGER NOT NULL, Priority INTEGER NOT NULL DEFAULT 0, Size INTEGER NOT NULL, Body BLOB NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS UX_Outbox_MessageId ON Outbox(MessageId);
CREATE INDEX IF NOT EXISTS IX_Outbox_Priority ON Outbox(Priority, Seq);
CREATE TABLE IF NOT EXISTS DeadLetter(Id INTEGER PRIMARY KEY AUTOINCREMENT, MessageId TEXT NOT NULL, Type TEXT NOT NULL, Reason TEXT NOT NULL,
    Size INTEGER NOT NULL, CreatedMs INTEGER NOT NULL, DeadMs INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS Handled(MessageId TEXT PRIMARY KEY, HandledMs INTEGER NOT NULL, AckedMs INTEGER NULL);
CREATE TABLE IF NOT EXISTS Meta(K TEXT PRIMARY KEY, V TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Stats(Id INTEGER PRIMARY KEY CHECK (Id = 1), Cnt INTEGER NOT NULL, Bytes INTEGER NOT NULL);
INSERT OR IGNORE INTO Stats(Id, Cnt, Bytes) SELECT 1, COUNT(*), COALESCE(SUM(Size), 0) FROM Outbox;
CREATE TRIGGER IF NOT EXISTS TR_Outbox_Ins AFTER INSERT ON Outbox BEGIN UPDATE Stats SET Cnt = Cnt + 1, Bytes = Bytes + NEW.Size WHERE Id = 1; END;
CREATE TRIGGER IF NOT EXISTS TR_Outbox_Del AFTER DELETE ON Outbox BEGIN UPDATE Stats SET Cnt = Cnt - 1, Bytes = Bytes - OLD.Size WHERE Id = 1; END;
COMMIT;");
            Exec(_w, $"PRAGMA user_version = {SchemaVersion};");

            _r = new SqliteConnection(csb.ToString());
            _r.Open();
            Exec(_r, "PRAGMA busy_timeout = 5000;");

            _insert = _w.CreateCommand();
            _insert.CommandText = "INSERT INTO Outbox(MessageId, Type, SentMs, CreatedMs, Priority, Size, Body) VALUES($id, $type, $sent, $created, $prio, $size, $body);";
            _insert.Parameters.Add("$id", SqliteType.Text);
            _insert.Parameters.Add("$type", SqliteType.Text);
            _insert.Parameters.Add("$sent", SqliteType.Integer);
            _insert.Parameters.Add("$created", SqliteType.Integer);
            _insert.Parameters.Add("$prio", SqliteType.Integer);
            _insert.Parameters.Add("$size", SqliteType.Integer);
            _insert.Parameters.Add("$body", SqliteType.Blob);
            _insert.Prepare();
            // Checks for a MessageId before inserting, so a repeat returns Duplicate instead of
            // failing on the unique index.
            _exists = _w.CreateCommand();
            _exists.CommandText = "SELECT 1 FROM Outbox WHERE MessageId = $id LIMIT 1;";
            _exists.Parameters.Add("$id", SqliteType.Text);
            _exists.Prepare();

            // Loads the counters, dead count and page size, then measures the files so the first
            // TryAdd has a size estimate.
            SyncCounters(_w);
            _dead = Scalar(_w, "SELECT COUNT(*) FROM DeadLetter;");
            _pageSize = Math.Max(512, Scalar(_w, "PRAGMA page_size;"));
            MeasureFiles();
        }

        /// <summary>
        /// Overwrites the mirrored count and bytes with Stats; if the row is missing the fields are
        /// left as they were. The caller must hold the lock that belongs to the connection passed
        /// in.
        /// </summary>
        void SyncCounters(SqliteConnection c)
        {
            using (var cmd = c.CreateCommand())
            {
                cmd.CommandText = "SELECT Cnt, Bytes FROM Stats WHERE Id = 1;";
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                        return;
                    Interlocked.Exchange(ref _count, r.GetInt64(0));
                    Interlocked.Exchange(ref _bytes, r.GetInt64(1));
                }
            }
        }

        /// <summary>
        /// Picks up rows written or removed by other processes through the read connection; a
        /// non-owner also reloads the dead count, because DeadLetter rows are written by Complete.
        /// Read failures are swallowed.
        /// </summary>
        public void Refresh()
        {
            try
            {
                lock (_rLock)
                {
                    if (_disposed)
                        return;
                    SyncCounters(_r);
                    if (!IsOwner)
                        _dead = Scalar(_r, "SELECT COUNT(*) FROM DeadLetter;");
                }
            }
            catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
            {
                // The next read retries.
            }
        }

        /// <summary>
        /// Renames the database and its -wal and -shm files to "&lt;path&gt;.corrupt-&lt;UTC
        /// yyyyMMddHHmmss&gt;" plus the same suffix, so the three stay together. A file that cannot
        /// be moved is deleted, and overwrite replaces a set-aside from the same second.
        /// </summary>
        void SetAside()
        {
            var path = Path.GetFullPath(_o.OutboxPath);
            var stamp = _time.GetUtcNow().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                var file = path + suffix;
                if (!File.Exists(file))
                    continue;
                try { File.Move(file, path + ".corrupt-" + stamp + suffix, overwrite: true); }
                catch (IOException) { File.Delete(file); }
            }
            RecoveredFiles++;
            _log.LogError("The relay outbox file was not a usable database; it was set aside and a new one created. Messages in the old file are not sent.");
        }

        /// <summary>
        /// Disposes the commands before their connection; the fields keep their disposed objects.
        /// </summary>
        void CloseConnections()
        {
            _insert?.Dispose();
            _exists?.Dispose();
            _w?.Dispose();
            _r?.Dispose();
        }

        /// <summary>
        /// Under _wLock: duplicate check, fresh counters, then two deficits. toDrop is the
        /// overshoot of the byte cap: with MaxOutboxBytes 10,000, _bytes 9,500 and a 1,000-byte
        /// body it is 500. needBytes is the overshoot of the file cap, or with the disk guard on,
        /// the row cost not covered by free pages. When neither is positive the row goes in
        /// directly; otherwise the full policy decides.
        /// </summary>
        public AddResult TryAdd(Guid id, string type, ReadOnlyMemory<byte> body, DateTimeOffset sentUtc, int priority, out int dropped)
        {
            dropped = 0;
            try
            {
                var size = body.Length;
                var idText = id.ToString("D");
                lock (_wLock)
                {
                    if (_disposed)
                        return AddResult.Failed;
                    _exists.Parameters["$id"].Value = idText;
                    // A duplicate returns before any space accounting or measuring.
                    if (_exists.ExecuteScalar() is not null)
                        return AddResult.Duplicate;

                    // Other processes may have added or removed rows since the last write here, so
                    // the totals are reread before the cap is checked.
                    SyncCounters(_w);
                    var createdMs = _time.GetUtcNow().ToUnixTimeMilliseconds();
                    var cost = size + RowOverhead;
                    var guard = DiskLow();
                    MeasureIfNeeded(cost, guard);
                    var toDrop = _bytes + size - _o.MaxOutboxBytes;
                    // With _eff 99,500, EffectiveMaxFileBytes 100,000 and cost 1,160 the file term
                    // is 660. With the guard on and _free 500 the guard term is also 660, even
                    // when the file cap is far off, because the row may only use freed pages.
                    var needBytes = Math.Max(_eff + cost - _o.EffectiveMaxFileBytes, guard ? cost - _free : 0);
                    if (toDrop <= 0 && needBytes <= 0)
                    {
                        Bind(idText, type, sentUtc, createdMs, priority, size, body);
                        _insert.ExecuteNonQuery();
                        Interlocked.Increment(ref _count);
                        Interlocked.Add(ref _bytes, size);
                        Interlocked.Increment(ref _enqueued);
                        NoteInserted(cost, size);
                        return AddResult.Stored;
                    }

                    // Any policy other than RejectNew drops rows to make room.
                    if (_o.FullPolicy == OutboxFullPolicy.RejectNew)
                        return AddResult.Full;

                    // Drop and insert in one transaction: if there is still not enough room,
                    // nothing of the drop is committed.
                    using (var tx = _w.BeginTransaction())
                    {
                        long dropSize = 0, dropCost = 0;
                        var droppedCount = 0;
                        var dropSeqs = new List<long>();
                        // Reads candidates in pages of 500. Nothing is deleted yet, so OFFSET
                        // equal to the count already chosen moves past rows taken in earlier
                        // pages. The loop ends when both deficits are covered or a page comes back
                        // empty.
                        while (toDrop - dropSize > 0 || needBytes - dropCost > 0)
                        {
                            using var pick = _w.CreateCommand();
                            pick.Transaction = tx;
                            // Only priority <= the new message, lowest priority first, oldest first within a priority.
                            pick.CommandText = "SELECT Seq, Size FROM Outbox WHERE Priority <= $p ORDER BY Priority, Seq LIMIT 500 OFFSET $skip;";
                            pick.Parameters.AddWithValue("$p", priority);
                            pick.Parameters.AddWithValue("$skip", dropSeqs.Count);
                            var gotRows = false;
                            using var r = pick.ExecuteReader();
                            // Stops mid-page as soon as both deficits are met. A dropped 400-byte
                            // row covers 400 of toDrop and 560 of needBytes.
                            while (r.Read() && (toDrop - dropSize > 0 || needBytes - dropCost > 0))
                            {
                                gotRows = true;
                                dropSeqs.Add(r.GetInt64(0));
                                var rowSize = r.GetInt64(1);
                                dropSize += rowSize;
                                dropCost += rowSize + RowOverhead;
                                droppedCount++;
                            }
                            if (!gotRows)
                                break;
                        }
                        // The rows at or below this priority are not enough, so the rollback
                        // leaves every row in place and the message is refused.
                        if (toDrop - dropSize > 0 || needBytes - dropCost > 0)
                        {
                            tx.Rollback();
                            return AddResult.Full;
                        }

                        // Each delete fires TR_Outbox_Del, so Stats stays right within the
                        // transaction.
                        using (var delete = _w.CreateCommand())
                        {
                            delete.Transaction = tx;
                            delete.CommandText = "DELETE FROM Outbox WHERE Seq = $s;";
                            var ps = delete.Parameters.Add("$s", SqliteType.Integer);
                            foreach (var s in dropSeqs)
                            {
                                ps.Value = s;
                                delete.ExecuteNonQuery();
                            }
                        }

                        // The prepared insert is enlisted for this one call and detached in
                        // finally, so later direct inserts do not point at a finished transaction.
                        _insert.Transaction = tx;
                        try
                        {
                            Bind(idText, type, sentUtc, createdMs, priority, size, body);
                            _insert.ExecuteNonQuery();
                        }
                        finally
                        {
                            _insert.Transaction = null;
                        }
                        // After commit, the cost of the dropped rows moves from the file estimate
                        // to free space, and NoteInserted then charges the new row. Dropping 3
                        // rows of 1,200 bytes in all for a 1,000-byte message changes the count by
                        // -2 and the bytes by -200.
                        tx.Commit();
                        _eff = Math.Max(0L, _eff - dropCost);
                        _free += dropCost;
                        NoteInserted(cost, size);
                        Interlocked.Add(ref _count, 1 - droppedCount);
                        Interlocked.Add(ref _bytes, size - dropSize);
                        Interlocked.Add(ref _dropped, droppedCount);
                        Interlocked.Increment(ref _enqueued);
                        dropped = droppedCount;
                        return AddResult.Stored;
                    }
                }
            }
            catch (Exception ex) when (ex is SqliteException || ex is IOException || ex is InvalidOperationException)
            {
                _log.LogWarning("The relay outbox could not store a message ({ExceptionType}).", ex.GetType().Name);
                return AddResult.Failed;
            }
        }

        /// <summary>
        /// Charges the row to the file estimate and takes it out of free space first, both floored
        /// at zero.
        /// </summary>
        void NoteInserted(long rowCost, long size)
        {
            _eff += rowCost;
            _free = Math.Max(0L, _free - rowCost);
            _insSince++;
            _bytesSince += size;
        }

        /// <summary>
        /// Skips the file stat while the estimate is fresh: a measurement exists, the guard is off,
        /// fewer than 32 inserts and 2 MiB have passed, and the new total stays within 90% of the
        /// cap. With a cap of 1,000,000 that threshold is 900,000.
        /// </summary>
        void MeasureIfNeeded(long rowCost, bool guard)
        {
            if (_measured && !guard && _insSince < 32 && _bytesSince < (2 << 20)
                && _eff + rowCost <= _o.EffectiveMaxFileBytes / 10 * 9)
                return;
            MeasureFiles();
        }

        /// <summary>
        /// Sets _eff to the main file plus WAL length minus freelist pages times page size. With a
        /// 10 MiB file, a 1 MiB WAL and 256 free pages of 4096 bytes, _eff is 10 MiB and _free 1
        /// MiB. On failure the old estimates and counters stay as they were.
        /// </summary>
        void MeasureFiles()
        {
            try
            {
                var path = Path.GetFullPath(_o.OutboxPath);
                var reclaimable = Scalar(_w, "PRAGMA freelist_count;") * _pageSize;
                _eff = Math.Max(0L, FileLength(path) + FileLength(path + "-wal") - reclaimable);
                _free = reclaimable;
                _insSince = 0;
                _bytesSince = 0;
                _measured = true;
            }
            catch (Exception ex) when (ex is SqliteException || ex is IOException || ex is UnauthorizedAccessException
                || ex is InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// A missing file counts as 0 bytes, for example before any WAL exists.
        /// </summary>
        static long FileLength(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? info.Length : 0L;
        }

        /// <summary>
        /// Off when MinFreeDiskBytes is zero or less. Double-checked: a result under 30 seconds old
        /// is returned without the lock, otherwise the lock is taken and the age checked again.
        /// Only a change of state is logged.
        /// </summary>
        bool DiskLow()
        {
            if (_o.MinFreeDiskBytes <= 0)
                return false;
            var now = _time.GetTimestamp();
            if (Volatile.Read(ref _diskChecked) && now - Volatile.Read(ref _diskCheckedAt) < _time.TimestampFrequency * 30)
                return _guard;
            lock (_diskLock)
            {
                if (_diskChecked && now - _diskCheckedAt < _time.TimestampFrequency * 30)
                    return _guard;
                // No usable answer counts as enough free space.
                long? free = null;
                try
                {
                    // A configured FreeDiskBytesProvider replaces the drive query.
                    free = _o.FreeDiskBytesProvider is { } provider ? provider() : DriveFree();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    // This check must never break enqueueing.
                    free = null;
                }
                // low can only be true when free has a value, which the free!.Value below relies
                // on.
                var low = free is { } f && f < _o.MinFreeDiskBytes;
                if (low != _guard)
                {
                    _guard = low;
                    if (low)
                        _log.LogWarning("The drive of the relay outbox is low on free space ({FreeMb} MB left, limit {LimitMb} MB): the outbox will not grow; new messages follow the full policy ({Policy}).",
                            free!.Value / (1L << 20), _o.MinFreeDiskBytes / (1L << 20),
                            _o.FullPolicy == OutboxFullPolicy.DropOldest ? "drop oldest" : "refuse new");
                    else
                        _log.LogInformation("The drive of the relay outbox has enough free space again; the outbox may grow.");
                }
                // The time is stored even when no answer came, so a failing provider is asked at
                // most once every 30 seconds.
                _diskCheckedAt = now;
                _diskChecked = true;
                return _guard;
            }
        }

        /// <summary>
        /// Queries the drive holding the outbox file's root; an empty root gives null, which
        /// DiskLow treats as enough space.
        /// </summary>
        long? DriveFree()
        {
            var root = Path.GetPathRoot(Path.GetFullPath(_o.OutboxPath));
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }

        /// <summary>
        /// ToArray copies the body into a new array, since the blob parameter is given a byte[].
        /// The id is the "D" text form that Load and the lookups parse back.
        /// </summary>
        void Bind(string id, string type, DateTimeOffset sentUtc, long createdMs, int priority, int size, ReadOnlyMemory<byte> body)
        {
            _insert.Parameters["$id"].Value = id;
            _insert.Parameters["$type"].Value = type;
            _insert.Parameters["$sent"].Value = sentUtc.ToUnixTimeMilliseconds();
            _insert.Parameters["$created"].Value = createdMs;
            _insert.Parameters["$prio"].Value = priority;
            _insert.Parameters["$size"].Value = size;
            _insert.Parameters["$body"].Value = body.ToArray();
        }

        /// <summary>
        /// Returns up to max rows in Seq order regardless of Priority, without bodies, so a caller
        /// can size a batch before Load.
        /// </summary>
        public List<OutboxMeta> Peek(int max)
        {
            lock (_rLock)
            {
                using var cmd = _r.CreateCommand();
                cmd.CommandText = "SELECT Seq, Size, CreatedMs FROM Outbox ORDER BY Seq LIMIT $n;";
                cmd.Parameters.AddWithValue("$n", max);
                var list = new List<OutboxMeta>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add(new OutboxMeta(reader.GetInt64(0), reader.GetInt64(1), reader.GetInt64(2)));
                return list;
            }
        }

        /// <summary>
        /// Both bounds are inclusive; Seqs removed in between are simply absent. Bodies are read
        /// here.
        /// </summary>
        public List<OutboxRow> Load(long firstSeq, long lastSeq)
        {
            lock (_rLock)
            {
                using var cmd = _r.CreateCommand();
                cmd.CommandText = "SELECT Seq, MessageId, Type, SentMs, CreatedMs, Body FROM Outbox WHERE Seq >= $a AND Seq <= $b ORDER BY Seq;";
                cmd.Parameters.AddWithValue("$a", firstSeq);
                cmd.Parameters.AddWithValue("$b", lastSeq);
                var list = new List<OutboxRow>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add(new OutboxRow(reader.GetInt64(0), Guid.ParseExact(reader.GetString(1), "D"), reader.GetString(2),
                        reader.GetInt64(3), reader.GetInt64(4), reader.GetFieldValue<byte[]>(5)));
                return list;
            }
        }

        // Removing the rows and recording the dead letters commit in one transaction.
        public void Complete(IReadOnlyCollection<OutboxRow> accepted, IReadOnlyCollection<DeadEntry> dead)
        {
            // Nothing to do, so no transaction is opened.
            if (accepted.Count == 0 && dead.Count == 0)
                return;
            lock (_wLock)
            {
                if (_disposed)
                    return;
                var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
                using var tx = _w.BeginTransaction();
                using var del = _w.CreateCommand();
                using var ins = _w.CreateCommand();
                del.Transaction = tx;
                del.CommandText = "DELETE FROM Outbox WHERE Seq = $s;";
                var pSeq = del.Parameters.Add("$s", SqliteType.Integer);
                // Accepted rows and dead rows are deleted alike; a Seq that is already gone
                // deletes nothing.
                foreach (var r in accepted.Concat(dead.Select(d => d.Row)))
                {
                    pSeq.Value = r.Seq;
                    del.ExecuteNonQuery();
                }
                ins.Transaction = tx;
                ins.CommandText = "INSERT INTO DeadLetter(MessageId, Type, Reason, Size, CreatedMs, DeadMs) VALUES($id, $type, $reason, $size, $created, $dead);";
                var pid = ins.Parameters.Add("$id", SqliteType.Text);
                var ptype = ins.Parameters.Add("$type", SqliteType.Text);
                var preason = ins.Parameters.Add("$reason", SqliteType.Text);
                var psize = ins.Parameters.Add("$size", SqliteType.Integer);
                var pcreated = ins.Parameters.Add("$created", SqliteType.Integer);
                var pdead = ins.Parameters.Add("$dead", SqliteType.Integer);
                foreach (var d in dead)
                {
                    pid.Value = d.Row.MessageId.ToString("D");
                    ptype.Value = d.Row.Type;
                    // Reason is cut to 100 characters; Size below is the body length.
                    preason.Value = d.Reason.Length > 100 ? d.Reason[..100] : d.Reason;
                    psize.Value = d.Row.Body.Length;
                    pcreated.Value = d.Row.CreatedMs;
                    pdead.Value = now;
                    ins.ExecuteNonQuery();
                }
                tx.Commit();
                // Rereads the Stats totals that the triggers kept, rather than adjusting the
                // mirror by hand.
                SyncCounters(_w);
                Interlocked.Add(ref _dead, dead.Count);
            }
        }

        /// <summary>
        /// Read side of inbound deduplication, on the read connection.
        /// </summary>
        public bool IsHandled(Guid id)
        {
            lock (_rLock)
            {
                using var cmd = _r.CreateCommand();
                cmd.CommandText = "SELECT 1 FROM Handled WHERE MessageId = $id;";
                cmd.Parameters.AddWithValue("$id", id.ToString("D"));
                return cmd.ExecuteScalar() is not null;
            }
        }

        public void MarkHandled(Guid id)
        {
            lock (_wLock)
            {
                using var cmd = _w.CreateCommand();
                // INSERT OR IGNORE keeps the first HandledMs for a repeated id; AckedMs stays null
                // until MarkAcked.
                cmd.CommandText = "INSERT OR IGNORE INTO Handled(MessageId, HandledMs, AckedMs) VALUES($id, $ms, NULL);";
                cmd.Parameters.AddWithValue("$id", id.ToString("D"));
                cmd.Parameters.AddWithValue("$ms", _time.GetUtcNow().ToUnixTimeMilliseconds());
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// One transaction for the whole batch; only rows still unacked get the timestamp, and
        /// unknown ids change nothing.
        /// </summary>
        public void MarkAcked(IEnumerable<Guid> ids)
        {
            lock (_wLock)
            {
                using var tx = _w.BeginTransaction();
                using var cmd = _w.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE Handled SET AckedMs = $ms WHERE MessageId = $id AND AckedMs IS NULL;";
                var ms = _time.GetUtcNow().ToUnixTimeMilliseconds();
                cmd.Parameters.AddWithValue("$ms", ms);
                var p = cmd.Parameters.Add("$id", SqliteType.Text);
                foreach (var id in ids)
                {
                    p.Value = id.ToString("D");
                    cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
        }

        /// <summary>
        /// Unacknowledged ids, oldest handled first, at most max.
        /// </summary>
        public List<Guid> UnackedHandled(int max)
        {
            lock (_rLock)
            {
                using var cmd = _r.CreateCommand();
                cmd.CommandText = "SELECT MessageId FROM Handled WHERE AckedMs IS NULL ORDER BY HandledMs LIMIT $n;";
                cmd.Parameters.AddWithValue("$n", max);
                var list = new List<Guid>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add(Guid.ParseExact(reader.GetString(0), "D"));
                return list;
            }
        }

        public string GetMeta(string key)
        {
            lock (_rLock)
            {
                using var cmd = _r.CreateCommand();
                cmd.CommandText = "SELECT V FROM Meta WHERE K = $k;";
                cmd.Parameters.AddWithValue("$k", key);
                // A missing key gives null.
                return cmd.ExecuteScalar() as string;
            }
        }

        public void SetMeta(string key, string value)
        {
            lock (_wLock)
            {
                if (_disposed)
                    return;
                using var cmd = _w.CreateCommand();
                // Upsert: a new key is inserted, an existing one has its value replaced.
                cmd.CommandText = "INSERT INTO Meta(K, V) VALUES($k, $v) ON CONFLICT(K) DO UPDATE SET V = excluded.V;";
                cmd.Parameters.AddWithValue("$k", key);
                cmd.Parameters.AddWithValue("$v", value);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Newest dead letters first, ordered by Id.
        /// </summary>
        public List<RelayDeadLetter> GetDeadLetters(int max)
        {
            lock (_rLock)
            {
                using var cmd = _r.CreateCommand();
                cmd.CommandText = "SELECT MessageId, Type, Reason, Size, CreatedMs, DeadMs FROM DeadLetter ORDER BY Id DESC LIMIT $n;";
                cmd.Parameters.AddWithValue("$n", max);
                var list = new List<RelayDeadLetter>();
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                    list.Add(new RelayDeadLetter(Guid.ParseExact(reader.GetString(0), "D"), reader.GetString(1), reader.GetString(2),
                        reader.GetInt64(3), DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(4)),
                        DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(5))));
                return list;
            }
        }

        /// <summary>
        /// Each step locks per chunk, so sends and enqueues can run between chunks; cancellation
        /// stops a loop between chunks, and failures are logged, not thrown. Order: age purge (only
        /// when MaxOutboxAge is positive), dead letters by age then by count, a reload of the dead
        /// count, acknowledged handled ids by age then by count, page reclaim, then a checkpoint.
        /// Unacknowledged handled ids are never deleted here.
        /// </summary>
        public void Housekeeping(CancellationToken ct = default)
        {
            try
            {
                var now = _time.GetUtcNow();
                if (_o.MaxOutboxAge > TimeSpan.Zero)
                {
                    var dropped = PurgeOldOutbox((now - _o.MaxOutboxAge).ToUnixTimeMilliseconds(), ct);
                    if (dropped > 0)
                        _log.LogWarning("The relay outbox dropped {Count} messages older than {Days} days.", dropped, (int)_o.MaxOutboxAge.TotalDays);
                }
                DeleteInChunks("DELETE FROM DeadLetter WHERE Id IN (SELECT Id FROM DeadLetter WHERE DeadMs < $c LIMIT 1000);", ct,
                    ("$c", (now - _o.DeadLetterMaxAge).ToUnixTimeMilliseconds()));
                // OFFSET skips the newest keep rows, and each pass removes up to 1,000 older ones.
                // With keep 5,000 and 7,500 rows the passes delete 1,000, 1,000 and then 500, and
                // the short pass ends the loop.
                DeleteInChunks("DELETE FROM DeadLetter WHERE Id IN (SELECT Id FROM DeadLetter ORDER BY Id DESC LIMIT 1000 OFFSET $keep);", ct,
                    ("$keep", (long)_o.DeadLetterMaxRows));
                lock (_wLock)
                {
                    if (_disposed)
                        return;
                    _dead = Scalar(_w, "SELECT COUNT(*) FROM DeadLetter;");
                }
                DeleteInChunks("DELETE FROM Handled WHERE MessageId IN (SELECT MessageId FROM Handled WHERE HandledMs < $c AND AckedMs IS NOT NULL LIMIT 1000);", ct,
                    ("$c", (now - _o.HandledMaxAge).ToUnixTimeMilliseconds()));
                DeleteInChunks("DELETE FROM Handled WHERE MessageId IN (SELECT MessageId FROM Handled WHERE AckedMs IS NOT NULL ORDER BY HandledMs DESC LIMIT 1000 OFFSET $keep);", ct,
                    ("$keep", (long)_o.HandledMaxRows));
                ReclaimSpace(ct);
                lock (_wLock)
                {
                    if (_disposed)
                        return;
                    SyncCounters(_w);
                    var walPath = Path.GetFullPath(_o.OutboxPath) + "-wal";
                    // TRUNCATE resets the WAL to zero bytes and runs when the outbox is empty or
                    // the WAL is over 2 MiB; otherwise PASSIVE copies what it can without waiting
                    // on readers.
                    if (Volatile.Read(ref _count) == 0 || FileLength(walPath) > (2 << 20))
                    {
                        // A short busy_timeout only: 5 s on the write connection inside the wLock would
                        // stall every send iteration if another process holds the file.
                        Exec(_w, "PRAGMA busy_timeout = 250;");
                        try { Exec(_w, "PRAGMA wal_checkpoint(TRUNCATE);"); }
                        finally { Exec(_w, "PRAGMA busy_timeout = 5000;"); }
                    }
                    else
                    {
                        Exec(_w, "PRAGMA wal_checkpoint(PASSIVE);");
                    }
                    // Resets the size estimates to the files as they are after the checkpoint and
                    // reclaim.
                    MeasureFiles();
                }
            }
            catch (Exception ex) when (ex is SqliteException || ex is IOException || ex is InvalidOperationException)
            {
                _log.LogWarning("The relay outbox housekeeping failed ({ExceptionType}).", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Each round picks up to 1,000 old Seqs on the read connection, then deletes them in one
        /// write transaction that checks CreatedMs again; a row removed in the meantime counts as 0
        /// affected. A short round ends the loop, and the 2 ms sleep falls outside both locks.
        /// </summary>
        long PurgeOldOutbox(long cutoffMs, CancellationToken ct)
        {
            long total = 0;
            while (!ct.IsCancellationRequested)
            {
                var seqs = new List<long>();
                lock (_rLock)
                {
                    if (_disposed)
                        return total;
                    using var cmd = _r.CreateCommand();
                    cmd.CommandText = "SELECT Seq FROM Outbox WHERE CreatedMs < $c ORDER BY Seq LIMIT 1000;";
                    cmd.Parameters.AddWithValue("$c", cutoffMs);
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read())
                        seqs.Add(reader.GetInt64(0));
                }
                if (seqs.Count == 0)
                    break;
                int affected;
                lock (_wLock)
                {
                    if (_disposed)
                        return total;
                    using var tx = _w.BeginTransaction();
                    using var cmd = _w.CreateCommand();
                    cmd.Transaction = tx;
                    cmd.CommandText = "DELETE FROM Outbox WHERE Seq = $s AND CreatedMs < $c;";
                    var ps = cmd.Parameters.Add("$s", SqliteType.Integer);
                    cmd.Parameters.AddWithValue("$c", cutoffMs);
                    affected = 0;
                    foreach (var s in seqs)
                    {
                        ps.Value = s;
                        affected += cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                    SyncCounters(_w);
                    Interlocked.Add(ref _dropped, affected);
                }
                total += affected;
                if (seqs.Count < ChunkRows)
                    break;
                Thread.Sleep(2);
            }
            return total;
        }

        /// <summary>
        /// The SQL must delete at most ChunkRows rows per run, or the stop test below fails to see
        /// the last batch. A new command is built each round, so the parameters are bound again.
        /// </summary>
        void DeleteInChunks(string sql, CancellationToken ct, params (string Name, object Value)[] ps)
        {
            while (!ct.IsCancellationRequested)
            {
                int affected;
                lock (_wLock)
                {
                    if (_disposed)
                        break;
                    using var cmd = _w.CreateCommand();
                    cmd.CommandText = sql;
                    foreach (var (name, value) in ps)
                        cmd.Parameters.AddWithValue(name, value);
                    affected = cmd.ExecuteNonQuery();
                }
                if (affected < ChunkRows)
                    break;
                Thread.Sleep(2);
            }
        }

        /// <summary>
        /// Runs up to 8,000 rounds of incremental_vacuum(256), which frees pages only in a file
        /// whose auto_vacuum is INCREMENTAL. The first round may skip all work: with 4096-byte
        /// pages, 10,000 free of 100,000 pages is about 40 MB, under 64 MiB and under a quarter, so
        /// nothing is done while rows remain. An empty outbox has all its free pages reclaimed.
        /// </summary>
        void ReclaimSpace(CancellationToken ct)
        {
            var measured = false;
            for (var chunk = 0; chunk < 8000 && !ct.IsCancellationRequested; chunk++)
            {
                lock (_wLock)
                {
                    if (_disposed)
                        break;
                    var free = Scalar(_w, "PRAGMA freelist_count;");
                    if (free == 0)
                        break;
                    if (!measured)
                    {
                        SyncCounters(_w);
                        var pages = Scalar(_w, "PRAGMA page_count;");
                        if (Volatile.Read(ref _count) > 0 && free * _pageSize < ReclaimBytes && free * 4 < pages)
                            break;
                        measured = true;
                    }
                    Exec(_w, "PRAGMA incremental_vacuum(256);");
                }
                // Sleeps outside the lock so writers can get in between rounds.
                Thread.Sleep(1);
            }
        }

        static void Exec(SqliteConnection c, string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Convert.ToInt64 turns a null result into 0.
        /// </summary>
        static long Scalar(SqliteConnection c, string sql)
        {
            using var cmd = c.CreateCommand();
            cmd.CommandText = sql;
            return Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes _wLock then _rLock, the only place both are held, so no other method can hold one
        /// while waiting for the other. A second call returns at once. Only the owner checkpoints,
        /// ignoring errors, before the connections close and the lock file is released.
        /// </summary>
        public void Dispose()
        {
            lock (_wLock)
            lock (_rLock)
            {
                if (_disposed)
                    return;
                _disposed = true;
                if (IsOwner)
                {
                    try { Exec(_w, "PRAGMA wal_checkpoint(PASSIVE);"); }
                    catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException) { }
                }
                CloseConnections();
                ReleaseLock();
            }
        }
    }
}
