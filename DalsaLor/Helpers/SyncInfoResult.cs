/*
 * Holds the outcome parsed from the sync process's JSON: client and server change counts and the
 * sync library's SyncResult. ToString puts client and server changes on separate lines, then the
 * total time computed as CompleteTime minus StartTime.
 */
using System;

namespace DalsaLor.Helpers
{
    public class SyncInfoResult
    {
        public int ClientChanges;
        public int ClientChangesTables;
        public int ServerChanges;
        public int ServerChangesTables;
        public Dotmim.Sync.SyncResult syncResult;

        public override string ToString()
        {
            return string.Format("Client Changes:  {0}{1}Server Changes: {2}{3}", ClientChanges, Environment.NewLine, ServerChanges, Environment.NewLine)
                + "Total Time: " + (syncResult.CompleteTime - syncResult.StartTime).ToString();
        }
    }
}
