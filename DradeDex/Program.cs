/*
 * Runs one sync of a local SQLite database against a remote sync web API with Dotmim.Sync and
 * prints the outcome as JSON. Main checks the arguments, builds a SyncHelper and blocks on its
 * Sync task. The SyncHelper constructor sets up the SQLite provider, the web orchestrator and the
 * progress printer once, and Sync reuses them. Sync runs a normal sync and retries once with
 * ReinitializeWithUpload after an out-of-date failure. FinishSyncProcess reduces either result to
 * change counts.
 */
using Dotmim.Sync;
using Dotmim.Sync.Sqlite;
using Dotmim.Sync.Web.Client;
using System;
using System.Threading.Tasks;
using System.Text.Json;

namespace DradeDex
{
    class Program
    {
        static void Main(string[] args)
        {
            // The arguments are positional: the SQLite connection string, the client ID sent as
            // the ClientID sync parameter, and the sync API base URL.
            if (args.Length != 3) {
                                Console.WriteLine("DradeDex 1.0\r\n24-March-2021\r\n\r\nError! Incorrect number of parameters " );
                                Console.WriteLine("\r\nExample Usage: ./DradeDex <connectionString> <clientID> <syncApiUrl>");
                                Console.WriteLine("\r\ne.g. ./DradeDex /path/to/sqlite.db 123456 https://sync-server.example:8080");
                                Environment.Exit(1);
            }

            SyncHelper sh = new SyncHelper(connectionString: args[0], clientID: args[1], webApi: args[2]);
            
            try
            {
                //Sync Client
                //Get Data
                var response = sh.Sync().Result;
                // Null means Sync caught an error and finished no sync, so the process exits with
                // code 1 instead of printing data.
                if (response == null) Environment.Exit(1);

                //Write to console
                Console.WriteLine("Done!\r\n\r\nData:");
                // The output holds the four counts and the whole SyncResult under the property
                // name syncResult.
                Console.WriteLine(JsonSerializer.Serialize(response));

            }catch(Exception e)
            {
                Console.WriteLine(e.Message);
                Environment.Exit(1);
            }
        }
    }


    /// <summary>
    /// The counts come from one completed sync, for the client and server sides, together with the
    /// raw result they were read from.
    /// </summary>
    public class SyncInfoResult
    {
        public int ClientChanges { get; set; }
        public int ClientChangesTables { get; set; }
        public int ServerChanges { get; set; }
        public int ServerChangesTables { get; set; }
        public SyncResult syncResult { get; set; }
    }



    public class SyncHelper
    {
        /// <summary>
        /// These fields are set once in the constructor, so the normal attempt and the resync
        /// attempt share the same provider, orchestrator and parameter list.
        /// </summary>
        SyncAgent agent;
        SynchronousProgress<ProgressArgs> progress;
        string _clientId;
        string _connectionString;

        //Constructor
        public SyncHelper(string connectionString, string clientID, string webApi)
        {
            _connectionString = connectionString;
            _clientId = clientID;

            //Client SyncProvider
            var clientProvider = new SqliteSyncProvider(_connectionString);

            //Create connection
            clientProvider.CreateConnection();

            //Client Server Connection
            var webClientOrchestrator = new WebClientOrchestrator(webApi);


            //Show the synchronous progress.
            //can also use async
            this.progress = new SynchronousProgress<ProgressArgs>(
                pa => {
                    // Each progress report prints one line with the session ID, the current sync
                    // stage and the message.
                    Console.WriteLine($"{pa.Context.SessionId} - {pa.Context.SyncStage}\t {pa.Message}");
                }
            );

            //New Synch Client
            agent = new SyncAgent(
                clientProvider: clientProvider,
                remoteOrchestrator: webClientOrchestrator);

        }



        public async Task<SyncInfoResult> Sync()
        {
            bool performResync = false;

            try
            {
                // The check keeps a second Sync call on the same instance from adding ClientID
                // again.
                if (!agent.Parameters.Contains("ClientID"))
                {
                    this.agent.Parameters.Add("ClientID", this._clientId);
                }

                var r = await agent.SynchronizeAsync(Dotmim.Sync.Enumerations.SyncType.Normal, progress) ;
                return FinishSyncProcess(r);
            }
            catch (AggregateException agge)
            {
                //An async sync catch
                Console.WriteLine("Agg Exception");
                Console.WriteLine(agge.Message);
                // Handle counts each SyncException inside the aggregate as handled and sets the
                // resync flag. If any other inner exception is present, Handle throws those again
                // in a new AggregateException, which leaves Sync.
                agge.Handle(x =>
                {
                    if (x is SyncException)
                    {
                        Console.WriteLine("OutOfDate Error: " + x.Message);
                        Console.WriteLine("Performing Resync");
                        performResync = true;
                        return true;
                    }
                    return false; //resend other exceptions
                });
            }
            catch (SyncException ex)
            {
                //Handle SyncExceptions
                Console.WriteLine("Sync Exception");
                Console.WriteLine(ex.Message);

                // Only an OutOfDateException as the inner cause sets the resync flag. Any other
                // SyncException falls through to the null return.
                if (ex.InnerException is OutOfDateException ode)
                {
                    Console.WriteLine("OutOfDate Error: " + ode.Message);

                    //Resync - upload client changes, then reinitialize the client database with fresh data from the server
                    Console.WriteLine("Performing Resync");
                    performResync = true;
                }
            }
            catch (Exception ex)
            {
                //Error
                Console.WriteLine("Sync_Click() Error: " + ex.Message);
            }


            //Resync - SyncType.ReinitializeWithUpload - its outside the catch above because we cant use async methods inside the catch
            if (performResync == true)
            {
                // This second attempt has no try block around it, so any failure here goes
                // straight to the caller. In Main, .Result wraps that failure and the process
                // exits with code 1.
                var r = await agent.SynchronizeAsync(Dotmim.Sync.Enumerations.SyncType.ReinitializeWithUpload, progress);
                return FinishSyncProcess(r);
            }
            else
            {
                //No Response
                Console.WriteLine(@"null response");
                // A null return tells Main that no sync completed.
                return null;
            }
        }

        SyncInfoResult FinishSyncProcess(SyncResult result)
        {
            Console.WriteLine("Finish Process");
            Console.WriteLine(result);

            //Sync Complete
            int changesApplied = result.ChangesAppliedOnClient.TotalAppliedChanges;
            // The table count is the number of per-table entries, not the number of rows. For
            // example, 12 rows applied across 3 table entries gives ClientChanges 12 and
            // ClientChangesTables 3.
            int numOfTables = result.ChangesAppliedOnClient.TableChangesApplied.Count;
            int serverChanges = result.ChangesAppliedOnServer.TotalAppliedChanges;
            int serverTables = result.ChangesAppliedOnServer.TableChangesApplied.Count;

            return new SyncInfoResult { ClientChanges = changesApplied, ClientChangesTables = numOfTables, ServerChanges = serverChanges, ServerChangesTables = serverTables, syncResult = result };
        }
    }
}
