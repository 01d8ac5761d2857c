/*
 * Drives first-time sign-in and manual database sync. ViewDidAppear shows the login panel or the
 * sync panel, depending on whether SyncHelper already has a sync set up. A successful login stores
 * the returned user id as the client id and marks the next sync as the first. BtnSync_Activated
 * runs SyncHelper.Sync on a background task and posts status text back to the main thread. A first
 * sync does two passes, with UpdateAllRows between them.
 */
using AppKit;
using Dotmim.Sync;
using Dotmim.Sync.Enumerations;
using Foundation;
using Newtonsoft.Json;
using DalsaLor.Helpers;
using System;
using System.Net;
using System.Threading.Tasks;


namespace DalsaLor
{
    public partial class SyncView : NSViewController
    {
        private SyncHelper _syncHelper;
        /// <summary>
        /// True only between a successful login and the first sync that finishes without errors; it
        /// decides whether SetupSync and the second pass run.
        /// </summary>
        private bool _firstSync = false;
        private string _clientId;

        public SyncView(IntPtr handle) : base(handle)
        {
            _syncHelper = new SyncHelper();    
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            // Handlers are removed before being added, so each button keeps a single handler even
            // when the view appears again.
            this.btnSync.Activated -= BtnSync_Activated;
            this.btnCancel.Activated -= BtnCancel_Activated;
            this.btnLogin.Activated -= BtnLogin_Activated;
            this.btnSync.Activated += BtnSync_Activated;
            this.btnCancel.Activated += BtnCancel_Activated;
            this.btnLogin.Activated += BtnLogin_Activated;

            if (_syncHelper.HasSyncSetup())
            {
                _firstSync = false;
                txtClientID.StringValue = "ClientID: " + _syncHelper.ClientId;
                _clientId = _syncHelper.ClientId;
                pnlLogin.Hidden = true;
            }
            else
            {
                pnlSync.Hidden = true;
            }
        }

        private void BtnLogin_Activated(object sender, EventArgs e)
        {
            btnLogin.Enabled = false;
            // Runs synchronously, so the window waits for the server reply; the button is disabled
            // first and is re-enabled only on failure.
            DalsaLorAuthenticateResponse loginDetails = Authenticate(txtUsername.StringValue, txtPassword.StringValue);
   
            // Anything other than the exact "success" message counts as failure, including the
            // "error" response that Authenticate builds when an exception is caught.
            if(loginDetails.message == "success")
            {
                string userId = loginDetails.user_id.ToString();
                _firstSync = true;
                _clientId = userId;
                txtClientID.StringValue = "ClientID: " + userId;

                this.pnlLogin.Hidden = true;
                this.pnlSync.Hidden = false;
            }
            else
            {
                txtLoginState.StringValue = loginDetails.message_title;
                btnLogin.Enabled = true;
            }
        }

        private void BtnCancel_Activated(object sender, EventArgs e)
        {

        }

        private async void BtnSync_Activated(object sender, EventArgs e)
        {
            if (_firstSync)
            {
                // Setup and auto sync start on the UI thread, before the background work begins.
                _syncHelper.SetupSync(_clientId);
                SyncManager.StartAutoSync();
            }
            btnSync.Enabled = false;
            txtSyncStatus.StringValue = _firstSync ? "Starting Initial Sync....." : "Syncing....";
            _ = Task.Run(async () =>
            {
                var result = (await _syncHelper.Sync());
                // A null result or any sync error skips both the second pass and the data reload.
                if (result != null && result.syncResult.TotalSyncErrors == 0)
                {
                    if (_firstSync)
                    {
                        _firstSync = false;
                        // InvokeOnMainThread waits for UpdateAllRows to finish before the second
                        // Sync starts.
                        txtSyncStatus.InvokeOnMainThread(() => {
                            _syncHelper.UpdateAllRows();
                            txtSyncStatus.StringValue = "Initial Sync 1 out of 2 complete...";
                        });
                        result = (await _syncHelper.Sync());
                    }
                    txtSyncStatus.BeginInvokeOnMainThread(() => {
                        // After a first sync this shows the outcome of the second pass.
                        txtSyncStatus.StringValue = result != null && result.syncResult.TotalSyncErrors == 0 ? result.ToString() : "Sync Failed";
                        DataStore.OnStartUp();
                        ViewController.TriggerRedraw();
                    });
                }
                else
                {
                    txtSyncStatus.BeginInvokeOnMainThread(() => {
                        txtSyncStatus.StringValue = "Sync Failed";
                    });
                }
            }).ContinueWith(t => txtSyncStatus.BeginInvokeOnMainThread(() => {
                // This continuation runs whatever the outcome, so the button is always enabled
                // again; an exception thrown inside the task only shows up here, as IsFaulted.
                if (t.IsFaulted) txtSyncStatus.StringValue = "Sync Failed";
                btnSync.Enabled = true;
            }));
        }

        private DalsaLorAuthenticateResponse Authenticate(string username, string password)
        {
            using (WebClient client = new WebClient())
            {
                var loginDetails = new
                {
                    username = username,
                    password = password
                };
                try
                {
                    // Uses the SyncPortalAddress app setting when it is present, otherwise a
                    // built-in address; the body is a JSON object with username and password.
                    string response = client.UploadString(System.Configuration.ConfigurationManager.AppSettings["SyncPortalAddress"] ?? "https://www.sampleportal.example/index.php/home/user_authenticate", JsonConvert.SerializeObject(loginDetails));
                    return JsonConvert.DeserializeObject<DalsaLorAuthenticateResponse>(response);
                }
                catch (Exception e)
                {
                    // Network, HTTP and JSON errors all come back as this same response.
                    return new DalsaLorAuthenticateResponse() { message = "error", message_title = "Server failed to authenticate" };
                }
            }
        }

        public class DalsaLorAuthenticateResponse
        {
            public string message { get; set; }
            public string message_title { get; set; }
            public int user_id { get; set; }
        }
    }
}
