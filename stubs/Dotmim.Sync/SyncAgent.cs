// Stands in for Dotmim.Sync's SyncAgent, written from the callers here (DradeDex's Program.cs), not from
// Dotmim.Sync's code. One sync: select the client's changes, send them with the scope to the server, apply
// the server's answer, record the new synced state. A server that no longer knows a scope that synced before
// answers "out of date": SyncException with an OutOfDateException inside; ReinitializeWithUpload then helps.
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dotmim.Sync.Enumerations;
using Dotmim.Sync.Sqlite;
using Dotmim.Sync.Web.Client;

namespace Dotmim.Sync
{
    public class SyncAgent
    {
        public SyncAgent(SqliteSyncProvider clientProvider, WebClientOrchestrator remoteOrchestrator)
        {
            LocalProvider = clientProvider ?? throw new ArgumentNullException(nameof(clientProvider));
            RemoteOrchestrator = remoteOrchestrator ?? throw new ArgumentNullException(nameof(remoteOrchestrator));
        }

        public SqliteSyncProvider LocalProvider { get; }
        public WebClientOrchestrator RemoteOrchestrator { get; }
        public SyncParameters Parameters { get; } = new SyncParameters();

        public Task<SyncResult> SynchronizeAsync() => SynchronizeAsync(SyncType.Normal, null);

        public Task<SyncResult> SynchronizeAsync(IProgress<ProgressArgs> progress) => SynchronizeAsync(SyncType.Normal, progress);

        public async Task<SyncResult> SynchronizeAsync(SyncType syncType, IProgress<ProgressArgs> progress = null, CancellationToken cancellationToken = default)
        {
            var ctx = new SyncContext(Guid.NewGuid()) { SyncType = syncType };
            var result = new SyncResult(ctx.SessionId) { SyncType = syncType, StartTime = DateTime.UtcNow };
            void Report(SyncStage stage, string message)
            {
                ctx.SyncStage = stage;
                progress?.Report(new ProgressArgs(ctx.Copy(), message));
            }

            try
            {
                Report(SyncStage.BeginSession, $"Session begins: {syncType} sync with {RemoteOrchestrator.ServiceUri}");
                var clientId = Convert.ToString(Parameters["ClientID"], System.Globalization.CultureInfo.InvariantCulture);
                // Dotmim.Sync's own agent requires no parameter by this name, but this stub stops
                // before opening the database when ClientID is missing or empty.
                if (string.IsNullOrEmpty(clientId)) throw new SyncException("The ClientID parameter is not set");

                using (var db = LocalProvider.Open())
                {
                    ctx.SyncStage = SyncStage.ScopeLoading;
                    var scope = LocalProvider.GetScope(db, clientId);
                    Report(SyncStage.ScopeLoading, scope.Known
                        ? $"Scope {scope.ScopeId} (ClientID {clientId}), last at server version {scope.LastVersion}"
                        : $"New scope {scope.ScopeId} (ClientID {clientId})");

                    ctx.SyncStage = SyncStage.ChangesSelecting;
                    var selection = LocalProvider.SelectChanges(db, clientId, syncType);
                    foreach (var table in selection.Skipped)
                        Report(SyncStage.ChangesSelecting, $"Table {table} skipped: not in the client database, or without newId / ClientID");
                    Report(SyncStage.ChangesSelecting, $"{selection.Count} change(s) selected in {selection.Changes.Count(t => t.Value.Any(c => c.Dirty))} table(s)" +
                        (syncType == SyncType.ReinitializeWithUpload ? $", {selection.Changes.Sum(t => t.Value.Count)} row(s) sent to reinitialize" : ""));

                    ctx.SyncStage = SyncStage.ChangesUploading;
                    var response = await RemoteOrchestrator.SendAsync(new SyncRequest
                    {
                        ClientId = clientId,
                        ScopeId = scope.ScopeId,
                        Known = scope.Known,
                        LastVersion = scope.LastVersion,
                        Mode = syncType == SyncType.Normal ? "normal" : "reinit",
                        Changes = selection.Changes,
                    }, cancellationToken).ConfigureAwait(false);
                    if (response.OutOfDate)
                        throw new SyncException("The client is out of date and must be reinitialized",
                            new OutOfDateException(response.Message ?? $"The server does not know scope {scope.ScopeId}"));

                    foreach (var a in response.Applied ?? new System.Collections.Generic.Dictionary<string, AppliedCount>())
                        result.ChangesAppliedOnServer.Add(a.Key, a.Value.Upserts, a.Value.Deletes, a.Value.Conflicts);
                    result.TotalChangesUploaded = selection.Count;
                    result.TotalChangesDownloaded = response.Changes?.Sum(t => t.Value.Count) ?? 0;
                    Report(SyncStage.ChangesUploading, $"{result.ChangesAppliedOnServer} applied on the server, " +
                        $"{result.TotalChangesDownloaded} row(s) downloaded, server version {response.Version}");

                    ctx.SyncStage = SyncStage.ChangesApplying;
                    LocalProvider.ApplyChanges(db, clientId, scope, response, syncType != SyncType.Normal, result.ChangesAppliedOnClient);
                    Report(SyncStage.ChangesApplying, $"{result.ChangesAppliedOnClient} applied on the client");
                }

                result.TotalSyncConflicts = result.ChangesAppliedOnServer.TotalResolvedConflicts;
                result.TotalChangesApplied = result.ChangesAppliedOnClient.TotalAppliedChanges + result.ChangesAppliedOnServer.TotalAppliedChanges;
                result.CompleteTime = DateTime.UtcNow;
                Report(SyncStage.EndSession, "Session ends");
                return result;
            }
            catch (SyncException e)
            {
                e.SyncStage = ctx.SyncStage;
                throw;
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                throw new SyncException($"Sync failed while {ctx.SyncStage}: {e.Message}", e) { SyncStage = ctx.SyncStage };
            }
        }
    }
}
