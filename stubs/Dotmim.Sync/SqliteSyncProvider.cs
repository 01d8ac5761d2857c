// Stands in for Dotmim.Sync's client provider (Dotmim.Sync.Sqlite.SqliteSyncProvider), written from the callers
// here, not from Dotmim.Sync's code. It keeps its own change tracking in the client's sqlite file:
//   sync_scope_info   (ClientID, ScopeId, LastVersion, LastSync): this client's scope and the server version it last saw;
//   sync_row_tracking (ClientID, TableName, RowId, Hash): per row, a hash of its state at the last sync,
// so inserts (no tracking row), updates (other hash) and deletes (tracking row, no row) are found by comparison.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dotmim.Sync.Web.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;

namespace Dotmim.Sync.Sqlite
{
    public class SqliteSyncProvider
    {
        /// <summary>The tables the app syncs, parents first; key newId, filtered by the ClientID column.</summary>
        public static readonly string[] SyncTables = { "Universities", "Projects", "Categories", "Content", "Bookmarks", "Settings" };
        private const string ScopeTable = "sync_scope_info", TrackingTable = "sync_row_tracking", Key = "newId", Filter = "ClientID";

        public SqliteSyncProvider(string connectionString)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            // Accept a plain path or "Data Source=path;...".
            var ds = connectionString.Split(';').Select(p => p.Split(new[] { '=' }, 2))
                .FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase));
            DatabasePath = ds != null ? ds[1].Trim() : connectionString;
        }

        public string ConnectionString { get; }
        public string DatabasePath { get; }

        /// <summary>Describes the connection; it is opened for each sync.</summary>
        public SQLiteConnectionString CreateConnection() => new SQLiteConnectionString(DatabasePath, false);

        internal SQLiteConnection Open()
        {
            // A missing database file is an error here. Dotmim.Sync opens through
            // Microsoft.Data.Sqlite, whose default mode creates the file. This stub also opens
            // without the create flag.
            if (!File.Exists(DatabasePath)) throw new SyncException($"The client database '{DatabasePath}' does not exist");
            var db = new SQLiteConnection(DatabasePath, SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.FullMutex, false);
            db.BusyTimeout = TimeSpan.FromSeconds(10);   // the app may be writing to the same file
            // Rows arrive table by table and may point at rows not (or no longer) there: no foreign key checks here.
            db.Execute("PRAGMA foreign_keys = OFF");
            db.Execute($"CREATE TABLE IF NOT EXISTS {ScopeTable} (ClientID TEXT PRIMARY KEY, ScopeId TEXT NOT NULL, LastVersion INTEGER NOT NULL, LastSync TEXT)");
            db.Execute($"CREATE TABLE IF NOT EXISTS {TrackingTable} (ClientID TEXT NOT NULL, TableName TEXT NOT NULL, RowId TEXT NOT NULL, Hash TEXT NOT NULL, PRIMARY KEY (ClientID, TableName, RowId))");
            return db;
        }

        internal class Scope { public string ScopeId; public long LastVersion; public bool Known; }

        internal Scope GetScope(SQLiteConnection db, string clientId)
        {
            var row = Read(db, $"SELECT ScopeId, LastVersion FROM {ScopeTable} WHERE ClientID = {Quote(clientId)}").FirstOrDefault();
            return row == null
                ? new Scope { ScopeId = Guid.NewGuid().ToString(), LastVersion = 0, Known = false }
                : new Scope { ScopeId = (string)row["ScopeId"], LastVersion = Convert.ToInt64(row["LastVersion"]), Known = true };
        }

        /// <summary>Null when the table can't take part (missing, or without newId / ClientID); else its columns.</summary>
        internal static List<string> Columns(SQLiteConnection db, string table)
        {
            var cols = db.GetTableInfo(table).Select(c => c.Name).ToList();
            bool Has(string n) => cols.Any(c => c.Equals(n, StringComparison.OrdinalIgnoreCase));
            return cols.Count > 0 && Has(Key) && Has(Filter) ? cols : null;
        }

        /// <summary>The client's rows of one table for one ClientID: newId -> the row as JSON text.</summary>
        internal static Dictionary<string, string> Rows(SQLiteConnection db, string table, string clientId)
        {
            var rows = new Dictionary<string, string>();
            foreach (var r in Read(db, $"SELECT * FROM [{table}] WHERE [{Filter}] = {Quote(clientId)}"))
            {
                var id = r.FirstOrDefault(kv => kv.Key.Equals(Key, StringComparison.OrdinalIgnoreCase)).Value;
                if (id == null) continue;
                rows[Convert.ToString(id, CultureInfo.InvariantCulture)] = ToJson(r);
            }
            return rows;
        }

        internal class Selection
        {
            public Dictionary<string, List<RowChange>> Changes = new Dictionary<string, List<RowChange>>();
            public List<string> Skipped = new List<string>();
            public int Count => Changes.Values.Sum(l => l.Count(c => c.Dirty));
        }

        /// <summary>Normal: the rows changed since the last sync. ReinitializeWithUpload: every row (marked
        /// dirty when changed) and the deletes. Reinitialize: nothing.</summary>
        internal Selection SelectChanges(SQLiteConnection db, string clientId, Enumerations.SyncType type)
        {
            var sel = new Selection();
            // Dotmim.Sync records each insert, update and delete with triggers as it happens. Here
            // changes are found only at this point, by comparing row hashes with the tracking
            // table. So a row edited and then put back exactly as it was since the last sync is
            // not sent at all.
            var tracking = Tracking(db, clientId);
            foreach (var table in SyncTables)
            {
                if (Columns(db, table) == null) { sel.Skipped.Add(table); continue; }
                if (type == Enumerations.SyncType.Reinitialize) continue;
                var old = tracking.TryGetValue(table, out var t) ? t : new Dictionary<string, string>();
                var list = new List<RowChange>();
                var rows = Rows(db, table, clientId);
                foreach (var row in rows)
                {
                    bool dirty = !old.TryGetValue(row.Key, out var h) || h != Hash(row.Value);
                    if (dirty || type == Enumerations.SyncType.ReinitializeWithUpload)
                        list.Add(new RowChange { Id = row.Key, Data = row.Value, Dirty = dirty });
                }
                foreach (var id in old.Keys.Where(id => !rows.ContainsKey(id)))
                    list.Add(new RowChange { Id = id, Data = null, Dirty = true });
                if (list.Count > 0) sel.Changes[table] = list;
            }
            return sel;
        }

        /// <summary>Applies the server's rows (reinit: the server's whole set replaces the client's), then records
        /// the new synced state and the scope, in one transaction.</summary>
        internal void ApplyChanges(SQLiteConnection db, string clientId, Scope scope, SyncResponse response, bool reinit, DatabaseChangesApplied applied)
        {
            db.RunInTransaction(() =>
            {
                foreach (var table in SyncTables)
                {
                    var cols = Columns(db, table);
                    if (cols == null) continue;
                    var local = Rows(db, table, clientId);
                    var incoming = response.Changes != null && response.Changes.TryGetValue(table, out var l) ? l : new List<RowChange>();
                    int upserts = 0, deletes = 0;
                    foreach (var c in incoming.Where(c => c.Data != null))
                        if (!(local.TryGetValue(c.Id, out var mine) && mine == c.Data)) { Write(db, table, cols, clientId, c); upserts++; }
                    var gone = reinit
                        ? local.Keys.Except(incoming.Where(c => c.Data != null).Select(c => c.Id)).ToList()
                        : incoming.Where(c => c.Data == null && local.ContainsKey(c.Id)).Select(c => c.Id).ToList();
                    foreach (var id in gone)
                        deletes += db.Execute($"DELETE FROM [{table}] WHERE [{Key}] = ? AND [{Filter}] = {Quote(clientId)}", id);
                    // Conflicts are always counted as 0 because incoming rows simply overwrite the
                    // client's. Dotmim.Sync instead detects rows changed on both sides and reports
                    // how many conflicts it resolved.
                    applied.Add(table, upserts, deletes, 0);
                }
                db.Execute($"DELETE FROM {TrackingTable} WHERE ClientID = ?", clientId);
                foreach (var table in SyncTables.Where(t => Columns(db, t) != null))
                    foreach (var row in Rows(db, table, clientId))
                        db.Execute($"INSERT INTO {TrackingTable} (ClientID, TableName, RowId, Hash) VALUES (?, ?, ?, ?)", clientId, table, row.Key, Hash(row.Value));
                db.Execute($"INSERT OR REPLACE INTO {ScopeTable} (ClientID, ScopeId, LastVersion, LastSync) VALUES (?, ?, ?, ?)",
                    clientId, scope.ScopeId, response.Version, DateTime.UtcNow.ToString("o"));
            });
        }

        private static void Write(SQLiteConnection db, string table, List<string> cols, string clientId, RowChange change)
        {
            JObject row;
            using (var reader = new JsonTextReader(new StringReader(change.Data)) { DateParseHandling = DateParseHandling.None })
                row = JObject.Load(reader);
            var values = new List<KeyValuePair<string, object>>();
            foreach (var p in row.Properties())
            {
                var col = cols.FirstOrDefault(c => c.Equals(p.Name, StringComparison.OrdinalIgnoreCase));
                if (col != null && !col.Equals(Key, StringComparison.OrdinalIgnoreCase)) values.Add(new KeyValuePair<string, object>(col, FromToken(p.Value)));
            }
            if (!values.Any(v => v.Key.Equals(Filter, StringComparison.OrdinalIgnoreCase)))
                values.Add(new KeyValuePair<string, object>(cols.First(c => c.Equals(Filter, StringComparison.OrdinalIgnoreCase)), clientId));
            var args = values.Select(v => v.Value).ToList();
            args.Add(change.Id);
            if (db.ExecuteScalar<int>($"SELECT count(*) FROM [{table}] WHERE [{Key}] = ?", change.Id) > 0)
                db.Execute($"UPDATE [{table}] SET {string.Join(", ", values.Select(v => $"[{v.Key}] = ?"))} WHERE [{Key}] = ?", args.ToArray());
            else
                db.Execute($"INSERT INTO [{table}] ({string.Join(", ", values.Select(v => $"[{v.Key}]"))}, [{Key}]) VALUES ({string.Join(", ", args.Select(_ => "?"))})", args.ToArray());
        }

        private static Dictionary<string, Dictionary<string, string>> Tracking(SQLiteConnection db, string clientId)
        {
            var t = new Dictionary<string, Dictionary<string, string>>();
            foreach (var r in Read(db, $"SELECT TableName, RowId, Hash FROM {TrackingTable} WHERE ClientID = {Quote(clientId)}"))
            {
                var table = (string)r["TableName"];
                if (!t.ContainsKey(table)) t[table] = new Dictionary<string, string>();
                t[table][Convert.ToString(r["RowId"], CultureInfo.InvariantCulture)] = (string)r["Hash"];
            }
            return t;
        }

        // --- sqlite values <-> JSON text ---------------------------------------------------------------------

        private static List<Dictionary<string, object>> Read(SQLiteConnection db, string sql)
        {
            var rows = new List<Dictionary<string, object>>();
            var stmt = SQLite3.Prepare2(db.Handle, sql);
            try
            {
                int n = SQLite3.ColumnCount(stmt);
                while (SQLite3.Step(stmt) == SQLite3.Result.Row)
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < n; i++)
                    {
                        switch (SQLite3.ColumnType(stmt, i))
                        {
                            case SQLite3.ColType.Integer: row[SQLite3.ColumnName16(stmt, i)] = SQLite3.ColumnInt64(stmt, i); break;
                            case SQLite3.ColType.Float: row[SQLite3.ColumnName16(stmt, i)] = SQLite3.ColumnDouble(stmt, i); break;
                            case SQLite3.ColType.Text: row[SQLite3.ColumnName16(stmt, i)] = SQLite3.ColumnString(stmt, i); break;
                            case SQLite3.ColType.Blob: row[SQLite3.ColumnName16(stmt, i)] = SQLite3.ColumnByteArray(stmt, i); break;
                            default: row[SQLite3.ColumnName16(stmt, i)] = null; break;
                        }
                    }
                    rows.Add(row);
                }
            }
            finally { SQLite3.Finalize(stmt); }
            return rows;
        }

        private static string ToJson(Dictionary<string, object> row)
        {
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw))
            {
                w.WriteStartObject();
                foreach (var kv in row)
                {
                    w.WritePropertyName(kv.Key);
                    if (kv.Value is byte[] blob) { w.WriteStartObject(); w.WritePropertyName("$blob"); w.WriteValue(Convert.ToBase64String(blob)); w.WriteEndObject(); }
                    else w.WriteValue(kv.Value);
                }
                w.WriteEndObject();
            }
            return sw.ToString();
        }

        private static object FromToken(JToken t)
        {
            switch (t.Type)
            {
                case JTokenType.Integer: return t.Value<long>();
                case JTokenType.Float: return t.Value<double>();
                case JTokenType.Boolean: return t.Value<bool>() ? 1L : 0L;
                case JTokenType.Null: case JTokenType.Undefined: return null;
                case JTokenType.Object when t["$blob"] != null: return Convert.FromBase64String((string)t["$blob"]);
                default: return t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None);
            }
        }

        private static string Hash(string json)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(json))).Replace("-", "");
        }

        private static string Quote(string s) => "'" + (s ?? "").Replace("'", "''") + "'";
    }
}
