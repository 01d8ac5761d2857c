/*
 * Runs sync in the background once it is configured. StartAutoSync creates the SyncHelper and
 * starts a one-minute timer only if HasSyncSetup succeeds. Other code requests a sync by setting
 * NeedToSync; each tick that sees the flag clears it, runs Sync to completion and raises DidSync
 * with false when the result is null or reports sync errors. Stop clears the timer so
 * StartAutoSync can build a new one.
 */
using System;
using System.Timers;
using DalsaLor.Models;

namespace DalsaLor.Helpers
{
    public static class SyncManager
    {
        public static event Action<bool> DidSync;
        public static bool NeedToSync;

        private static SyncHelper _sync;

        private static Timer _timer;
        private static readonly object _syncLock = new object();

        public static void StartAutoSync()
        {
            // When sync is not set up no timer is created, so a later call checks again.
            if (_timer == null)
            {
                _sync = new SyncHelper();

                if (_sync.HasSyncSetup())
                {
                    _timer = new Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
                    _timer.Elapsed += _timer_Elapsed;
                    _timer.Start();
                }
                
            }
        }

        public static void Stop()
        {
            if(_timer != null)
            {
                _timer.Stop();
                _timer = null;
            }
        }

        private static void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timer ticks can arrive on different threads, so the lock keeps them from running
            // Sync at the same time.
            lock (_syncLock)
            {
                if (NeedToSync)
                {
                    // Clearing the flag before syncing means a request made during a running sync
                    // is picked up on a later tick.
                    NeedToSync = false;

                    // Result blocks the timer thread until the sync finishes.
                    SyncInfoResult syncResult = _sync.Sync().Result;
                
                    if (DidSync != null)
                    {
                        if (syncResult == null || syncResult.syncResult.TotalSyncErrors > 0)
                            DidSync.Invoke(false);
                        else
                            DidSync.Invoke(true);
                    }
                    
                }
            }
        }
    }
}
