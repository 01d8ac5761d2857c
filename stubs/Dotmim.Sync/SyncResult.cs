// Stands in for Dotmim.Sync (client side): the result, progress, parameter and exception types that
// DradeDex (DradeDex/Program.cs) and the app (SyncHelper, SyncInfoResult, SyncView) use.
// Written from those callers, not from Dotmim.Sync's code. SyncResult and what it holds are plain public
// get/set properties so that System.Text.Json writes them in DradeDex and Newtonsoft.Json reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dotmim.Sync.Enumerations;

namespace Dotmim.Sync.Enumerations
{
    public enum SyncType { Normal, Reinitialize, ReinitializeWithUpload }

    /// <summary>
    /// Dotmim.Sync's SyncStage has more stages than the seven here, among them schema reading and
    /// provisioning.
    /// </summary>
    public enum SyncStage { None, BeginSession, ScopeLoading, ChangesSelecting, ChangesUploading, ChangesApplying, EndSession }
}

namespace Dotmim.Sync
{
    /// <summary>Changes applied to one table on one side.</summary>
    public class TableChangesApplied
    {
        public string TableName { get; set; }
        public int Upserts { get; set; }
        public int Deletes { get; set; }
        public int Applied { get; set; }
        public int ResolvedConflicts { get; set; }

        public override string ToString() => $"{TableName}: {Applied} ({Upserts} upserts, {Deletes} deletes)";
    }

    /// <summary>Changes applied on one side (client or server), one entry per table touched.</summary>
    public class DatabaseChangesApplied
    {
        public int TotalAppliedChanges { get; set; }
        public int TotalResolvedConflicts { get; set; }
        public List<TableChangesApplied> TableChangesApplied { get; set; } = new List<TableChangesApplied>();

        internal void Add(string table, int upserts, int deletes, int conflicts)
        {
            TotalResolvedConflicts += conflicts;
            if (upserts + deletes == 0) return;
            TableChangesApplied.Add(new TableChangesApplied
            {
                TableName = table, Upserts = upserts, Deletes = deletes, Applied = upserts + deletes, ResolvedConflicts = conflicts
            });
            TotalAppliedChanges += upserts + deletes;
        }

        public override string ToString() => $"{TotalAppliedChanges} change(s) in {TableChangesApplied.Count} table(s)";
    }

    public class SyncResult
    {
        public SyncResult() { }
        public SyncResult(Guid sessionId) { SessionId = sessionId; }

        public Guid SessionId { get; set; }
        public SyncType SyncType { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime CompleteTime { get; set; }
        public DatabaseChangesApplied ChangesAppliedOnClient { get; set; } = new DatabaseChangesApplied();
        public DatabaseChangesApplied ChangesAppliedOnServer { get; set; } = new DatabaseChangesApplied();
        public int TotalChangesUploaded { get; set; }
        public int TotalChangesDownloaded { get; set; }
        public int TotalChangesApplied { get; set; }
        public int TotalSyncConflicts { get; set; }
        public int TotalSyncErrors { get; set; }

        public override string ToString() =>
            $"Sync {SessionId} ({SyncType}): {TotalChangesUploaded} uploaded, {ChangesAppliedOnServer.TotalAppliedChanges} applied on server; " +
            $"{TotalChangesDownloaded} downloaded, {ChangesAppliedOnClient.TotalAppliedChanges} applied on client; " +
            $"{TotalSyncConflicts} conflict(s), {TotalSyncErrors} error(s), {(CompleteTime - StartTime).TotalSeconds:0.00}s";
    }

    public class SyncContext
    {
        public SyncContext() { }
        public SyncContext(Guid sessionId) { SessionId = sessionId; }

        public Guid SessionId { get; set; }
        public SyncStage SyncStage { get; set; }
        public SyncType SyncType { get; set; }

        internal SyncContext Copy() => (SyncContext)MemberwiseClone();
    }

    public class ProgressArgs
    {
        public ProgressArgs(SyncContext context, string message)
        {
            Context = context;
            // Dotmim.Sync hands progress messages on as given, but this stub rewrites each "Data:"
            // in them.
            Message = Safe(message);
        }

        /// <summary>Whatever DradeDex prints before its result must not contain its result marker "Data:".</summary>
        internal static string Safe(string message) => (message ?? "").Replace("Data:", "Data :");

        public SyncContext Context { get; }
        public string Message { get; }

        public override string ToString() => $"{Context.SyncStage}: {Message}";
    }

    /// <summary>Calls its handler on the caller's thread, at once.</summary>
    public class SynchronousProgress<T> : IProgress<T>
    {
        private readonly Action<T> handler;
        public SynchronousProgress(Action<T> handler) { this.handler = handler; }
        public void Report(T value) => handler?.Invoke(value);
    }

    public class SyncParameter
    {
        public SyncParameter() { }
        public SyncParameter(string name, object value) { Name = name; Value = value; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>Named filter values; the one used here is ClientID.</summary>
    public class SyncParameters : IEnumerable<SyncParameter>
    {
        private readonly List<SyncParameter> items = new List<SyncParameter>();

        public int Count => items.Count;
        public bool Contains(string name) => items.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public void Add(string name, object value)
        {
            if (Contains(name)) throw new ArgumentException($"The parameter {name} is already set", nameof(name));
            items.Add(new SyncParameter(name, value));
        }
        public void Add(SyncParameter parameter) => Add(parameter.Name, parameter.Value);
        public bool Remove(string name) => items.RemoveAll(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
        public void Clear() => items.Clear();

        public object this[string name] =>
            items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

        public IEnumerator<SyncParameter> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class SyncException : Exception
    {
        /// <summary>
        /// Unlike Dotmim.Sync's SyncException, which keeps its message as given, this stub passes
        /// the message through the same "Data:" rewrite.
        /// </summary>
        public SyncException(string message) : base(ProgressArgs.Safe(message)) { }
        public SyncException(string message, Exception inner) : base(ProgressArgs.Safe(message), inner) { }
        public SyncStage SyncStage { get; set; }
    }

    /// <summary>The server no longer knows this client's scope: only a reinitialization can bring it back.</summary>
    public class OutOfDateException : Exception
    {
        public OutOfDateException(string message) : base(ProgressArgs.Safe(message)) { }
    }
}
