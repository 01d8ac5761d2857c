/*
 * Synchronises the local database by running the external Sync/DradeDex process against the
 * database file. HasSyncSetup counts sync as configured when the Settings table yields a ClientID,
 * and caches that value in ClientId. SetupSync runs only when that check fails: it copies the
 * database to a timestamped backup, then calls DBContext.SetupSync. Sync passes the database path,
 * ClientId and the API address to the process, gathers its standard output and parses the JSON
 * after the "Data:" marker into a SyncInfoResult. ClientId has to be filled by one of the first
 * two methods before Sync is called.
 */
using System;
using System.Diagnostics;
using DalsaLor.Models;
using SQLite;
using System.Threading.Tasks;
using log4net;
using System.IO;
using System.IO.Compression;

namespace DalsaLor.Helpers
{
    public class SyncHelper
    {
        private bool								HasSetupSync = false;
        private bool                                firstSync = false;
        /// <summary>
        /// The address comes from the SyncApiUrl app setting and falls back to the fixed string
        /// when that setting is absent.
        /// </summary>
        private readonly string						_syncApiUrl = System.Configuration.ConfigurationManager.AppSettings["SyncApiUrl"] ?? "https://sync-host.example/api/sync";
        private static readonly ILog                Logger = LogManager.GetLogger(typeof(SyncHelper));
        private static readonly ILog                SyncLogger = LogManager.GetLogger("SyncLogger");

        public string ClientId;

		public void UpdateAllRows()
		{
			string[] tables = new string[] { "Bookmarks", "Content", "Projects", "Categories", "Settings", "Universities" };
			foreach (string table in tables)
			{
				// Each statement sets ID to itself, so every row in the six listed tables is
				// updated with no value changed.
				DBContext.GetInstance().db.Execute("Update " + table + " set ID = ID");
			}

		}        

        public void SetupSync(string clientId)
        {
            if (!HasSyncSetup())
            {                   
                // The backup is named after the database path plus a UTC timestamp to the second
                // and ".backup", and is taken before DBContext.SetupSync runs.
                File.Copy(DBContext.GetConnectionString(), DBContext.GetConnectionString() + "." + DateTime.UtcNow.ToString("yyyyMMddhhmmss") + ".backup");
                
                DBContext.SetupSync(clientId);

                // ClientId is assigned only here when setup actually runs; otherwise HasSyncSetup
                // has already filled it.
                ClientId = clientId;
            }
        }

        public bool HasSyncSetup()
        {
            DBContext c = DBContext.GetInstance();
            CalroRo.Helpers.DatabaseHelper.Settings_Get_Color();

            try
            {
                // No row yields false, and any exception, including a null ClientID failing in
                // ToString, is caught below and also yields false.
                var settings = c.db.Query<SettingsTemp>("select ClientID from Settings limit 1");

                if (settings.Count > 0)
                {
                    ClientId = settings[0].ClientID.ToString();
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private class SettingsTemp
        {
            public string ClientID { get; set; }
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and escapes embedded quotes with a backslash, so
            // ab"c becomes "ab\"c"; null becomes an empty quoted argument.
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        public async Task<SyncInfoResult> Sync()
        {
            var p = new Process();

            try
            {               
                SyncLogger.Info(DateTime.UtcNow.ToString("yyyy-MMM-dd hh:mm:ss") + " Starting Sync");

                var connectionString = DBContext.GetConnectionString();
                
                p.StartInfo.FileName = "Sync/DradeDex";
                // The process takes three positional arguments in this order: database path,
                // client id, sync API address.
                p.StartInfo.Arguments = QuoteArgument(connectionString) + " " + QuoteArgument(ClientId) + " " + QuoteArgument(_syncApiUrl);
                p.StartInfo.UseShellExecute = false;
                // Standard output and error must be redirected for the asynchronous line events
                // below to fire.
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = false;

                var output = "";
                var error = "";


                p.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null)
                    {
                        // Lines are joined with no separator, so the "Data:" marker is searched
                        // for in one combined string.
                        output += e.Data;
                        Console.WriteLine(e.Data);
                        SyncLogger.Info(DateTime.UtcNow.ToString("yyyy-MMM-dd hh:mm:ss") + " [SYNC] " + e.Data);
                    }
                };
                p.ErrorDataReceived += (s, e) =>
                {
                    {
                        if (e.Data != null)
                        {
                            error += e.Data;
                            Console.WriteLine(e.Data);
                        }
                    }
                };
                
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits up to 60000 ms; a process that outlives this is killed and Sync returns
                // null.
                var exited = p.WaitForExit((int)TimeSpan.FromMinutes(1).TotalMilliseconds);
                if (!exited)
                {
                    p.Kill();
                }
                else p.WaitForExit();   // with a timeout it returns before the last output lines are handed on

                // Any text on standard error counts as failure and yields null, even when the exit
                // code is zero.
                if (!string.IsNullOrWhiteSpace(error))
                {
                    Logger.Error("Sync() - Error: " + error);
                    SyncLogger.Error(DateTime.UtcNow.ToString("yyyy-MMM-dd hh:mm:ss") + " Sync() Error: " + error);
                }
                else
                {
                    if (exited)
                    {
                        if (p.ExitCode == 0)
                        {
                            // IndexOf plus 5 skips the five characters of "Data:", leaving the
                            // JSON that follows the marker.
                            var info = Newtonsoft.Json.JsonConvert.DeserializeObject<SyncInfoResult>(output.Substring(output.IndexOf("Data:") + 5));

                            Logger.Info($"[SYNC] [COMPLETE] {info.syncResult.SessionId} - ChangesOnClient: {info.syncResult.ChangesAppliedOnClient}, " +
                                        $"ChangesOnServer: {info.syncResult.ChangesAppliedOnServer}, TotalChanges: {info.syncResult.TotalChangesApplied}, " +
                                        $"Errors: {info.syncResult.TotalSyncErrors}, CompletionTime: {(info.syncResult.CompleteTime - info.syncResult.StartTime).TotalSeconds}s");

                            return info;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and the method falls through to return null.
                Logger.Error("Sync() Error " + ex.Message, ex);
            }
            finally
            {
                // Runs on every path, including the early return, so the process handle is always
                // released.
                p.Close();
            }

            return null;
        }
        

        private void P_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }

        private void P_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }
    }
}
