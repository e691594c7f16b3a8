/*
 * Decides whether the software may run on this machine by checking a locally stored key file
 * against the machine's serial number, system UUID and processor id. When the file is missing or
 * must be renewed, it falls back to an online activation server. Key files and every posted form
 * value are DES-encrypted Base64 text. A decrypted key is a comma-separated record of 14 or 15
 * fields, which VerifyGActivateKey unpacks into the public fields and scores as an integer status
 * code. A marker block in RalreLor.dll or RalreLor.debug beside the executable switches
 * construction into a subscription flow or an offline-key flow.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Web;
using System.Collections.Specialized;
using System.Management;
using Microsoft.Win32;
using System.IO;
using System.Security.Cryptography;
using System.Globalization;

namespace LorviVel
{
    /// <summary>
    /// Instances are not independent: constructors and several public methods overwrite the static
    /// key path, so the path last set by any instance is the one every later call reads and writes.
    /// Most methods report through public string fields plus an integer code.
    /// DateTimeDateCalibration, CheckNewPrivobexSoftware, ErollDeviceIntoOrder and
    /// ConnectToPrivobexActivationServer catch nothing, so their network errors reach the caller.
    /// </summary>
    public class SoftwareActivate
    {
        /// <summary>
        /// Base URL for every server call. Endpoint names such as EchoV103 are appended directly,
        /// so the value needs a trailing slash. When the APIDomain environment variable is set, it
        /// replaces the built-in default.
        /// </summary>
        private string APIDomain= Environment.GetEnvironmentVariable("APIDomain") ?? "https://license-server.example/";
        /// <summary>
        /// Machine identifiers sent in each activation request and compared with fields 0, 1 and 2
        /// of a decrypted key record. They are filled by GetSN (or a serial passed by the caller),
        /// GetUUID and GetCPUID.
        /// </summary>
        private string SN = "";
        private string UUID = "";
        private string CPUID = "";
        /// <summary>
        /// Posted only by ConnectToPrivobexActivationServer. Only the four-argument constructor
        /// sets it; otherwise an empty value is sent.
        /// </summary>
        private string OccupiedMinutes = "";
        /// <summary>
        /// Filled from entry 5 of the marker block with every "GSW" removed. It is posted as both
        /// PoNumber and PrivobexOrderNumber to the subscription and enrollment endpoints.
        /// </summary>
        public string PrivobexOrderNumber = "";
        public string PrivobexSoftWareName = "";
        /// <summary>
        /// When empty, any activation key in the file is accepted. When set, it must equal field 3
        /// of the record or verification returns 4. It is also posted as SWKey.
        /// </summary>
        public string PrivobexSoftwareKey = "";
        /// <summary>
        /// Text explaining the most recent local verification outcome. It is set by the Verify and
        /// Query methods, not by the server calls.
        /// </summary>
        public string PrivobexActivateDesc = "";
        /// <summary>
        /// Raw, undecoded response body of the last activation, subscription or enrollment request.
        /// </summary>
        public string PrivobexServerDesc = "";
        /// <summary>
        /// Field 6 of a verified record, or entry 3 of the marker block. The value "S" there is
        /// what selects the subscription flow.
        /// </summary>
        public string PrivobexLicenseType= "";
        public string PrivobexTrialDays = "";
        /// <summary>
        /// Mirror of the static key path for callers to read. Methods copy GActivateKeyPath into it
        /// before touching the file.
        /// </summary>
        public string GKeyPath = "";
        /// <summary>
        /// Encrypted record text last written by RewriteGKeyFile.
        /// </summary>
        public string GKeyInfo = "";
        /// <summary>
        /// Relative paths here and in PrivobexLog resolve against the process's current directory,
        /// not the executable's folder used for SerialNumber.inf and RalreLor.dll. Because this is
        /// static, one assignment from any instance redirects every later read and write, including
        /// those in the static GenerateKeyFile.
        /// </summary>
        private static string GActivateKeyPath = @".\GWAKey";
        /// <summary>
        /// Holds whatever key text was last read from disk or last built for writing, shared by all
        /// instances.
        /// </summary>
        private static string GActivateKey;
        /// <summary>
        /// Activation key from field 3. It is set once the serial, name, expiry and clock checks
        /// pass, even if it then fails to match PrivobexSoftwareKey.
        /// </summary>
        public string GKey_ActiveKey = "";
        /// <summary>
        /// Local-time display strings filled by VerifyGActivateKey from the record's date fields.
        /// Which of them are set depends on the record length, as shown in that method.
        /// </summary>
        public string GKey_AvaiableDate = "";
        public string GKey_ExpiredDate = "";
        public string GKey_ActivateDate = "";
        public string SoftwareUpdateToDateVersion = "";
        public string SoftwareReleaseNote = "";
        public string SoftwareDownloadTool = "";
        /// <summary>
        /// Raw response from the Update endpoint, stored by CheckNewPrivobexSoftware.
        /// </summary>
        public string PrivobexServerSWVer = "";
        /// <summary>
        /// Fields 8 and 9 of the record. DepolyPrivobexOFFlineKey writes them back into offline
        /// keys.
        /// </summary>
        public string AdditionalOfficialKey = "";
        public string AdditionalTrialKey = "";
        /// <summary>
        /// "Y" or "N". Reloaded from fields 10 and 11 whenever a record is verified, and forced to
        /// fixed values by each online activation request, so a value set by an accept* call lasts
        /// only until one of those runs.
        /// </summary>
        public string SLA = "N";
        public string EULA = "N";
        /// <summary>
        /// Field 12 of the record, posted as PoNumber by the EchoV103 requests. A PO activation
        /// therefore needs it set before ActivatePrivobexSoftware_withPO.
        /// </summary>
        public string OrderNumber = "";
        /// <summary>
        /// Last field of the record: a DateTime.ToBinary value as decimal text, stamped with UTC
        /// now each time RewriteGKeyFile saves the record. VerifyLastCertificationDate compares the
        /// clock against it.
        /// </summary>
        public string sLastCertificationDate = "";
        /// <summary>
        /// Serial from field 0, set only by VerifyGActivateKeyWithOutSN, so callers can inspect it
        /// without it deciding the result.
        /// </summary>
        public string sSNCertification = "";
        /// <summary>
        /// Comma entries of the marker block, and entry 1 of it. A record whose field 7 equals this
        /// name passes the name check just as the instance's own software name does. Null until
        /// PrivobexSubscriptionSupport parses a block.
        /// </summary>
        private string[] SubscriptionContent;
        private string SubscriptionSoftWareName;
        /// <summary>
        /// Log file, appended to by GSALog only while a file named log exists in the current
        /// directory.
        /// </summary>
        private string PrivobexLog = ".\\GSA_Log.txt";
        /// <summary>
        /// Outcome of the subscription flow. It holds a VerifyGActivateKey or server code, 1 for a
        /// valid key used while the server host is unreachable, or -25 for no key file.
        /// ActivatePrivobexSoftware returns it unchanged.
        /// </summary>
        public int iSubscriptionStatus;
        public int iSubscriptionTotalDevoce;
        public int iSubscriptionEnrollDevoce;
        /// <summary>
        /// Collects the machine identifiers only. No software name is set and no key file is read
        /// or written, so callers must set fields and call the activate or query methods
        /// themselves.
        /// </summary>
        public SoftwareActivate()
        {
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Main entry point. It stores the name, points the shared static key path at the given
        /// file, collects identifiers and then runs ProcessGKey. That may contact the server,
        /// enroll the device or write an offline key during construction, and network exceptions
        /// from it escape the constructor.
        /// </summary>
        public SoftwareActivate(string sPrivobexSoftWareName, string GKeyPath)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            GActivateKeyPath = GKeyPath;
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            GKeyPath = GActivateKeyPath;
            // When the log marker file switches logging on, the previous log is removed so it
            // holds only this run's messages.
            if (File.Exists(".\\log") && File.Exists(PrivobexLog))
            {
                File.Delete(PrivobexLog);
            }
            // The outcome for subscription builds is left in iSubscriptionStatus, which
            // ActivatePrivobexSoftware later returns.
            ProcessGKey(GKeyPath);
        }

        /// <summary>
        /// Same as the two-argument form, but uses the caller's serial instead of SerialNumber.inf
        /// or the BIOS, and does not clear the log.
        /// </summary>
        public SoftwareActivate(string sPrivobexSoftWareName, string GKeyPath,string SerialNumber)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            GActivateKeyPath = GKeyPath;
            SN = SerialNumber;
            UUID = GetUUID();
            CPUID = GetCPUID();
            GKeyPath = GActivateKeyPath;
            ProcessGKey(GKeyPath);
        }

        /// <summary>
        /// Also stores the occupied-minutes value that ConnectToPrivobexActivationServer posts to
        /// the subscription server.
        /// </summary>
        public SoftwareActivate(string sPrivobexSoftWareName, string GKeyPath, string SerialNumber, string sOccupiedMinutes)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            GActivateKeyPath = GKeyPath;
            SN = SerialNumber;
            UUID = GetUUID();
            CPUID = GetCPUID();
            OccupiedMinutes = sOccupiedMinutes;
            GKeyPath = GActivateKeyPath;
            ProcessGKey(GKeyPath);
        }

        /// <summary>
        /// Records acceptance locally and refreshes the identifiers; no request is sent. SLA is
        /// overwritten from the key file by VerifyGActivateKey and set by every online activation
        /// builder.
        /// </summary>
        public void acceptSLA()
        {
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            SLA = "Y";
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Overload that also sets the software name and redirects the shared key path before
        /// recording acceptance.
        /// </summary>
        public void acceptSLA(string sPrivobexSoftWareName, string GKeyPath)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            GActivateKeyPath = GKeyPath;
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            SLA = "Y";
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Same body as acceptSLA. It does not set OrderNumber, which the PO request sends as
        /// PoNumber.
        /// </summary>
        public void acceptPoNumberSLA()
        {
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            SLA = "Y";
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Name and key-path overload with the same steps as acceptSLA(string, string).
        /// </summary>
        public void acceptPoNumberSLA(string sPrivobexSoftWareName, string GKeyPath)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            GActivateKeyPath = GKeyPath;
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            SLA = "Y";
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Sets the EULA flag to "Y" after refreshing identifiers. Like SLA, it is reloaded from
        /// the key file or reset by the online request builders.
        /// </summary>
        public void acceptEULA()
        {
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            EULA = "Y";
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Name and key-path overload of acceptEULA. The path change is shared by every instance.
        /// </summary>
        public void acceptEULA(string sPrivobexSoftWareName, string GKeyPath)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            GActivateKeyPath = GKeyPath;
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
            EULA = "Y";
            GKeyPath = GActivateKeyPath;
        }

        /// <summary>
        /// Guards against a clock turned back since the record was last saved: now plus five
        /// minutes must not be earlier than the stored stamp. With a stamp of 12:00 UTC, a clock at
        /// 11:57 gives 12:02 and passes; a clock at 11:50 gives 11:55 and fails. An empty or
        /// non-numeric stamp throws FormatException, which is caught and yields false, so
        /// VerifyGActivateKey reports 2.
        /// </summary>
        public bool VerifyLastCertificationDate()
        {
            try
            {
                // The five-minute allowance lets a clock up to five minutes behind the stored
                // stamp still pass.
                DateTime DateTimeNow = DateTime.UtcNow.AddMinutes(5);
                DateTime LastCertificationDate = DateTime.FromBinary(Convert.ToInt64(sLastCertificationDate));
                TimeSpan DateTimeDifferent= new TimeSpan(DateTimeNow.Ticks - LastCertificationDate.Ticks);
                // Equal times fall through to the final else and also count as valid.
                if (DateTime.Compare(DateTimeNow, LastCertificationDate) > 0)
                {
                    return true;
                }
                else if (DateTime.Compare(DateTimeNow, LastCertificationDate) < 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (SystemException ex)
            {
                Console.WriteLine(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// Posts the local time as an encrypted ToBinary value to DateCalibration and returns the
        /// reply parsed as a 64-bit integer. Nothing is caught: network failures raise
        /// WebException, and an empty or non-numeric reply raises FormatException to the caller.
        /// </summary>
        public Int64 DateTimeDateCalibration()
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(APIDomain + "DateCalibration");
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // The collection from HttpUtility.ParseQueryString(String.Empty) URL-encodes its
            // values in ToString, so Base64 characters such as '+', '/' and '=' arrive intact in
            // the form body. Every request builder below relies on this.
            NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
            // DateTime.Now is local time, so the value sent carries the local kind, not UTC.
            outgoingQueryString.Add("LocalUCT", EcodeString((DateTime.Now).ToBinary().ToString()));
            Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(requestData, 0, requestData.Length);
            }
            String TargetString = "";
            using (WebResponse response = request.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    TargetString = sr.ReadToEnd();
                }
            }
            return Convert.ToInt64(TargetString);
        }

        /// <summary>
        /// Name-only constructor. Identifiers are collected, but ProcessGKey is not run and the key
        /// path keeps its current shared value.
        /// </summary>
        public SoftwareActivate(string sPrivobexSoftWareName)
        {
            PrivobexSoftWareName = sPrivobexSoftWareName;
            SN = GetSN();
            UUID = GetUUID();
            CPUID = GetCPUID();
        }

        /// <summary>
        /// Sends the encrypted software name to Update and stores the raw reply in
        /// PrivobexServerSWVer. The method returns false whenever it returns, so callers read the
        /// field instead. Request errors propagate.
        /// </summary>
        public bool CheckNewPrivobexSoftware()
        {
            var req = (HttpWebRequest)WebRequest.Create(APIDomain+"Update");
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
            outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
            Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
            using (Stream requestStream = req.GetRequestStream())
            {
                requestStream.Write(requestData, 0, requestData.Length);
            }
            String TargetString = "";
            using (WebResponse response = req.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    TargetString = sr.ReadToEnd();
                }
            }
            PrivobexServerSWVer = TargetString;
            return false;
        }

        /// <summary>
        /// Subscription builds return the status ProcessGKey left, or 0 if it never ran. Otherwise
        /// the local key is checked; an expired key (5) is deleted, so the repeated check finds no
        /// file and activates online. The check is repeated for every code including 0, so a valid
        /// key is read, verified and rewritten twice.
        /// </summary>
        public int ActivatePrivobexSoftware()//V1.16
        {
                // This re-reads the marker block, which also refreshes SubscriptionSoftWareName,
                // PrivobexLicenseType and PrivobexOrderNumber.
                if (PrivobexSubscriptionSupport(PrivobexSoftWareName, SN))
                {
                    return iSubscriptionStatus;
                }
            int iActivateResult = CheckGKeyActivate();
            if (iActivateResult != 0)
                {
                    // Example: a file past its date returns 5 and is removed. The second
                    // CheckGKeyActivate then finds no file and returns whatever the online
                    // activation reports.
                    if (iActivateResult == 5) // Expired!!
                    {
                        DeleteGKey();
                    }
                    return CheckGKeyActivate();
                }
            else
            {
                return CheckGKeyActivate();
            }
        }


        /// <summary>
        /// Same expire, delete and recheck sequence as ActivatePrivobexSoftware, but without the
        /// subscription check. A missing file leads to the SLA activation request.
        /// </summary>
        public int ActivatePrivobexSoftware_withSLA()
        {
            int iActivateResult = CheckGKeyActivate_withSLA();
            if (iActivateResult != 0)
            {
                if (iActivateResult == 5) // Expired!!
                {
                    DeleteGKey();
                }
                return CheckGKeyActivate_withSLA();
            }
            else
            {
                return CheckGKeyActivate_withSLA();
            }
        }

        /// <summary>
        /// Ignores any local key file and always asks the server, sending OrderNumber as the PO
        /// number.
        /// </summary>
        public int ActivatePrivobexSoftware_withPO()
        {
            return ActivateOnLine_withPO();
        }

        /// <summary>
        /// EULA variant of the expire, delete and recheck sequence. A missing file triggers the
        /// EULA activation request.
        /// </summary>
        public int ActivatePrivobexSoftware_withEULA()
        {
            int iActivateResult = CheckGKeyActivate_withEULA();
            if (iActivateResult != 0)
            {
                if (iActivateResult == 5) // Expired!!
                {
                    DeleteGKey();
                }
                return CheckGKeyActivate_withEULA();
            }
            else
            {
                return CheckGKeyActivate_withEULA();
            }
        }

        /// <summary>
        /// Local-only check that never contacts the server. A file that fails to decrypt becomes an
        /// empty string, which splits into one element, so the result is 9. A successful check
        /// still rewrites the file with a fresh timestamp.
        /// </summary>
        public int QueryGKeyInfo()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                return VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
            }
            else
            {
                PrivobexActivateDesc = "No GKey file!";
                // The online request methods also return -25, there meaning the reachability probe
                // failed.
                return -25; //No GKey File
            }
        }

        /// <summary>
        /// Like QueryGKeyInfo, but accepts only 14-field records. The result depends on name,
        /// dates, clock and key rather than on the machine identifiers.
        /// </summary>
        public int QueryGKeyInfoWithOutSN()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                return VerifyGActivateKeyWithOutSN(DecryptContent64(GActivateKey).Split(','));
            }
            else
            {
                PrivobexActivateDesc = "No GKey file!";
                return -25; //No GKey File
            }
        }

        /// <summary>
        /// Points the shared static path at GKeyPath first, so later calls from any instance use
        /// this file too.
        /// </summary>
        public int QueryGKeyInfo(string GKeyPath)
        {
            GActivateKeyPath = GKeyPath;
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                return VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
            }
            else
            {
                PrivobexActivateDesc = "No GKey file!";
                return -25; //No GKey File
            }
        }

        /// <summary>
        /// Returns true when no file remains afterwards, including when none existed. File.Delete
        /// failures such as access denied throw rather than returning false.
        /// </summary>
        public bool DeleteGKey()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                File.Delete(GActivateKeyPath);
            }
            if (File.Exists(GActivateKeyPath))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Redirects the shared path to GKeyPath before deleting.
        /// </summary>
        public bool DeleteGKey(string GKeyPath)
        {
            GActivateKeyPath = GKeyPath;
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                File.Delete(GActivateKeyPath);
            }
            if (File.Exists(GActivateKeyPath))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Local key check with online fallback. The switch returns each code unchanged, so with a
        /// file present the result is exactly the VerifyGActivateKey code. Only a missing file
        /// leads to ActivateOnLine.
        /// </summary>
        private int CheckGKeyActivate()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                int iVerifyGActivateKey = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                switch (iVerifyGActivateKey)
                {
                    case 0:
                        return iVerifyGActivateKey;
                    case 4:
                        return iVerifyGActivateKey;
                    case 5:
                        return iVerifyGActivateKey;
                    case 6:
                        return iVerifyGActivateKey;
                    case 7:
                        return iVerifyGActivateKey;
                    case 8:
                        return iVerifyGActivateKey;
                    case 9:
                        return iVerifyGActivateKey;
                    default:
                        return iVerifyGActivateKey;
                }

            }
            else
            {
                return ActivateOnLine();
            }
        }

        /// <summary>
        /// Same local check with no fallback: a missing file yields -31 and nothing is sent.
        /// </summary>
        private int CheckGKeyActivateNoActivateOnLine()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                int iVerifyGActivateKey = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                switch (iVerifyGActivateKey)
                {
                    case 0:
                        return iVerifyGActivateKey;
                    case 4:
                        return iVerifyGActivateKey;
                    case 5:
                        return iVerifyGActivateKey;
                    case 6:
                        return iVerifyGActivateKey;
                    case 7:
                        return iVerifyGActivateKey;
                    case 8:
                        return iVerifyGActivateKey;
                    case 9:
                        return iVerifyGActivateKey;
                    default:
                        return iVerifyGActivateKey;
                }

            }
            else
            {
                return -31;
            }
        }

        /// <summary>
        /// Local check whose missing-file fallback is the SLA activation request.
        /// </summary>
        private int CheckGKeyActivate_withSLA()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                int iVerifyGActivateKey = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                switch (iVerifyGActivateKey)
                {
                    case 0:
                        return iVerifyGActivateKey;
                    case 4:
                        return iVerifyGActivateKey;
                    case 5:
                        return iVerifyGActivateKey;
                    case 6:
                        return iVerifyGActivateKey;
                    case 7:
                        return iVerifyGActivateKey;
                    case 8:
                        return iVerifyGActivateKey;
                    case 9:
                        return iVerifyGActivateKey;
                    default:
                        return iVerifyGActivateKey;
                }
            }
            else
            {
                return ActivateOnLine_withSLA();
            }
        }

        /// <summary>
        /// Refreshes the mirrored path and goes straight online without consulting the file.
        /// </summary>
        private int CheckGKeyActivate_withPO()
        {
            GKeyPath = GActivateKeyPath;
                return ActivateOnLine_withPO();
        }

        /// <summary>
        /// Local check whose missing-file fallback is the EULA activation request.
        /// </summary>
        private int CheckGKeyActivate_withEULA()
        {
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                int iVerifyGActivateKey = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                switch (iVerifyGActivateKey)
                {
                    case 0:
                        return iVerifyGActivateKey;
                    case 4:
                        return iVerifyGActivateKey;
                    case 5:
                        return iVerifyGActivateKey;
                    case 6:
                        return iVerifyGActivateKey;
                    case 7:
                        return iVerifyGActivateKey;
                    case 8:
                        return iVerifyGActivateKey;
                    case 9:
                        return iVerifyGActivateKey;
                    default:
                        return iVerifyGActivateKey;
                }
            }
            else
            {
                return ActivateOnLine_withEULA();
            }
        }

        /// <summary>
        /// Sets the shared path from the argument, then behaves like the parameterless
        /// CheckGKeyActivate.
        /// </summary>
        private int CheckGKeyActivate(string GKeyPath)
        {
            GActivateKeyPath = GKeyPath;
            GKeyPath = GActivateKeyPath;
            if (File.Exists(GActivateKeyPath))
            {
                GActivateKey = File.ReadAllText(GActivateKeyPath);
                int iVerifyGActivateKey = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                switch (iVerifyGActivateKey)
                {
                    case 0:
                        return iVerifyGActivateKey;
                    case 4:
                        return iVerifyGActivateKey;
                    case 5:
                        return iVerifyGActivateKey;
                    case 6:
                        return iVerifyGActivateKey;
                    case 7:
                        return iVerifyGActivateKey;
                    case 8:
                        return iVerifyGActivateKey;
                    case 9:
                        return iVerifyGActivateKey;
                    default:
                        return iVerifyGActivateKey;
                }
            }
            else
            {
                return ActivateOnLine();
            }
        }

        /// <summary>
        /// Each ActivateOnLine wrapper forwards to the CheckPrivobexActivateAPI request builder
        /// with the same suffix.
        /// </summary>
        private int ActivateOnLine()//V1.16
        {
            return CheckPrivobexActivateAPI();
        }
        private int ActivateOnLine_withSLA()//V1.16
        {
            return CheckPrivobexActivateAPI_withSLA();
        }

        private int ActivateOnLine_withPO()//V1.16
        {
            return CheckPrivobexActivateAPI_withPO();
        }

        private int ActivateOnLine_withEULA()//V1.16
        {
            return CheckPrivobexActivateAPI_withEULA();
        }

        /// <summary>
        /// PO activation request. A reachability probe comes first; if it fails the code is -25 and
        /// nothing is posted. Otherwise every form value is DES-encrypted and posted to EchoV103,
        /// and the reply is mapped to a result code. Any SystemException along the way, including
        /// WebException and a malformed Activate line, becomes -24.
        /// </summary>
        private int CheckPrivobexActivateAPI_withPO() // report Activate code
        {

            if (!CheckForInternetConnection())
            {
                return -25;
            }
            try
            {
                String PostType = "EchoV103"; //V1.15 Trial & Official
                String PostString = APIDomain + PostType;
                // These assignments overwrite whatever an earlier accept* call or key file set,
                // and they stay in the public fields after the call.
                SLA = "Y";
                EULA = "N";
                var req = (HttpWebRequest)WebRequest.Create(PostString);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
                // The Action value tells the shared EchoV103 endpoint which kind of activation is
                // requested.
                outgoingQueryString.Add("Action", EcodeString("ActivateWithPO"));
                outgoingQueryString.Add("SN", EcodeString(SN));
                outgoingQueryString.Add("UUID", EcodeString(UUID));
                outgoingQueryString.Add("CPUID", EcodeString(CPUID));
                outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
                outgoingQueryString.Add("SWKey", EcodeString(PrivobexSoftwareKey));
                outgoingQueryString.Add("TrialDays", EcodeString(PrivobexTrialDays));
                outgoingQueryString.Add("SLA", EcodeString(SLA));
                outgoingQueryString.Add("EULA", EcodeString(EULA));
                outgoingQueryString.Add("PoNumber", EcodeString(OrderNumber));
                Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
                GSALog("[CheckPrivobexActivateAPI_withPO] Post Data to " + PostString);
                using (Stream requestStream = req.GetRequestStream())
                {
                    requestStream.Write(requestData, 0, requestData.Length);
                    
                }
                String TargetString = "";
                using (WebResponse response = req.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        TargetString = sr.ReadToEnd();
                        // The log gets the reply with each "->" turned into a line break;
                        // PrivobexServerDesc keeps the original text.
                        GSALog("[CheckPrivobexActivateAPI_withPO] => Server Rresponse : ");
                        GSALog(TargetString.Replace("->", Environment.NewLine));
                    }
                }
                PrivobexServerDesc = TargetString;

                // The reply is split on Environment.NewLine, so its Activate and GSWC entries must
                // be separated by exactly that sequence.
                switch (VerifyServerDesc(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None)))
                {
                    // Codes 0, 20, 21, 23, 24 and 25 carry a key: the GSWC entry is saved as the
                    // new key file before returning. Server code 23 is reported as 5, the same
                    // code a local expired key gives.
                    case 0:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 0;
                    case 20:
                       GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 20;
                    case 21:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 21;
                    case 23:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 5;
                    case 24:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 24;
                    case 25:
                        GenerateKeyFile(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                        return 25;
                    // Codes 26 to 29, -21 and -22 leave the existing file untouched and are passed
                    // through.
                    case 26:
                        return 26; // Except Serial Number or Activation Key 
                    case 27:
                        return 27; // Activation Key : Except UUID or CPUID 
                    case 28:
                        return 28; // Activation Key : Over default number of units  or need to Create SW Activate ProductVersionID
                    case 29:
                        return 29; // Activation Key : PO Number ERROR 
                    case -21:
                        return -21; // Except other Key
                    case -22:
                        return -22;
                    // Any other value, including -1 when the reply has no Activate entry, becomes
                    // -23.
                    default:
                        return -23; // Unknow Problem
                }
            }
            catch (SystemException)
            {
                return -24; //Internet cloud not reach
            }
        }

        /// <summary>
        /// SLA activation. The request and code mapping match the PO variant apart from the Action
        /// value, with SLA sent as "Y" and EULA as "N".
        /// </summary>
        private int CheckPrivobexActivateAPI_withSLA() // report Activate code
        {

            if (!CheckForInternetConnection())
            {
                return -25;
            }
            try
            {
                String PostType = "EchoV103"; //V1.15 Trial & Official
                String PostString = APIDomain + PostType;
                SLA = "Y";
                EULA = "N";
                var req = (HttpWebRequest)WebRequest.Create(PostString);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
                outgoingQueryString.Add("Action", EcodeString("ActivateWithSLA"));
                outgoingQueryString.Add("SN", EcodeString(SN));
                outgoingQueryString.Add("UUID", EcodeString(UUID));
                outgoingQueryString.Add("CPUID", EcodeString(CPUID));
                outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
                outgoingQueryString.Add("SWKey", EcodeString(PrivobexSoftwareKey));
                outgoingQueryString.Add("TrialDays", EcodeString(PrivobexTrialDays));
                outgoingQueryString.Add("SLA", EcodeString(SLA));
                outgoingQueryString.Add("EULA", EcodeString(EULA));
                outgoingQueryString.Add("PoNumber", EcodeString(OrderNumber));
                Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
                GSALog("[CheckPrivobexActivateAPI_withSLA] Post Data to " + PostString);
                using (Stream requestStream = req.GetRequestStream())
                {
                    requestStream.Write(requestData, 0, requestData.Length);

                }
                String TargetString = "";
                using (WebResponse response = req.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        TargetString = sr.ReadToEnd();
                        GSALog("[CheckPrivobexActivateAPI_withSLA] => Server Rresponse : ");
                        GSALog(TargetString.Replace("->", Environment.NewLine));
                    }
                }
                PrivobexServerDesc = TargetString;

                switch (VerifyServerDesc(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None)))
                {
                    case 0:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 0;
                    case 20:
                       GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 20;
                    case 21:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 21;
                    case 23:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 5;
                    case 24:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 24;
                    case 25:
                        GenerateKeyFile(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                        return 25;
                    case 26:
                        return 26; // Except Serial Number or Activation Key 
                    case 27:
                        return 27; // Activation Key : Except UUID or CPUID 
                    case 28:
                        return 28; // Activation Key : Over default number of units  or need to Create SW Activate ProductVersionID
                    case 29:
                        return 29; // Activation Key : PO Number ERROR 
                    case -21:
                        return -21; // Except other Key
                    case -22:
                        return -22;
                    default:
                        return -23; // Unknow Problem
                }
            }
            catch (SystemException)
            {
                return -24; //Internet cloud not reach
            }
        }

        /// <summary>
        /// EULA activation, with the same request and code mapping and the flags reversed: SLA "N",
        /// EULA "Y".
        /// </summary>
        private int CheckPrivobexActivateAPI_withEULA() // report Activate code
        {

            if (!CheckForInternetConnection())
            {
                return -25;
            }
            try
            {
                String PostType = "EchoV103"; //V1.15 Trial & Official
                String PostString = APIDomain + PostType;
                SLA = "N";
                EULA = "Y";
                var req = (HttpWebRequest)WebRequest.Create(PostString);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
                outgoingQueryString.Add("Action", EcodeString("ActivateWithEULA"));
                outgoingQueryString.Add("SN", EcodeString(SN));
                outgoingQueryString.Add("UUID", EcodeString(UUID));
                outgoingQueryString.Add("CPUID", EcodeString(CPUID));
                outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
                outgoingQueryString.Add("SWKey", EcodeString(PrivobexSoftwareKey));
                outgoingQueryString.Add("TrialDays", EcodeString(PrivobexTrialDays));
                outgoingQueryString.Add("SLA", EcodeString(SLA));
                outgoingQueryString.Add("EULA", EcodeString(EULA));
                outgoingQueryString.Add("PoNumber", EcodeString(OrderNumber));
                Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
                GSALog("[CheckPrivobexActivateAPI_withEULA] Post Data to " + PostString);
                using (Stream requestStream = req.GetRequestStream())
                {
                    requestStream.Write(requestData, 0, requestData.Length);

                }
                String TargetString = "";
                using (WebResponse response = req.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        TargetString = sr.ReadToEnd();
                        GSALog("[CheckPrivobexActivateAPI_withEULA] => Server Rresponse : ");
                        GSALog(TargetString.Replace("->", Environment.NewLine));
                    }
                }
                PrivobexServerDesc = TargetString;

                switch (VerifyServerDesc(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None)))
                {
                    case 0:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 0;
                    case 20:
                       GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 20;
                    case 21:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 21;
                    case 23:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 5;
                    case 24:
                        GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                        return 24;
                    case 25:
                        GenerateKeyFile(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                        return 25;
                    case 26:
                        return 26; // Except Serial Number or Activation Key 
                    case 27:
                        return 27; // Activation Key : Except UUID or CPUID 
                    case 28:
                        return 28; // Activation Key : Over default number of units  or need to Create SW Activate ProductVersionID
                    case 29:
                        return 29; // Activation Key : PO Number ERROR 
                    case -21:
                        return -21; // Except other Key
                    case -22:
                        return -22;
                    default:
                        return -23; // Unknow Problem
                }
            }
            catch (SystemException)
            {
                return -24; //Internet cloud not reach
            }
        }


        /// <summary>
        /// Plain activation request, with both flags sent as "N". Returns -25 when the reachability
        /// probe fails, -24 on any SystemException, and otherwise the server code mapped as in the
        /// switch below.
        /// </summary>
        private int CheckPrivobexActivateAPI() // report Activate code
        {

            if (!CheckForInternetConnection())
            {
                return -25;
            }
            try
            {
                String PostType = "EchoV103"; //V1.15 Trial & Official
                String PostString = APIDomain + PostType;
                SLA = "N";
                EULA = "N";
                var req = (HttpWebRequest)WebRequest.Create(PostString);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
                outgoingQueryString.Add("Action", EcodeString("Activate"));
                outgoingQueryString.Add("SN", EcodeString(SN));
                outgoingQueryString.Add("UUID", EcodeString(UUID));
                outgoingQueryString.Add("CPUID", EcodeString(CPUID));
                outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
                outgoingQueryString.Add("SWKey", EcodeString(PrivobexSoftwareKey));
                outgoingQueryString.Add("TrialDays", EcodeString(PrivobexTrialDays));
                outgoingQueryString.Add("SLA", EcodeString(SLA));
                outgoingQueryString.Add("EULA", EcodeString(EULA));
                outgoingQueryString.Add("PoNumber", EcodeString(OrderNumber));
                Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
                GSALog("[CheckPrivobexActivateAPI] Post Data to " + PostString);
                using (Stream requestStream = req.GetRequestStream())
                {
                    requestStream.Write(requestData, 0, requestData.Length);

                }
                String TargetString = "";
                using (WebResponse response = req.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        TargetString = sr.ReadToEnd();
                        GSALog("[CheckPrivobexActivateAPI] => Server Rresponse : ");
                        GSALog(TargetString.Replace("->", Environment.NewLine));

                    }
                }
                PrivobexServerDesc = TargetString;  

                switch (VerifyServerDesc(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None)))
                    {
                        // Only on success is the fresh file read back and verified. This fills the
                        // public license fields and rewrites the file with a new timestamp. That
                        // verification's own code is discarded and 0 is returned.
                        case 0:
                            GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                            if (File.Exists(GActivateKeyPath))
                            {
                                GActivateKey = File.ReadAllText(GActivateKeyPath);
                                VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                            }
                            return 0;
                        case 20:
                           GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                            return 20;
                        case 21:
                            GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));

                            return 21;
                        case 23:
                            GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                             return 5;
                        case 24:
                            GenerateKeyFile(TargetString.Split(new[] {Environment.NewLine},StringSplitOptions.None));
                            return 24;
                    case 25:
                        GenerateKeyFile(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                        return 25;
                    case 26:
                        return 26; // Except Serial Number or Activation Key 
                    case 27:
                        return 27; // Activation Key : Except UUID or CPUID 
                    case 28:
                        return 28; // Activation Key : Over default number of units  or need to Create SW Activate ProductVersionID
                    case 29:
                        return 29; // Activation Key : PO Number ERROR 
                    case -21:
                            return -21; // Except other Key
                        case -22:
                            return -22;
                        default:
                            return -23; // Unknow Problem
                    }
            }
            catch (SystemException)
            {
                return -24; //Internet cloud not reach
            }
        }


        /// <summary>
        /// Reachability probe: opens a GET on the EchoV103 endpoint and closes it unread. Any
        /// exception, including an HTTP error status that WebClient raises as WebException, counts
        /// as no connection.
        /// </summary>
        public bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                using (client.OpenRead(APIDomain + "EchoV103"))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes a key record and returns a status: 0 valid, 2 clock earlier than the last save,
        /// 3 software name mismatch, 4 activation key mismatch, 5 expired, 6 processor id, 7 UUID,
        /// 8 serial mismatch, 9 neither 14 nor 15 fields, 10 any SystemException. Fields in order:
        /// serial, UUID, processor id, key, expiry, activation date, license type, software name,
        /// two additional keys, SLA, EULA, order number, then (15 fields only) an available date,
        /// and last the save stamp.
        /// </summary>
        private int VerifyGActivateKey(string[] GSWKey)
        {
            try
            {
                int result=0; // OK
                // 15-field records check only the serial, not the UUID or processor id. Expiry is
                // judged by field 13 rather than field 4.
                if (GSWKey.Length == 15) // 15 item  1st depoly
                {
                    // Fields 8 onward are loaded into the public fields before any identity check,
                    // so they change even when the record belongs to another machine.
                    AdditionalOfficialKey = GSWKey[8];
                    AdditionalTrialKey = GSWKey[9];
                    SLA = GSWKey[10];
                    EULA = GSWKey[11];
                    OrderNumber = GSWKey[12];
                    sLastCertificationDate = GSWKey[14]; // +5Check
                    if (GSWKey[0].Equals(SN)) // Verify Serial Number
                    {
                        if (GSWKey[7].Equals(PrivobexSoftWareName) || GSWKey[7].Equals(SubscriptionSoftWareName)) // Verify SW Name
                        {
                            // When the record matched the subscription name, the instance adopts
                            // that name, so later requests and checks use it.
                            PrivobexSoftWareName = GSWKey[7]; // For Privobex Keywedge ConcurrentLicense
                            // Dates must match "M/d/yyyy h:m:s tt" exactly under the invariant
                            // culture: month, day, hour, minute and second may lack leading zeros,
                            // the year has four digits and the hour is 12-hour with AM or PM.
                            // Anything else throws and yields 10.
                            DateTime ExpiredDate = DateTime.ParseExact(GSWKey[4], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                            DateTime ActivateDate = DateTime.ParseExact(GSWKey[5], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                            DateTime AvaiableDate = DateTime.ParseExact(GSWKey[13], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                            PrivobexLicenseType = GSWKey[6];
                            // Convert UTC To LocalTime
                            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                            // Stored dates are UTC; adding the current local offset converts them.
                            // In a zone at UTC+8, a stored 04:00 becomes 12:00 local.
                            ExpiredDate= ExpiredDate.Add(offset);
                            ActivateDate = ActivateDate.Add(offset);
                            AvaiableDate = AvaiableDate.Add(offset);

                            GKey_ExpiredDate = ExpiredDate.ToString();
                            GKey_ActivateDate = ActivateDate.ToString();
                            GKey_AvaiableDate = AvaiableDate.ToString();
                            // Expiry is tested before the clock check, so an out-of-date file
                            // reports 5 even if the clock was also turned back.
                            if (DateTime.Compare(DateTime.Now, AvaiableDate) > 0) // Activation Key  overdue
                            {
                                PrivobexActivateDesc = "GKey File Expiered";
                                result = 5;
                            }
                            else if (!VerifyLastCertificationDate())
                            {
                                PrivobexActivateDesc = "Local computer datetime error";
                                result = 2;
                            }
                            else
                            {
                                GKey_ActiveKey = GSWKey[3];
                                // An empty requested key accepts any key. Both accepting branches
                                // re-save the record through RewriteGKeyFile, refreshing its
                                // stamp.
                                if (PrivobexSoftwareKey.Equals("")) // Without Official or Trial Key  Request
                                {
                                 result = 0;
                                 RewriteGKeyFile(GSWKey);
                                }
                                else if (GSWKey[3].Equals(PrivobexSoftwareKey)) // Official Key Match Request
                                {
                                    GKey_ActiveKey = GSWKey[3];
                                    result = 0;
                                    RewriteGKeyFile(GSWKey);
                                }
                                else
                                {
                                    PrivobexActivateDesc = "GKey File coud not match this PrivobexSoftwareKey : " + PrivobexSoftwareKey;
                                    result = 4;
                                }
                            }
                        }
                        else
                        {
                            PrivobexActivateDesc = "GKey File coud not match SW Name!";
                            result = 3;
                        }
                    }
                    else
                    {
                        PrivobexActivateDesc = "GKey File coud not match this unit Serial Number!";
                        result = 8;
                    }
                    return result;
                }
                else if (GSWKey.Length == 14) // 14 item  2nd depoly
                {
                    // 14-field records have no available date, and field 13 is the save stamp. All
                    // three machine identifiers must match, checked in the order serial (8), UUID
                    // (7), processor id (6).
                    AdditionalOfficialKey = GSWKey[8];
                    AdditionalTrialKey = GSWKey[9];
                    SLA = GSWKey[10];
                    EULA = GSWKey[11];
                    OrderNumber = GSWKey[12];
                    sLastCertificationDate = GSWKey[13]; // +5Check
                    if (GSWKey[0].Equals(SN)) // Verify Serial Number
                    {
                        if (GSWKey[1].Equals(UUID)) // Verify UUID
                        {
                            if (GSWKey[2].Equals(CPUID)) // Verify CPUID
                            {
                                if (GSWKey[7].Equals(PrivobexSoftWareName) || GSWKey[7].Equals(SubscriptionSoftWareName)) // Verify SW Name
                                {
                                    PrivobexSoftWareName = GSWKey[7]; // For Privobex Keywedge ConcurrentLicense
                                    DateTime ExpiredDate = DateTime.ParseExact(GSWKey[4], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                                    DateTime ActivateDate = DateTime.ParseExact(GSWKey[5], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                                    PrivobexLicenseType = GSWKey[6];
                                    // Convert UTC To LocalTime
                                    TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                                    ExpiredDate = ExpiredDate.Add(offset);
                                    ActivateDate = ActivateDate.Add(offset);

                                    // Here the expiry date from field 4 goes into
                                    // GKey_AvaiableDate and is the date checked below.
                                    GKey_AvaiableDate = ExpiredDate.ToString();
                                    GKey_ActivateDate = ActivateDate.ToString();
                                    if (DateTime.Compare(DateTime.Now, ExpiredDate) > 0) // Activation Key  overdue
                                    {
                                        PrivobexActivateDesc = "GKey File Expiered";
                                        result = 5;
                                    }
                                    else if (!VerifyLastCertificationDate())
                                    {
                                        PrivobexActivateDesc = "Local computer datetime error";
                                        result = 2;
                                    }
                                    else
                                    {
                                        GKey_ActiveKey = GSWKey[3];
                                        if (PrivobexSoftwareKey.Equals("")) // Without Official or Trial Key  Request ->Use Key File
                                        {
                                            result = 0;
                                            RewriteGKeyFile(GSWKey);
                                        }
                                        else if (GSWKey[3].Equals(PrivobexSoftwareKey)) // Official Key Match Request   -> Use Key File
                                        {
                                            GKey_ActiveKey = GSWKey[3];
                                            result = 0;
                                            RewriteGKeyFile(GSWKey);
                                        }
                                        else
                                        {
                                            PrivobexActivateDesc = "GKey File coud not match this PrivobexSoftwareKey : " + PrivobexSoftwareKey;
                                            result = 4;
                                        }
                                    }
                                }
                                else
                                {
                                    PrivobexActivateDesc = "GKey File coud not match SW Name!";
                                    result = 3;
                                }
                            }
                            else
                            {
                                PrivobexActivateDesc = "GKey File coud not match this unit CPUID!";
                                result = 6;
                            }
                        }
                        else
                        {
                            PrivobexActivateDesc = "GKey File coud not match this unit UUID!";
                            result = 7;
                        }
                    }
                    else
                    {
                        PrivobexActivateDesc = "GKey File coud not match this unit Serial Number!";
                        result = 8;
                    }
                    return result;
                }
                else
                {
                    PrivobexActivateDesc = "GKey File Format is incorrect!!";
                    return 9;
                }
            }
            catch (SystemException ex)
            {
                PrivobexActivateDesc = "GKey File Format is incorrect :" + ex.ToString();
                return 10;
            }
        }

        /// <summary>
        /// Variant for 14-field records that loads the fields without letting the serial, UUID or
        /// processor id affect the result. Codes otherwise match VerifyGActivateKey, and any other
        /// length gives 9. OrderNumber is not loaded here.
        /// </summary>
        private int VerifyGActivateKeyWithOutSN(string[] GSWKey)
        {
            try
            {
                int result = 0; // OK
                if (GSWKey.Length == 14) // 14 item  2nd depoly
                {
                    AdditionalOfficialKey = GSWKey[8];
                    AdditionalTrialKey = GSWKey[9];
                    SLA = GSWKey[10];
                    EULA = GSWKey[11];
                    sLastCertificationDate = GSWKey[13]; // +5Check
                    // The record's serial is exposed so callers can compare it themselves.
                    sSNCertification = GSWKey[0];

                    // Verify Serial Number
                    GSWKey[0].Equals(SN);

                        // Verify UUID
                    GSWKey[1].Equals(UUID);

                        // Verify CPUID
                    GSWKey[2].Equals(CPUID);

                    // From here on, only the name, expiry, clock and requested key decide the
                    // result.
                    if (GSWKey[7].Equals(PrivobexSoftWareName) || GSWKey[7].Equals(SubscriptionSoftWareName)) // Verify SW Name
                        {
                            PrivobexSoftWareName = GSWKey[7]; // For Privobex Keywedge ConcurrentLicense
                        DateTime ExpiredDate = DateTime.ParseExact(GSWKey[4], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                        DateTime ActivateDate = DateTime.ParseExact(GSWKey[5], "M/d/yyyy h:m:s tt", CultureInfo.InvariantCulture);
                        PrivobexLicenseType = GSWKey[6];
                            // Convert UTC To LocalTime
                            TimeSpan offset = TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now);
                        ExpiredDate = ExpiredDate.Add(offset);
                        ActivateDate = ActivateDate.Add(offset);

                        GKey_AvaiableDate = ExpiredDate.ToString();
                        GKey_ActivateDate = ActivateDate.ToString();
                        if (DateTime.Compare(DateTime.Now, ExpiredDate) > 0) // Activation Key  overdue
                            {
                            PrivobexActivateDesc = "GKey File Expiered";
                            result = 5;
                            }
                        else if (!VerifyLastCertificationDate())
                        {
                            PrivobexActivateDesc = "Local computer datetime error";
                            result = 2;
                        }
                        else
                        {
                            GKey_ActiveKey = GSWKey[3];
                            if (PrivobexSoftwareKey.Equals("")) // Without Official or Trial Key  Request ->Use Key File
                            {
                                result = 0;
                                RewriteGKeyFile(GSWKey);
                            }
                            else if (GSWKey[3].Equals(PrivobexSoftwareKey)) // Official Key Match Request   -> Use Key File
                            {
                                GKey_ActiveKey = GSWKey[3];
                                result = 0;
                                RewriteGKeyFile(GSWKey);
                            }
                            else
                            {
                                PrivobexActivateDesc = "GKey File coud not match this PrivobexSoftwareKey : " + PrivobexSoftwareKey;
                                result = 4;
                            }
                        }
                        }
                        else
                        {
                            PrivobexActivateDesc = "GKey File coud not match SW Name!";
                            result = 3;
                        }                   
                    return result;
                }
                else
                {
                    PrivobexActivateDesc = "GKey File Format is incorrect!!";
                    return 9;
                }
            }
            catch (SystemException ex)
            {
                PrivobexActivateDesc = "GKey File Format is incorrect :" + ex.ToString();
                return 10;
            }
        }

        /// <summary>
        /// Re-saves a verified record with its last field replaced by the current UTC stamp. A
        /// 15-field record keeps fields 0 to 13; any other keeps fields 0 to 12, so the 14- and
        /// 15-field records callers pass keep their field count. The text is encrypted with
        /// EcodeString and written to the shared path.
        /// </summary>
        private void RewriteGKeyFile(string[] GSWKey)
        {
            if (!File.Exists(GActivateKeyPath))
            {

                if (GSWKey.Length == 15) // After Activate V1.3 15 item 
                {
                    using (StreamWriter sw = File.CreateText(GActivateKeyPath)) //KeyFile
                    {
                        GActivateKey = GSWKey[0] + ",";
                        GActivateKey = GActivateKey + GSWKey[1] + ",";
                        GActivateKey = GActivateKey + GSWKey[2] + ",";
                        GActivateKey = GActivateKey + GSWKey[3] + ",";
                        GActivateKey = GActivateKey + GSWKey[4] + ",";
                        GActivateKey = GActivateKey + GSWKey[5] + ",";
                        GActivateKey = GActivateKey + GSWKey[6] + ",";
                        GActivateKey = GActivateKey + GSWKey[7] + ",";
                        GActivateKey = GActivateKey + GSWKey[8] + ",";
                        GActivateKey = GActivateKey + GSWKey[9] + ",";
                        GActivateKey = GActivateKey + GSWKey[10] + ",";
                        GActivateKey = GActivateKey + GSWKey[11] + ",";
                        GActivateKey = GActivateKey + GSWKey[12] + ",";
                        GActivateKey = GActivateKey + GSWKey[13] + ",";
                        // This fresh stamp is what VerifyLastCertificationDate later compares
                        // against, so each successful check moves the reference time forward.
                        GActivateKey = GActivateKey + DateTime.UtcNow.ToBinary().ToString();

                        GActivateKey = EcodeString(GActivateKey);
                        sw.Write(GActivateKey);
                        // GKeyInfo receives the encrypted text, not the plain record.
                        GKeyInfo = GActivateKey;
                    }
                }
                else
                {
                    using (StreamWriter sw = File.CreateText(GActivateKeyPath)) //KeyFile
                    {
                        GActivateKey = GSWKey[0] + ",";
                        GActivateKey = GActivateKey + GSWKey[1] + ",";
                        GActivateKey = GActivateKey + GSWKey[2] + ",";
                        GActivateKey = GActivateKey + GSWKey[3] + ",";
                        GActivateKey = GActivateKey + GSWKey[4] + ",";
                        GActivateKey = GActivateKey + GSWKey[5] + ",";
                        GActivateKey = GActivateKey + GSWKey[6] + ",";
                        GActivateKey = GActivateKey + GSWKey[7] + ",";
                        GActivateKey = GActivateKey + GSWKey[8] + ",";
                        GActivateKey = GActivateKey + GSWKey[9] + ",";
                        GActivateKey = GActivateKey + GSWKey[10] + ",";
                        GActivateKey = GActivateKey + GSWKey[11] + ",";
                        GActivateKey = GActivateKey + GSWKey[12] + ",";
                        GActivateKey = GActivateKey + DateTime.UtcNow.ToBinary().ToString();

                        GActivateKey = EcodeString(GActivateKey);
                        sw.Write(GActivateKey);
                        GKeyInfo = GActivateKey;
                    }
                }

            }
            else
            {
                // An existing file is deleted first, then written with the same layout as the
                // branches above.
                File.Delete(GActivateKeyPath);
                if (GSWKey.Length == 15) // After Activate V1.3 15 item 
                {
                    using (StreamWriter sw = File.CreateText(GActivateKeyPath)) //KeyFile
                    {
                        GActivateKey = GSWKey[0] + ",";
                        GActivateKey = GActivateKey + GSWKey[1] + ",";
                        GActivateKey = GActivateKey + GSWKey[2] + ",";
                        GActivateKey = GActivateKey + GSWKey[3] + ",";
                        GActivateKey = GActivateKey + GSWKey[4] + ",";
                        GActivateKey = GActivateKey + GSWKey[5] + ",";
                        GActivateKey = GActivateKey + GSWKey[6] + ",";
                        GActivateKey = GActivateKey + GSWKey[7] + ",";
                        GActivateKey = GActivateKey + GSWKey[8] + ",";
                        GActivateKey = GActivateKey + GSWKey[9] + ",";
                        GActivateKey = GActivateKey + GSWKey[10] + ",";
                        GActivateKey = GActivateKey + GSWKey[11] + ",";
                        GActivateKey = GActivateKey + GSWKey[12] + ",";
                        GActivateKey = GActivateKey + GSWKey[13] + ",";
                        GActivateKey = GActivateKey + DateTime.UtcNow.ToBinary().ToString();
                        GActivateKey = EcodeString(GActivateKey);
                        sw.Write(GActivateKey);
                        GKeyInfo = GActivateKey;
                    }
                }
                else
                {
                    using (StreamWriter sw = File.CreateText(GActivateKeyPath)) //KeyFile
                    {
                        GActivateKey = GSWKey[0] + ",";
                        GActivateKey = GActivateKey + GSWKey[1] + ",";
                        GActivateKey = GActivateKey + GSWKey[2] + ",";
                        GActivateKey = GActivateKey + GSWKey[3] + ",";
                        GActivateKey = GActivateKey + GSWKey[4] + ",";
                        GActivateKey = GActivateKey + GSWKey[5] + ",";
                        GActivateKey = GActivateKey + GSWKey[6] + ",";
                        GActivateKey = GActivateKey + GSWKey[7] + ",";
                        GActivateKey = GActivateKey + GSWKey[8] + ",";
                        GActivateKey = GActivateKey + GSWKey[9] + ",";
                        GActivateKey = GActivateKey + GSWKey[10] + ",";
                        GActivateKey = GActivateKey + GSWKey[11] + ",";
                        GActivateKey = GActivateKey + GSWKey[12] + ",";
                        GActivateKey = GActivateKey + DateTime.UtcNow.ToBinary().ToString();
                        GActivateKey = EcodeString(GActivateKey);
                        sw.Write(GActivateKey);
                        GKeyInfo = GActivateKey;
                    }
                }
            }
        }

        /// <summary>
        /// Inverse of EcodeString. It Base64-decodes, DES-decrypts with the same fixed key and IV
        /// under the provider's default CBC mode and PKCS7 padding, and reads UTF-8. Bad Base64 or
        /// padding throws a SystemException that becomes an empty string, which callers split into
        /// one element and report as format code 9.
        /// </summary>
        private static string DecryptContent64(string encrypt)
        {
            try
            {
                DESCryptoServiceProvider cryptProvider = new DESCryptoServiceProvider();
                byte[] key = System.Text.Encoding.ASCII.GetBytes("DESKEY00");
                byte[] iv = System.Text.Encoding.ASCII.GetBytes("DESIV000");
                byte[] inputBuffer = Convert.FromBase64String(encrypt);

                cryptProvider.Key = key;
                cryptProvider.IV = iv;
                using (MemoryStream ms = new MemoryStream())
                using (var encStream = new CryptoStream(ms, cryptProvider.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    encStream.Write(inputBuffer, 0, inputBuffer.Length);
                    // FlushFinalBlock processes the last block and strips the padding; without it
                    // the final bytes would be missing from the memory stream.
                    encStream.FlushFinalBlock();
                    return System.Text.Encoding.UTF8.GetString(ms.ToArray());
                }

            }
            catch (SystemException)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the integer after the first colon of the first line whose text before its first
        /// colon is exactly "Activate". "Activate:20" gives 20, and "Activate:0:extra" gives 0. No
        /// such line gives -1. A bare "Activate", or a value that is non-numeric or outside Int16,
        /// throws; the EchoV103 request methods turn that into -24, and
        /// ConnectToPrivobexActivationServer lets it propagate.
        /// </summary>
        private static int VerifyServerDesc(string[] KeyContent)
        {
            for (int i = 0; i < KeyContent.Length; i++)
            {
                string[] Splitcontent = KeyContent[i].Split(':');
                if (Splitcontent[0].Equals("Activate"))
                {
                    return Convert.ToInt16(Splitcontent[1]);
                }
            }
            return -1;
        }

        /// <summary>
        /// Writes the key text the server sent after "GSWC:" to the shared static path, replacing
        /// any existing file. The text is stored as received, already encrypted, which is why
        /// readers pass it to DecryptContent64. With no GSWC line an empty file is written, which
        /// later decrypts to nothing and verifies as 9.
        /// </summary>
        private static void GenerateKeyFile(string[] KeyContent)
        {
            string GSWContent="";
            for (int i = 0; i < KeyContent.Length; i++)
            {
                string[] Splitcontent = KeyContent[i].Split(':');
                // Activate lines are passed over; only the first GSWC line is used.
                if (Splitcontent[0].Equals("Activate")) // Activate
                {
                }
                else if (Splitcontent[0].Equals("GSWC")) //Activate Key
                {
                    GSWContent = Splitcontent[1];
                    break;
                }
            }

            if (!File.Exists(GActivateKeyPath))
            {
                using (StreamWriter sw = File.CreateText(GActivateKeyPath))
                {
                    sw.Write(GSWContent);
                }
            }
            else
            {
                File.Delete(GActivateKeyPath);
                using (StreamWriter sw = File.CreateText(GActivateKeyPath))
                {
                    sw.Write(GSWContent);
                }
            }
        }

        /// <summary>
        /// SerialNumber.inf beside the executable overrides the BIOS serial. Its whole content is
        /// used untrimmed, so a trailing newline becomes part of the serial sent to the server and
        /// compared with field 0.
        /// </summary>
        private static string GetSN()
        {
            if (File.Exists(System.Windows.Forms.Application.StartupPath + "\\SerialNumber.inf"))
            {
                return File.ReadAllText((System.Windows.Forms.Application.StartupPath + "\\SerialNumber.inf"));
            }
            return GetWMIInformation(@"\root\CIMV2", "SELECT * FROM Win32_BIOS", "SerialNumber");
        }

        /// <summary>
        /// System UUID from WMI, or empty when the query fails.
        /// </summary>
        private static string GetUUID()
        {
            return GetWMIInformation(@"\root\CIMV2", "SELECT UUID FROM Win32_ComputerSystemProduct", "UUID");
        }

        /// <summary>
        /// Processor id of the first processor reporting one, or empty.
        /// </summary>
        private static string GetCPUID()
        {
            return GetWMIInformation(@"\root\CIMV2", "SELECT * FROM Win32_Processor", "ProcessorId");
        }

        /// <summary>
        /// Encrypts UTF-8 text with DES under the fixed key and IV and returns Base64. It is used
        /// both for key files and for every posted form value. PKCS7 padding always adds one to
        /// eight bytes, so 10 input bytes become 16 bytes (24 Base64 characters), and 16 become 24
        /// bytes (32 characters). A null argument throws.
        /// </summary>
        private static string EcodeString(string sData)
        {
            DESCryptoServiceProvider cryptProvider = new DESCryptoServiceProvider();
            byte[] key = System.Text.Encoding.ASCII.GetBytes("DESKEY00");
            byte[] iv = System.Text.Encoding.ASCII.GetBytes("DESIV000");
            byte[] input = Encoding.UTF8.GetBytes(sData);
            cryptProvider.Key = key;
            cryptProvider.IV = iv;
            string base64 = "";
            using (MemoryStream ms = new MemoryStream())
            using (var encStream = new CryptoStream(ms, cryptProvider.CreateEncryptor(), CryptoStreamMode.Write))
            {
                encStream.Write(input, 0, input.Length);
                encStream.FlushFinalBlock();
                base64 = Convert.ToBase64String(ms.ToArray());
            }

            return base64;
        }

        /// <summary>
        /// Runs a WMI query on the local machine and returns the first non-null value of the
        /// property, trimmed. No matching object, or any SystemException such as access denied,
        /// gives an empty string, which is then sent and compared like any other identifier.
        /// </summary>
        private static string GetWMIInformation(string NameSpace, string WMIQueryClass, string Properties)
        {
            string ReturnString = "";
            try
            {
                // The namespace strings contain no format placeholder, so String.Format leaves
                // them unchanged and the scope is the local machine's root\CIMV2.
                ManagementScope ms = new ManagementScope(String.Format(NameSpace, "localhost"), null);
                ms.Connect();
                ObjectQuery oq = new ObjectQuery(WMIQueryClass);
                ManagementObjectSearcher ob = new ManagementObjectSearcher(ms, oq);
                foreach (ManagementObject mo in ob.Get())
                {
                    if (mo[Properties] != null)
                    {
                        ReturnString = mo[Properties].ToString().Trim();
                        break;
                    }
                }
                oq = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return ReturnString;
            }
            catch (SystemException)
            {
            }
            return "";
        }

        /// <summary>
        /// Registers this device against PrivobexOrderNumber at EchoS100. The reply is stored in
        /// PrivobexServerDesc but not parsed. Nothing is caught, so network errors reach
        /// ProcessGKey and the constructor that called it.
        /// </summary>
        public void ErollDeviceIntoOrder()
        {
            String PostString = APIDomain + "EchoS100";
            var req = (HttpWebRequest)WebRequest.Create(PostString);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
            outgoingQueryString.Add("Action", EcodeString("Enroll"));
            outgoingQueryString.Add("SN", EcodeString(SN));
            outgoingQueryString.Add("UUID", EcodeString(UUID));
            outgoingQueryString.Add("CPUID", EcodeString(CPUID));
            outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
            outgoingQueryString.Add("PrivobexOrderNumber", EcodeString(PrivobexOrderNumber));
            Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
            GSALog("[ErollDeviceIntoOrder] Post Data to " + PostString);
            using (Stream requestStream = req.GetRequestStream())
            {
                requestStream.Write(requestData, 0, requestData.Length);
            }
            String TargetString = "";
            using (WebResponse response = req.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    TargetString = sr.ReadToEnd();
                    GSALog("[ErollDeviceIntoOrder] => Server Rresponse : ");
                    GSALog(TargetString.Replace("->", Environment.NewLine));
                }
            }
            PrivobexServerDesc = TargetString;
        }
        /// <summary>
        /// Chooses the licensing route at construction. With a subscription marker, the
        /// concurrent-license name is checked online when the server host answers a ping, otherwise
        /// against the local file. Other subscriptions verify an existing file locally or, if there
        /// is none, enroll and activate online. Without a subscription, a marker listing this
        /// software and serial leads to an offline key. Subscription outcomes go to
        /// iSubscriptionStatus; the offline route only writes the file.
        /// </summary>
        public void ProcessGKey(string GKeyPath) 
        {
            if (PrivobexSubscriptionSupport(PrivobexSoftWareName, SN))
            {
                // The name is lowercased before the substring test, so any capitalisation of the
                // concurrent-license name matches.
                if (SubscriptionSoftWareName.ToLower().Contains("getackeywedgeconcurrent"))
                {
                    Ping pingSender = new Ping();

                    try
                    {
                        // Pings the host part of APIDomain. A non-success status and a
                        // PingException both fall back to the local file.
                        PingReply pingReply = pingSender.Send(new Uri(APIDomain).Host);
                        if (pingReply.Status == IPStatus.Success)
                        {

                            ConnectToPrivobexActivationServer(GKeyPath);
                        }
                        else
                        {
                            HandlePingFailure(GKeyPath);
                        }
                    }
                    catch (PingException)
                    {
                        HandlePingFailure(GKeyPath);
                    }
                }
                else
                {
                    // An existing file is verified locally without contacting the server; only a
                    // missing file triggers enrollment and online activation.
                    if (File.Exists(GKeyPath))
                    {
                        GActivateKey = File.ReadAllText(GKeyPath);
                        // The status here is the raw verification code, with 0 for a valid key.
                        iSubscriptionStatus = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                    }
                    else
                    {
                        ErollDeviceIntoOrder();
                        ConnectToPrivobexActivationServer(GKeyPath);
                    }
                }
            }
            else if (RalreLorSupport(PrivobexSoftWareName, SN))
            {

                if (File.Exists(GKeyPath))
                {
                    GActivateKey = File.ReadAllText(GKeyPath);
                    if (VerifyGActivateKey(DecryptContent64(GActivateKey).Split(',')) == 0)
                    {
                        // Keeps a valid key only if it is an offline key for this serial. With
                        // serial AB12345678, the key OFKEY-AB123-45678-QRSTU-VWXYZ loses its
                        // hyphens and contains OFKEYAB12345678, so it is kept. A server-issued
                        // key, or one for another serial, is replaced.
                        if (GKey_ActiveKey.Replace("-", "").IndexOf("OFKEY" + SN) == -1) // temple create offline KeyFile
                        {
                            DepolyPrivobexOFFlineKey(GKeyPath);
                        }
                    }
                    else
                    {
                        // Any verification failure, including a clock or format error, also
                        // regenerates the offline key.
                        DepolyPrivobexOFFlineKey(GKeyPath);
                    }
                }
                else
                {
                    DepolyPrivobexOFFlineKey(GKeyPath);
                }
            }
        }

        /// <summary>
        /// Fallback used when the server host cannot be pinged. A valid local key is reported as 1
        /// instead of 0, marking it as checked offline; other verification codes pass through, and
        /// a missing file gives -25.
        /// </summary>
        private void HandlePingFailure(string GKeyPath)
        {
            Console.WriteLine("Connect to " + new Uri(APIDomain).Host + " Fail");
            if (File.Exists(GKeyPath))
            {
                Console.WriteLine("Read Local GKey");
                GActivateKey = File.ReadAllText(GKeyPath);
                iSubscriptionStatus = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
                if (iSubscriptionStatus == 0) //Activation key is valid
                {
                    iSubscriptionStatus = 1; // Activation Key is offline mode .  Network Issue
                }
            }
            else
            {
                Console.WriteLine("No GKey file!");
                PrivobexActivateDesc = "No GKey file!";
                iSubscriptionStatus = -25; //No GKey File
            }
        }

        /// <summary>
        /// Subscription activation request. The concurrent-license name uses its own endpoint and
        /// others use EchoS100. Both flags are sent as "N", along with the subscription name,
        /// license type, order number and occupied minutes. The server code becomes
        /// iSubscriptionStatus, and only 0 writes the returned key and replaces the status with the
        /// local verification result. Nothing is caught.
        /// </summary>
        private void ConnectToPrivobexActivationServer(string GKeyPath)
        {
            
            String PostString = "";
            if (SubscriptionSoftWareName.ToLower().Contains("getackeywedgeconcurrent"))
            {
                PostString = APIDomain + "Echo_privobexKeywedgeconcurrent_S100";
            }
            else
            {
                PostString = APIDomain + "EchoS100";
            }
            SLA = "N";
            EULA = "N";
            var req = (HttpWebRequest)WebRequest.Create(PostString);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            NameValueCollection outgoingQueryString = HttpUtility.ParseQueryString(String.Empty);
            outgoingQueryString.Add("Action", EcodeString("Activate"));
            outgoingQueryString.Add("SN", EcodeString(SN));
            outgoingQueryString.Add("UUID", EcodeString(UUID));
            outgoingQueryString.Add("CPUID", EcodeString(CPUID));
            outgoingQueryString.Add("SWName", EcodeString(PrivobexSoftWareName));
            outgoingQueryString.Add("SWKey", EcodeString(PrivobexSoftwareKey));
            outgoingQueryString.Add("TrialDays", EcodeString(PrivobexTrialDays));
            outgoingQueryString.Add("SLA", EcodeString(SLA));
            outgoingQueryString.Add("EULA", EcodeString(EULA));
            outgoingQueryString.Add("OccupiedMinutes", EcodeString(OccupiedMinutes));
            // The order number from the marker block goes out as PoNumber here, not OrderNumber
            // from the key file.
            outgoingQueryString.Add("PoNumber", EcodeString(PrivobexOrderNumber));
            // For New Scenario Activation server
            outgoingQueryString.Add("SubscriptionSoftWareName", EcodeString(SubscriptionSoftWareName));
            outgoingQueryString.Add("PrivobexLicenseType", EcodeString(PrivobexLicenseType));
            outgoingQueryString.Add("PrivobexOrderNumber", EcodeString(PrivobexOrderNumber));

            Byte[] requestData = Encoding.UTF8.GetBytes(outgoingQueryString.ToString());
            using (Stream requestStream = req.GetRequestStream())
            {
                requestStream.Write(requestData, 0, requestData.Length);

            }
            String TargetString = "";
            using (WebResponse response = req.GetResponse())
            {
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    TargetString = sr.ReadToEnd();
                    GSALog(TargetString.Replace("->", Environment.NewLine));

                }
            }
            PrivobexServerDesc = TargetString;

            int iActivateResult=VerifyServerDesc(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
            // Server codes other than 0 are stored as the status without touching the key file.
            iSubscriptionStatus = iActivateResult;
            if (iActivateResult == 0)
            {
                // GenerateKeyFile writes to the shared static path, while the read below uses the
                // parameter. The constructors set both to the same file before calling
                // ProcessGKey.
                GenerateKeyFile(TargetString.Split(new[] { Environment.NewLine }, StringSplitOptions.None));
                GActivateKey = File.ReadAllText(GKeyPath);
                iSubscriptionStatus = VerifyGActivateKey(DecryptContent64(GActivateKey).Split(','));
            }
            return;
        }

        /// <summary>
        /// Writes a locally generated key instead of asking the server; an existing file is first
        /// renamed with ".bak" and a local timestamp appended. The record holds the identifiers, a
        /// generated OFKEY, an expiry 999 years after now, the activation time (both UTC, in the
        /// en-US form VerifyGActivateKey parses), license type "P", the software name, the
        /// additional keys, "Y" and a fresh stamp, encrypted with EcodeString.
        /// </summary>
        private void DepolyPrivobexOFFlineKey(string GKeyPath)
        {
            if (File.Exists(GKeyPath))
            {
                // File.Move throws if a backup of the same name already exists, which can only
                // happen for two backups within the same second.
                File.Move(GKeyPath, (GKeyPath + ".bak" + DateTime.Now.ToString("yyyMMddHHmmss")));
            }
            DateTime DateTimeNow = Convert.ToDateTime(DateTime.UtcNow);
            // For the one software name compared here, the additional keys are fixed before
            // writing. Other names keep whatever the last verified record loaded.
            if (PrivobexSoftWareName.Trim().ToUpper().Equals("GETACKEYWEDGE"))
            {
                AdditionalOfficialKey = "OFFICIAL-KEY-PLACEHOLDER";
                AdditionalTrialKey = "";
            }
            GActivateKey = EcodeString( SN + "," + UUID + "," + CPUID + "," + GenerateOFFLinceseKey() + "," + DateTimeNow.AddYears(999).ToString("M/d/yyyy h:m:s tt", CultureInfo.CreateSpecificCulture("en-us")) + "," + DateTimeNow.ToString("M/d/yyyy h:m:s tt", CultureInfo.CreateSpecificCulture("en-us")) + "," + "P," + PrivobexSoftWareName + "," + AdditionalOfficialKey + "," + AdditionalTrialKey + "," + "Y," + DateTime.UtcNow.ToBinary().ToString());
            using (StreamWriter sw = File.CreateText(GKeyPath)) //KeyFile
            {
                sw.Write(GActivateKey);
            }
        }

        /// <summary>
        /// Builds a 29-character key: "OFKEY-", then the first ten serial characters split into two
        /// groups of five, then two groups of five random characters, with hyphens between groups.
        /// The serial needs at least ten characters or Substring throws.
        /// </summary>
        private string GenerateOFFLinceseKey()
        {

            // The alphabet has 32 characters, so a random byte modulo 32 is uniform: 256 divides
            // evenly into 8 copies of each.
            string allowedChars = @"ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            char[] chars = new char[(6 + 6 + 6 + 6 + 5)];
            // A cryptographic random generator supplies one byte per random character.
            RandomNumberGenerator random = RandomNumberGenerator.Create();
            byte[] randomByte = new byte[1];
            chars[0] = 'O';
            chars[1] = 'F';
            chars[2] = 'K';
            chars[3] = 'E';
            chars[4] = 'Y';
            chars[5] = '-';
            chars[6] = Convert.ToChar(SN.Substring(0, 1));
            chars[7] = Convert.ToChar(SN.Substring(1, 1));
            chars[8] = Convert.ToChar(SN.Substring(2, 1));
            chars[9] = Convert.ToChar(SN.Substring(3, 1));
            chars[10] = Convert.ToChar(SN.Substring(4, 1));
            chars[11] = '-';
            chars[12] = Convert.ToChar(SN.Substring(5, 1));
            chars[13] = Convert.ToChar(SN.Substring(6, 1));
            chars[14] = Convert.ToChar(SN.Substring(7, 1));
            chars[15] = Convert.ToChar(SN.Substring(8, 1));
            chars[16] = Convert.ToChar(SN.Substring(9, 1));

            // Positions 17 and 23 get hyphens; positions 18 to 22 and 24 to 28 get random
            // characters.
            for (int i = 17; i < chars.Length; i++)
            {
                switch (i)
                {
                    case 5: chars[i] = '-'; break;
                    case 11: chars[i] = '-'; break;
                    case 17: chars[i] = '-'; break;
                    case 23: chars[i] = '-'; break;
                    default:
                        random.GetBytes(randomByte);
                        chars[i] = allowedChars[randomByte[0] % allowedChars.Length];
                        break;
                }
            }
            return new String(chars);
        }

        /// <summary>
        /// Reads the marker block between &lt;Privobex-SN-Support&gt; tags, from RalreLor.debug if
        /// present, else from RalreLor.dll, both read as text from the executable's folder. The
        /// block is split on commas with empty entries dropped; entry 1 sets
        /// SubscriptionSoftWareName, entry 3 the license type, and entry 5, without "GSW", the
        /// order number. Returns true only when entry 3 is "S". Fewer than six entries throw to the
        /// caller.
        /// </summary>
        public bool PrivobexSubscriptionSupport(string PrivobexSoftWareName, string SN)
        {
            string exeDir = System.Windows.Forms.Application.StartupPath; // Get exe PATH
            string dllPath = Path.Combine(exeDir, "RalreLor.dll");
            string DebugPath = Path.Combine(exeDir, "RalreLor.debug");

            if (File.Exists(DebugPath))
            {
                string testCase = File.ReadAllText(DebugPath);
                int startIndex = testCase.IndexOf("<Privobex-SN-Support>") + "<Privobex-SN-Support>".Length;
                int endIndex = testCase.IndexOf("</Privobex-SN-Support>");

                if (startIndex < 0 || endIndex < 0 || endIndex <= startIndex) return false;

                string between = testCase.Substring(startIndex, endIndex - startIndex).Trim();
                // For example, the block "a,NAME,b,S,c,GSW42" yields name NAME, type S and order
                // number 42, so the build counts as a subscription.
                SubscriptionContent = between.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries); 
                SubscriptionSoftWareName = SubscriptionContent[1];
                PrivobexLicenseType = SubscriptionContent[3];
                PrivobexOrderNumber = SubscriptionContent[5].Replace("GSW", "");
                if (SubscriptionContent[3].Equals("S"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (File.Exists(dllPath))
            {
                string content = File.ReadAllText(dllPath);
                int startIndex = content.IndexOf("<Privobex-SN-Support>") + "<Privobex-SN-Support>".Length;
                int endIndex = content.IndexOf("</Privobex-SN-Support>");

                if (startIndex < 0 || endIndex < 0 || endIndex <= startIndex) return false;

                string between = content.Substring(startIndex, endIndex - startIndex).Trim();
                SubscriptionContent = between.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                SubscriptionSoftWareName = SubscriptionContent[1];
                PrivobexLicenseType = SubscriptionContent[3];
                PrivobexOrderNumber = SubscriptionContent[5].Replace("GSW", "");
                if (SubscriptionContent[3].Equals("S"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                Console.WriteLine("There is no RalreLor.dll");
                return false;
            }   
        }

        /// <summary>
        /// Offline-key eligibility: true when the dll's marker block text contains both the
        /// software name and the serial as substrings. With substring matching, a name that is part
        /// of a longer listed name also matches, and an empty serial matches any block because
        /// IndexOf of an empty string is 0. The debug file is not consulted here.
        /// </summary>
        public bool RalreLorSupport(string PrivobexSoftWareName, string SN)
        {
            string exeDir = System.Windows.Forms.Application.StartupPath; // Get exe PATH
            if (File.Exists(exeDir + "\\RalreLor.dll"))
            {
                string content = File.ReadAllText(exeDir + "\\RalreLor.dll");

                int startIndex = content.IndexOf("<Privobex-SN-Support") + 17;
             
                int endIndex = content.IndexOf("</Privobex-SN-Support>") - startIndex;
                content = content.Substring(startIndex, endIndex).Replace(">", "").Trim();
                if (content.IndexOf(PrivobexSoftWareName) > -1 && content.IndexOf(SN) > -1)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {                
                return false;
            }      
        }
        /// <summary>
        /// Appends a timestamped line to the log file only while the log marker file exists in the
        /// current directory; otherwise messages are dropped.
        /// </summary>
        public void GSALog(string logMessage)
        {
            if (File.Exists(".\\log"))
            {
                using (StreamWriter w = File.AppendText(PrivobexLog))
                {
                    w.WriteLine(DateTime.Now.ToString("yyyyy-MM-dd HH:mm:ss") + "\t" + logMessage);
                }
            }
        }
    }
}
