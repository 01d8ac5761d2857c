/*
 * Keeps the stored licence in step between the local database, the registry and the licence
 * server. UpdateLicenseExpiryDate first copies a registry-only licence into the database. Then,
 * when a network is available, it asks the server for the expiry date and writes the derived days
 * remaining to the licence record, the registry and the database. UpdateRegistry goes the other
 * way, filling the registry from the database when its last-accessed value is missing. Both log
 * errors instead of throwing.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using DalsaLor.Models;
using DalsaLor.Repositories;


namespace CalroRo.Helpers
{
    public class LicenseHelper
    {
        private static readonly ILog Logger = log4net.LogManager.GetLogger(typeof(LicenseHelper));
        public static void UpdateLicenseExpiryDate()
        {
            try
            {
                Registration licence = RegistrationRepository.GetInstance().Registrations().FirstOrDefault();
                // GetRegisterCode is read up to three times here; the code and days remaining are
                // encoded before being stored, and the registration is reloaded so the rest of the
                // method works on the database copy.
                if (licence == null && !String.IsNullOrWhiteSpace(RegistryHelper.GetRegisterCode()))
                {
                    Logger.Debug("UpdateLicenseExpiryDate() - No license found in DB, but license found in registry");
                    DatabaseHelper.Registration_Put(CryptoHelper.Encode(RegistryHelper.GetRegisterCode()), CryptoHelper.Encode(RegistryHelper.GetRegDaysRemaining().ToString()));
                    licence = RegistrationRepository.GetInstance().Registrations().FirstOrDefault();
                } else if (licence == null && String.IsNullOrWhiteSpace(RegistryHelper.GetRegisterCode()))
                {
                    Logger.Debug("UpdateLicenseExpiryDate() - No license found in DB or Registry");
                }

                if (licence != null && NetworkInterface.GetIsNetworkAvailable())
                {

                    Dictionary<string, string> args = new Dictionary<string, string>()
                    {
                        { "licence_key", licence.DecodedKey }
                    };

                    try
                    {
                        Dictionary<string, string> secondCall = (Dictionary<string, string>)APIHelper.Call(APIHelper.FormURL("verify-licence"), args);

                        if (secondCall.ContainsKey("expiry_date"))
                        {
                            // Counts whole days between the expiry date and today, ignoring times:
                            // an expiry ten days ahead gives 10, and yesterday gives -1.
                            int _intDaysRemaining = Convert.ToInt32((Convert.ToDateTime(secondCall["expiry_date"]).Date - DateTime.Now.Date).Days);
                            licence.EncodeDaysRemaining(_intDaysRemaining);
                            RegistryHelper.SetDaysRemainingRegValue(_intDaysRemaining.ToString());
                            RegistrationRepository.GetInstance().UpdateRegistration(licence);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed server call is only logged, so the stored days remaining stay
                        // as they were.
                        Logger.Error("UpdateLicenseExpiryDate api() - Error: " + ex.Message, ex);

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateLicenseExpiryDate() - Error: " + ex.Message, ex);
            }
        }

        public static bool UpdateRegistry()
        {
            try
            {
                int myIntDaysRemaining = 0;
                DataSet ds = DatabaseHelper.Registration_Get();
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Rows are copied only when the registry has no last-accessed value. With
                    // several rows the last one's days remaining wins, and true is returned
                    // whenever any row exists, even if nothing was written.
                    if (!RegistryHelper.FindInfoRegistryKeyExists())
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            myIntDaysRemaining = Convert.ToInt32(CryptoHelper.Decode(dr["DaysRemaining"].ToString()));
                            RegistryHelper.SetDaysRemainingRegValue(myIntDaysRemaining.ToString());
                            RegistryHelper.SetLastAcccesedRegValue(DateTime.Now.ToString());
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("UpdateRegistry() - Error: " + ex.Message, ex);
            }
            return false;
        }
    }
}
