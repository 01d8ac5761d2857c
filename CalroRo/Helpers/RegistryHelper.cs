/*
 * Reads and writes per-user settings under a single registry key, each value passed through
 * CryptoHelper before storage and after reading. The value names split by role: Info1 holds the
 * last-accessed date, Info2 the days remaining, Info3 a display-message number and Info4 the
 * register code. Every per-user call goes through _baseKey, opened once in the static constructor.
 * Writes go through UpdateRegistryKey, which creates the key on first use. GetNewRegisterKey reads
 * the machine-wide hive instead. Most methods rethrow errors, but GetRegisterCode returns an empty
 * string.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Net.NetworkInformation;
using DalsaLor;
using DalsaLor.Models;
using DalsaLor.Repositories;

namespace CalroRo.Helpers
{
    public class RegistryHelper
    {
        static string str32bitRegistryPath = @"SOFTWARE\DalsaLor\ProInfo";
        static string str64bitRegistryPath = @"SOFTWARE\Wow6432Node\DalsaLor\ProInfo";
        /// <summary>
        /// The only path the per-user methods use, returned by GetRegistryPath.
        /// </summary>
        static string _regPath = @"SOFTWARE\DalsaLor\ProInfo";
        static RegistryKey _baseKey;

        /// <summary>
        /// Is64Bit always returns true, so the current-user hive is always opened in its 64-bit
        /// view.
        /// </summary>
        static RegistryHelper()
        {
            _baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                                    Is64Bit() ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        public static bool Is64Bit()
        {
            return true;
        }

        public static string GetRegistryPath()
        {
            return _regPath;
        }
        /// <summary>
        /// Opens the key writable and creates it when missing, so setters work before
        /// CreateRegistryKeys has run. It returns true on success and rethrows any error, so it
        /// never returns false.
        /// </summary>
        public static bool UpdateRegistryKey(string strRegistryKey, string strRegValue)
        {
            bool blnReturn = false;
            RegistryKey key = null;

            try
            {
                key = _baseKey.OpenSubKey(GetRegistryPath(), true);
                if (key is null)
                {
                    key = _baseKey.CreateSubKey(GetRegistryPath());
                    key.SetValue(strRegistryKey, strRegValue);
                }
                else
                {
                    key.SetValue(strRegistryKey, strRegValue);
                }
                blnReturn = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                key = null;
            }

            return blnReturn;
        }

        /// <summary>
        /// Returns 0 when the key or Info2 is missing, which a caller cannot tell apart from a
        /// stored zero; a decoded value that is not an integer throws.
        /// </summary>
        public static int GetRegDaysRemaining()
        {

            int intReturn = 0;
            RegistryKey key = null;

            try
            {
                key = _baseKey.OpenSubKey(GetRegistryPath());
                if (key != null && key.GetValue("Info2") != null)
                {
                    intReturn = Convert.ToInt32(CryptoHelper.Decode(key.GetValue("Info2").ToString()));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                key = null;
            }

            return intReturn;
        }

        /// <summary>
        /// Returns -1 when the key exists without Info3 but 0 when the key itself is missing, so
        /// the two cases give different results.
        /// </summary>
        public static int GetDisplayMessage()
        {
            int intReturn = 0;
            RegistryKey key = null;

            try
            {
                key = _baseKey.OpenSubKey(GetRegistryPath());
                if (key != null)
                {
                    if (key.GetValue("Info3") != null)
                    {
                        intReturn = Convert.ToInt32(CryptoHelper.Decode(key.GetValue("Info3").ToString()));
                    }
                    else
                    {
                        intReturn = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                key = null;
            }

            return intReturn;
        }

        public static void SetDisplayMessageRegValue(string strValue)
        {
            try
            {
                UpdateRegistryKey("Info3", CryptoHelper.Encode(strValue));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void SetRegisterCode(string strValue)
        {
            try
            {
                UpdateRegistryKey("Info4", CryptoHelper.Encode(strValue));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Any exception, including one from decoding, gives an empty string, the same as a missing
        /// key or value; LicenseHelper treats a blank result as no licence in the registry.
        /// </summary>
        public static string GetRegisterCode()
        {
            string strReturn = "";
            RegistryKey key = null;

            try
            {
                key = _baseKey.OpenSubKey(GetRegistryPath());
                if (key != null)
                {
                    if (key.GetValue("Info4") != null)
                    {
                        strReturn = CryptoHelper.Decode(key.GetValue("Info4").ToString());
                    }
                    else
                    {
                        strReturn = "";
                    }
                }
            }
            catch (Exception ex)
            {
                return "";
            }

            return strReturn;
        }

        /// <summary>
        /// DateTime.MinValue marks a missing key or Info1. The decoded text is parsed with
        /// Convert.ToDateTime in the current culture, the form LicenseHelper writes with
        /// DateTime.Now.ToString.
        /// </summary>
        public static DateTime GetLastAccessedDate()
        {

            DateTime _lastAccessedDate = DateTime.MinValue;
            RegistryKey key = null;

            try
            {
                key = _baseKey.OpenSubKey(GetRegistryPath());
                if (key != null && key.GetValue("Info1") != null)
                {
                    _lastAccessedDate = Convert.ToDateTime(CryptoHelper.Decode(key.GetValue("Info1").ToString()));
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                key = null;
            }

            return _lastAccessedDate;
        }

        public static void SetDaysRemainingRegValue(string strValue)
        {
            try
            {
                UpdateRegistryKey("Info2", CryptoHelper.Encode(strValue));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void SetLastAcccesedRegValue(string strValue)
        {
            try
            {
                UpdateRegistryKey("Info1", CryptoHelper.Encode(strValue));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// True when the key exists, whether or not it holds any values; FindInfoRegistryKeyExists
        /// also requires Info1.
        /// </summary>
        public static bool FindRegistryKeyExists()
        {
            bool blnValue = false;

            try
            {
                if (_baseKey.OpenSubKey(GetRegistryPath())!=null)
                {
                    blnValue = true; ;
                }
                else
                {
                    blnValue = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return blnValue;
        }

        /// <summary>
        /// Reads the machine-wide hive, trying the plain path first and then the Wow6432Node path,
        /// where a 32-bit writer's values appear in the 64-bit view. It returns the raw value
        /// without decoding, or null when neither path has NewRegisterKey.
        /// </summary>
        public static string GetNewRegisterKey()
        {
            RegistryKey keyLocalMachine = null;

            try
            {
                RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Is64Bit() ? RegistryView.Registry64 : RegistryView.Registry32);

                keyLocalMachine = localKey.OpenSubKey(_regPath);

                if (keyLocalMachine != null && keyLocalMachine.GetValue("NewRegisterKey") != null)
                {
                    return keyLocalMachine.GetValue("NewRegisterKey").ToString();
                }

                keyLocalMachine = localKey.OpenSubKey(str64bitRegistryPath);

                if (keyLocalMachine != null && keyLocalMachine.GetValue("NewRegisterKey") != null)
                {
                    return keyLocalMachine.GetValue("NewRegisterKey").ToString();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return null;
        }

        public static bool FindInfoRegistryKeyExists()
        {
            bool blnValue = false;
            RegistryKey key = null;

            try
            {
                key = _baseKey.OpenSubKey(GetRegistryPath());
                if (key != null)
                {
                    if (key.GetValue("Info1") != null)
                    {
                        blnValue = true;
                    }
                    else
                    {
                        blnValue = false;
                    }
                }
                else
                {
                    blnValue = false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return blnValue;
        }

        /// <summary>
        /// Creates the parent and then the per-user key; CreateSubKey opens an existing key rather
        /// than failing, so calling it again leaves existing values in place.
        /// </summary>
        public static void CreateRegistryKeys()
        {
            try
            {
                _baseKey.CreateSubKey(@"SOFTWARE\DalsaLor");
                _baseKey.CreateSubKey(@"SOFTWARE\DalsaLor\ProInfo");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
