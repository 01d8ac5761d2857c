/*
 * Activates a licence. The user enters a code, btnRegister sends it to a remote endpoint and, if a
 * date comes back, stores the code and the days remaining through DatabaseHelper and
 * RegistryHelper and closes the window. ValidateActivationCode posts the code as JSON through
 * sendJsonData, reads the response's message and expiry_date fields, sets blnValid and shows the
 * result in txtMessage. blnValid also controls closing: if the view disappears while it is false,
 * the application terminates.
 */
using CalroRo.Helpers;
using AppKit;
using System;
using Foundation;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net;
using System.IO;
namespace DalsaLor
{
    public partial class RegisterView : NSViewController
    {
        /// <summary>
        /// Set only by ValidateActivationCode and read when the view disappears.
        /// </summary>
        bool blnValid = false;

        public RegisterView(IntPtr handle) : base(handle)
        {
            blnValid = false;
        }
        /// <summary>
        /// Closing the window before a successful validation quits the whole application.
        /// </summary>
        public override void ViewWillDisappear()
        {
            base.ViewWillDisappear();

            if (blnValid == false)
                NSApplication.SharedApplication.Terminate(this);

        }
        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // Fills in the code last saved through RegistryHelper.SetRegisterCode.
            txtRegisterCode.StringValue = RegistryHelper.GetRegisterCode();
			DalsaLor.Helpers.ViewControls.ViewHelper.LockViewSize(this);
        }
        /// <summary>
        /// Returns the parsed expiry_date, or DateTime.MinValue when the request throws, the
        /// response is empty, has no "message", reports an error, or has an empty expiry. Days
        /// counts whole calendar days from today to the expiry: an expiry 10 days ahead gives 10
        /// and succeeds, while today or an earlier date gives 0 or less and fails.
        /// </summary>
        private DateTime ValidateActivationCode(string strActivationCode)
        {
            Dictionary<string, string> Activation_data = new Dictionary<string, string>();

            DateTime dtValidate = DateTime.MinValue;
            TimeSpan datediff;
            int Days = 0;

            string Registration_Message = "";

            try
            {
                Activation_data.Add("licence_key", strActivationCode);

                string response = sendJsonData(APIHelper.FormLegacyURL("check_valid_licencekey2"), Activation_data);

                if (response != "")
                {
                    // Values are read as strings; a nested object or array in the response makes
                    // deserialising throw, which the catch reports as failure.
                    var jsondict = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                    if (jsondict.ContainsKey("message"))
                    {
                        string strmessagevalue = jsondict["message"].ToString();

                        // A message containing "invalid" in any letter case counts as failure, and
                        // this test comes before the test for "success".
                        if (strmessagevalue == "error" || strmessagevalue.ToLower().Contains("invalid"))
                        {
                            blnValid = false;
                            Registration_Message = "Subscription failure! Please try again....";
                        }
                        else if (strmessagevalue == "success")
                        {
                            // If expiry_date is absent the indexer throws KeyNotFoundException,
                            // which ends in the catch below.
                            if (jsondict["expiry_date"].ToString() != "")
                            {
                                dtValidate = Convert.ToDateTime(jsondict["expiry_date"].ToString());
                                datediff = Convert.ToDateTime(dtValidate).Date - DateTime.Now.Date;
                                Days = Convert.ToInt32(datediff.Days);

                                blnValid = true;

                                if (Days > 0)
                                {                                
                                    Registration_Message = Days.ToString() + " days subscription successful";
                                    blnValid = true;
                                }
                                else
                                {
                                    blnValid = false;
                                    Registration_Message = "Subscription failure! Please try again...";
                                }
                            }
                            else
                            {
                                blnValid = false;
                                Registration_Message = "Subscription failure! Please try again...";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Registration_Message = "Subscription failure! Please try again....";
            }

            // The success alert is modal and blocks until OK is pressed; txtMessage is written
            // afterwards in either case.
            if (blnValid)
            {
                txtMessage.TextColor = NSColor.Green;
                NSAlert alert = new NSAlert()
                {
                    MessageText = "Registration Successful. License valid for " + Days + " days",
                    AlertStyle = NSAlertStyle.Informational
                };

                alert.AddButton("OK");
                alert.RunModal();
            }
            else
                txtMessage.TextColor = NSColor.Red;

            txtMessage.StringValue = Registration_Message;

            return dtValidate;
        }
        /// <summary>
        /// POSTs the dictionary as a JSON object and returns the response body. Lines are joined
        /// without separators, so line breaks are lost. Network and HTTP errors reach the caller as
        /// exceptions.
        /// </summary>
        private string sendJsonData(string strURL, Dictionary<string, string> json_value)
        {
            string responce = "";

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(strURL);

                request.ContentType = "application/json; charset=utf-8";
                request.Accept = "application/json, text/javascript, */*";

                request.Method = "POST";

                var json_data = JsonConvert.SerializeObject(json_value);

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(json_data);
                }

                var httpResponse = request.GetResponse();

                var dataStream = httpResponse.GetResponseStream();

                using (StreamReader reader = new StreamReader(dataStream))
                {
                    while (!reader.EndOfStream)
                    {
                        responce = responce + reader.ReadLine();
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
            return responce;
        }
        /// <summary>
        /// Saves only when a date came back. Days is worked out again the same way and stored
        /// encoded in the database and as plain strings in the registry. Closing the window then
        /// runs ViewWillDisappear, where blnValid decides whether the app keeps running.
        /// </summary>
        partial void btnRegister(NSObject sender)
        {
            DateTime dtValidate = ValidateActivationCode(txtRegisterCode.StringValue);

            if (dtValidate != DateTime.MinValue)
            {
                TimeSpan datediff = Convert.ToDateTime(dtValidate).Date - DateTime.Now.Date;
                int Days = Convert.ToInt32(datediff.Days);

                DatabaseHelper.Registration_Put(CryptoHelper.Encode(txtRegisterCode.StringValue), CryptoHelper.Encode(Days.ToString()));

                RegistryHelper.SetDaysRemainingRegValue(Days.ToString());
                RegistryHelper.SetLastAcccesedRegValue(DateTime.Now.ToString());
                RegistryHelper.SetDisplayMessageRegValue(Days.ToString());
                RegistryHelper.SetRegisterCode(txtRegisterCode.StringValue);

                View.Window.Close();

            }
        }
    }
}
