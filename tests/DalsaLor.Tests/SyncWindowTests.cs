/*
 * Drives the sync window through text commands. It opens the window from the storyboard, signs in,
 * and runs the first sync while pumping main-thread work, reading field values back from the
 * output of the dump command. A second opening checks that the signed-in state persisted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AppKit;
using DalsaLor.Helpers;
using Xunit;

namespace DalsaLor.Tests
{
    // The sync window from Main.storyboard, driven by the stand-in's commands, behind the licence window.
    public class SyncWindowTests : TestApp
    {
        /// <summary>
        /// Pulls a text field's quoted value out of the dump, allowing backslash-escaped characters
        /// inside the quotes. An unmatched group's Value is empty, so an absent field yields "".
        /// </summary>
        static string Field(string name) => Regex.Match(Cmd("dump"), $"textField {name} = \"((?:[^\"\\\\]|\\\\.)*)\"").Groups[1].Value;

        [Fact]
        public void SignInThenTheFirstSyncRunsTwiceAndLaterOpeningsSkipSignIn()
        {
            // A new random user name for each run.
            string user = "reader" + Guid.NewGuid().ToString("N");
            try
            {
                Open<SyncView>("SyncView");
                Assert.Contains("btnSync \"Sync\" hidden", Cmd("dump"));
                Cmd("type txtUsername " + user);
                Cmd("click btnLogin");
                // Signing in with only a username yields this message.
                Assert.Equal("Invalid username or password", Field("txtLoginState"));

                Cmd("type txtPassword secret");
                Cmd("click btnLogin");
                string clientId = Field("txtClientID");
                Assert.Matches("^ClientID: \\d{6}$", clientId);

                Cmd("click btnSync");
                var seen = new List<string>();
                // Polls every 20 ms for up to 60 s, running queued main-thread work so the status
                // field updates. Each distinct status is recorded in the order first seen, and the
                // loop stops at a status starting with "Client Changes" or at "Sync Failed".
                for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(60); Thread.Sleep(20))
                {
                    NSApplication.RunPendingMainThreadWork();
                    string status = Field("txtSyncStatus");
                    if (!seen.Contains(status)) seen.Add(status);
                    if (status.StartsWith("Client Changes") || status == "Sync Failed") break;
                }
                Assert.Equal("Starting Initial Sync.....", seen[0]);
                Assert.Contains("Initial Sync 1 out of 2 complete...", seen);
                // The doubled backslashes match a literal backslash followed by n, because the
                // dump shows the field's line breaks escaped.
                Assert.Matches("^Client Changes:  0\\\\nServer Changes: 0\\\\nTotal Time: ", seen[seen.Count - 1]);
                // Waits up to 50 times 100 ms for the Sync button to lose its disabled state.
                for (int i = 0; i < 50 && Cmd("dump").Contains("btnSync \"Sync\" disabled"); i++) Cmd("wait 100");
                Assert.Contains("btnSync \"Sync\"\n", Cmd("dump"));       // enabled again: another sync can start
                Cmd("close");

                Open<SyncView>("SyncView");
                Assert.Equal(clientId, Field("txtClientID"));
                Assert.Contains("btnLogin \"Sign In\" hidden", Cmd("dump"));
            }
            finally
            {
                // The sync timer and the open windows are static, so they are cleared even when an
                // assertion fails.
                SyncManager.Stop();
                foreach (var window in NSApplication.OpenWindows.ToArray()) window.Close();
            }
        }
    }
}
