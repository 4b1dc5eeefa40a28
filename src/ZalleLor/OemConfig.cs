/*
 * Manages the application's license. It fingerprints the machine from WMI hardware identifiers,
 * loads a locally stored license buffer and lets the user log in and fetch a license through a
 * dialog backed by a web-service client. It then downgrades to a demo license when the server
 * reports the license expired, banned or missing. CurrentOEMInfo must be assigned first, because
 * the lazily created client, the credential encryption key and the service pages all read it.
 * InitLicense drives the whole flow and leaves its result in CurrentLicense.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using QuaviBex;
using System.Windows.Forms;
using QuaviBex.Encryption;
using System.Drawing.Imaging;
using System.Management;
using System.IO.Compression;
using System.Text;
using System.Net.Mime;
using QuaviBexLicenseForm;



namespace ZalleLor
{
    public static class OemConfig
    {
        /// <summary>
        /// Cache for MachineSerials: it is null until the first call and then holds the pair array,
        /// even an empty one, so the hardware is queried at most once per process.
        /// </summary>
        static string[] s_machine_serials;
        private static QuaviBex.stLicensesServiceClient _service;
        /// <summary>
        /// The client is created on first use and then reused. It stays null while CurrentOEMInfo
        /// is unset, so every use of web_service in this class depends on CurrentOEMInfo being
        /// assigned first.
        /// </summary>
        private static stLicensesServiceClient web_service
        {
            get
            {
                if (_service == null && OemConfig.CurrentOEMInfo != null)
                {
                    // The client gets the machine fingerprint as the pair strings joined by "|",
                    // e.g. "CPU:a_HD:b|HD:b_MB:c|CPU:a_MB:c".
                    _service = new stLicensesServiceClient(OemConfig.CurrentOEMInfo.LicenseServiceAddress, OemConfig.CurrentOEMInfo.WebsitePrefix, string.Join("|", OemConfig.MachineSerials()), OemConfig.CurrentOEMInfo.SoftwareProductName);
                }
                return _service;
            }
        }
        public static IOEMInfo CurrentOEMInfo { get; set; }
        public static stProductLicense CurrentLicense;
        /// <summary>
        /// The getter builds a license from Program.DemoTemplate when none is loaded, so it never
        /// reads null. The setter has no such guard and needs CurrentLicense to be set already.
        /// </summary>
        public static bool CurrentLicenseIsDemo
        {
            get
            {
                if (CurrentLicense == null)
                {
                    CurrentLicense = new stProductLicense(Program.DemoTemplate);
                }
                return CurrentLicense.LicenseTemplate.HasFlag("IsDemo");
            }
            set
            {
                CurrentLicense.LicenseTemplate.SetFlag("IsDemo", value);
            }
        }
        public static IEnumerable<string> MachineSerials()
        {
            // Returns a new list copied from the cache, so callers cannot change the cached array.
            if (s_machine_serials != null)
            {
                return s_machine_serials.ToList();
            }
            ManagementObjectSearcher hd_info_query = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            ManagementObjectSearcher proc_info_query = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
            ManagementObjectSearcher mb_info_query = new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");
            ManagementObjectSearcher net_info_query = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapter");
            ManagementObjectSearcher mobodev_info_query = new ManagementObjectSearcher("SELECT * FROM Win32_MotherboardDevice WHERE PhysicalAdapter = true");
            List<string> unique_hadrware_ids = new List<string>();
            // Keeps an identifier only if it is non-empty, has no space and does not contain "no"
            // in any letter case. Colons are removed and the hardware kind is put in front, so the
            // MAC "00:1A:2B:3C:4D:5E" becomes "NET:001A2B3C4D5E".
            Func<string, object, bool> add_id_func = (hwd_name, hwid) =>
            {
                string id = hwid == null ? "" : hwid.ToString();
                if (!string.IsNullOrEmpty(id) && id.IndexOf(" ") == -1 && id.IndexOf("no", StringComparison.InvariantCultureIgnoreCase) == -1)
                    unique_hadrware_ids.Add(hwd_name + ":" + id.Replace(":", "").Trim());
                return true;
            };
            // Each WMI class is queried inside its own try with an empty catch, so a class that
            // fails only leaves its own identifiers out. The query order CPU, HD, MB, NET sets the
            // order in which pairs are built.
            try
            {
                foreach (ManagementObject queryObj in proc_info_query.Get())
                {
                    add_id_func("CPU", queryObj["ProcessorId"]);
                }
            }
            catch { }


            try
            {
                foreach (ManagementObject queryObj in hd_info_query.Get())
                {
                    add_id_func("HD", queryObj["SerialNumber"]);
                }
            }
            catch { }

            try
            {
                foreach (ManagementObject queryObj in mb_info_query.Get())
                {
                    add_id_func("MB", queryObj["SerialNumber"]);
                }
            }
            catch { }

            try
            {
                // An adapter counts only if it has a PNP device ID that does not start with ROOT
                // and its name contains none of the listed words, such as Miniport, Tunnel or
                // Virtual. This keeps software and virtual adapters out of the fingerprint.
                foreach (var nic in net_info_query.Get())
                {
                    string deviceId = (nic["PNPDeviceID"] ?? "").ToString();
                    string name = (nic["Name"] ?? "").ToString();
                    if (!string.IsNullOrEmpty(deviceId) &&
                        !deviceId.StartsWith("ROOT") &&
                        name.IndexOf("WAN ", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        name.IndexOf("NDIS ", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        name.IndexOf("Microsoft", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        name.IndexOf("Miniport", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        name.IndexOf("Tunnel", StringComparison.InvariantCultureIgnoreCase) == -1 &&
                        name.IndexOf("Virtual", StringComparison.InvariantCultureIgnoreCase) == -1
                       )
                        add_id_func("NET", nic["MacAddress"]);
                }
            }
            catch { }
            // Builds up to three pairs of identifiers of different kinds. In each pass, every
            // identifier adds at most one new pair, formed with the first later identifier of
            // another kind. With CPU:a, HD:b, MB:c, pass one adds CPU:a_HD:b and HD:b_MB:c; pass
            // two skips the existing CPU:a_HD:b, adds CPU:a_MB:c and stops at three.
            List<string> pair_package = new List<string>();

            //combine all with all if exist less than 3 hardware IDs
            for (int i = 0; i < 3; i++)
            {
                for (int u1 = 0; u1 < unique_hadrware_ids.Count; u1++)
                {
                    string hwd_name = unique_hadrware_ids[u1].Split(':').First();
                    for (int u2 = u1 + 1; u2 < unique_hadrware_ids.Count; u2++)
                    {
                        string hwd_name_2 = unique_hadrware_ids[u2].Split(':').First();
                        // Two identifiers of the same kind, such as two disks, are never paired,
                        // so a machine that yields only one kind of identifier gets no pairs.
                        if (hwd_name != hwd_name_2)
                        {
                            string pair_id = unique_hadrware_ids[u1] + "_" + unique_hadrware_ids[u2];
                            if (!pair_package.Contains(pair_id))
                            {
                                pair_package.Add(pair_id);
                                break;
                            }
                        }
                    }
                    if (pair_package.Count >= 3) break;
                }
                if (pair_package.Count >= 3) break;
            }
            // One or two pairs are padded to three by repetition: [p] becomes [p,p,p] and [a,b]
            // becomes [a,b,a]. With no pairs the list stays empty.
            if (pair_package.Count > 0 && pair_package.Count < 3)
            {
                pair_package.AddRange(pair_package);
                pair_package.AddRange(pair_package);
                pair_package = pair_package.Take(3).ToList();
            }
            // An empty result is cached as well, so a machine that yielded no identifiers is not
            // queried again.
            s_machine_serials = pair_package.ToArray();
            return pair_package;
        }

        static void SerializeToFile(object obj, string filename, bool overwrite = false)
        {
            // Without overwrite, an existing file is left untouched and nothing is written.
            if (!overwrite && File.Exists(filename)) return;
            if (!Directory.Exists(Path.GetDirectoryName(filename)))
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
            // FileMode.Create truncates any existing file before the XML is written.
            using (FileStream FS = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                var serializer = new XmlSerializer(obj.GetType());
                serializer.Serialize(FS, obj);
            }
        }
        static T DeserializeFile<T>(string filename)
        {
            return (T)DeserializeFile(filename, typeof(T));
        }
        static object DeserializeFile(string filename, Type T)
        {
            object result = null;
            // The file is read outside the try, so a missing or unreadable file throws to the
            // caller. Only parse failures are swallowed, and they give null.
            var fileContent = File.ReadAllText(filename);
            try
            {
                // The text is re-encoded as ASCII, so any non-ASCII character turns into '?'
                // before parsing. DTDs are prohibited and no resolver is set, so no external
                // entities are fetched.
                using (var stream = new MemoryStream(Encoding.ASCII.GetBytes(fileContent)))
                using (var xmlReader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    XmlSerializer reader = new XmlSerializer(T);
                    result = reader.Deserialize(xmlReader);
                }
            }
            catch { }
            return result;
        }
        /// <summary>
        /// Serializes obj to XML, Base64-encodes it, AES-encrypts that string using the application
        /// title written twice as the key argument, and writes the result as UTF-8 text. Disposing
        /// the writer also closes the given stream.
        /// </summary>
        static void serializeEncrypted(object obj, Stream stream)
        {
            using (MemoryStream memorystream = new MemoryStream())
            {
                XmlSerializer formatter = new XmlSerializer(obj.GetType());
                formatter.Serialize(memorystream, obj);
                using (StreamWriter writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    var buffer =
                        stStringCrypt.EncryptAES(
                            Convert.ToBase64String(memorystream.ToArray()),
                            OemConfig.CurrentOEMInfo.ApplicationTitle + OemConfig.CurrentOEMInfo.ApplicationTitle);
                    writer.Write(buffer);
                }
            }
        }
        /// <summary>
        /// Undoes serializeEncrypted with the same title-based key and closes the stream. Any
        /// failure, such as a wrong key, bad Base64 or invalid XML, returns default(T), which is
        /// null for the credential array.
        /// </summary>
        static T deserializeEncrypted<T>(Stream stream)
        {
            try
            {
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    using (var memorystream = new MemoryStream(Convert.FromBase64String(
                        stStringCrypt.DecryptAES(reader.ReadToEnd(), OemConfig.CurrentOEMInfo.ApplicationTitle + OemConfig.CurrentOEMInfo.ApplicationTitle))))
                    using (var xmlReader = XmlReader.Create(memorystream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    {
                        XmlSerializer formatter = new XmlSerializer(typeof(T));
                        return (T)formatter.Deserialize(xmlReader);
                    }
                }
            }
            catch 
            {
                return default(T);
            }
        }
     
        /// <summary>
        /// Needs CurrentOEMInfo to be set. With a path, it reads saved credentials and logs in,
        /// then loads the license file and refreshes it if needed. It then always shows the license
        /// dialog and saves the buffer that results. Without a path, it skips all of that and only
        /// runs the status checks on whatever CurrentLicense already holds.
        /// </summary>
        public static void InitLicense(string license_file_path)
        {
            TripleEncryptedBuffer<stProductLicense> currentBuffer = null;
            IEnumerable<string> MachSerials = MachineSerials();
            string[] login_credentials = null;
            if (!string.IsNullOrEmpty(license_file_path))
            {
                string dirname = Path.GetDirectoryName(license_file_path);
                if (!Directory.Exists(dirname))
                    Directory.CreateDirectory(dirname);
                // Saved credentials are kept next to the license file with ".auth" appended, so
                // "lic.dat" gives "lic.dat.auth".
                string auth_key_file_path = license_file_path + ".auth";
                if (File.Exists(auth_key_file_path))
                {
                    using (var fsauth = File.OpenRead(auth_key_file_path))
                    {
                        login_credentials = deserializeEncrypted<String[]>(fsauth);
                        // Logs in only when the file decrypts to exactly two non-empty strings,
                        // the user name and then the password. Otherwise the login is left to the
                        // dialog.
                        if (login_credentials != null && login_credentials.Length == 2 &&
                            !string.IsNullOrEmpty(login_credentials[0]) && !string.IsNullOrEmpty(login_credentials[1]))
                        {
                            web_service.Login(login_credentials[0], login_credentials[1]);
                        }
                    }
                }
                if (File.Exists(license_file_path))
                {
                    try
                    {
                        currentBuffer = DeserializeFile<TripleEncryptedBuffer<stProductLicense>>(license_file_path);
                        // An unparseable file gives null here, so the dereference throws and the
                        // empty catch leaves no license loaded. A buffer with fewer than three
                        // entries is replaced by a fresh one from the service when a user is
                        // logged in.
                        if (currentBuffer.buffers.Count < 3 && !string.IsNullOrEmpty(web_service.Username))
                        {
                            currentBuffer = web_service.GetApplicationLicense();
                        }
                        CurrentLicense = currentBuffer.GetLicense(MachSerials);
                        // A buffer that yields no license for this machine's serials is dropped,
                        // so the later code does not reuse it.
                        if (CurrentLicense == null) currentBuffer = null;
                    }
                    catch { }
                }
                // Saves the credentials again each time the login state changes while logged in,
                // deleting the old file first. A failed delete is ignored.
                EventHandler login_status_handler = (sender, e) =>
                {
                    if (web_service.IsLoggedIn(false) && !string.IsNullOrEmpty(web_service.Username) && !string.IsNullOrEmpty(web_service.Password))
                    {
                        if (File.Exists(auth_key_file_path))
                        {
                            try
                            {
                                File.Delete(auth_key_file_path);
                            }
                            catch { }
                        }
                        using (var fsauth = File.OpenWrite(auth_key_file_path))
                        {
                            serializeEncrypted(new string[] { web_service.Username, web_service.Password }, fsauth);
                        }
                    }
                };
                web_service.LoginStatusChaged += login_status_handler;
                // The dialog is modal and blocks until it is closed. The service's browser control
                // is placed in the dialog's central panel and opens the carousel page when already
                // logged in, otherwise the login page.
                using (LicenseForm licenseDialog = new LicenseForm(web_service, CurrentLicense))
                {
                    licenseDialog.TopMost = true;

                    licenseDialog.Height = 850;
                    web_service.ClientBrowserUI.Parent = licenseDialog.CentralPanel;
                    if (web_service.IsLoggedIn(false)) web_service.ClientBrowserUI.Navigate(CurrentOEMInfo.LicenseServiceAddress + "/" + CurrentOEMInfo.WebsitePrefix + "/Home/Carousel");
                    else web_service.ClientBrowserUI.Navigate(CurrentOEMInfo.LicenseServiceAddress + "/" + CurrentOEMInfo.WebsitePrefix + "/Account/Login");
                    licenseDialog.BringToFront();
                    licenseDialog.ShowDialog();
                    // The dialog's buffer replaces anything loaded from disk. If it is null, the
                    // service is asked for the account's license instead.
                    currentBuffer = licenseDialog.LicenseBuffer;
                    // The credentials are also saved after the dialog closes, whether or not the
                    // handler ran.
                    if (!string.IsNullOrEmpty(web_service.Username) && !string.IsNullOrEmpty(web_service.Password))
                    {
                        if (File.Exists(auth_key_file_path))
                        {

                            try
                            {
                                File.Delete(auth_key_file_path);
                            }
                            catch { }
                        }
                        using (var fsauth = File.OpenWrite(auth_key_file_path))
                        {
                            serializeEncrypted(new string[] { web_service.Username, web_service.Password }, fsauth);
                        }
                    }
                    if (currentBuffer == null)
                    {
                        currentBuffer = web_service.GetApplicationLicense();
                    }
                    // The new buffer overwrites the license file even when it yields no license
                    // for this machine.
                    if (currentBuffer != null)
                    {
                        CurrentLicense = currentBuffer.GetLicense(MachSerials);
                        SerializeToFile(currentBuffer, license_file_path, true);
                    }
                }
                // Detaching the handler stops later login changes from rewriting the credentials
                // file.
                web_service.LoginStatusChaged -= login_status_handler;
            }
            // Derives the license again from the final buffer. When no buffer was obtained,
            // CurrentLicense keeps its earlier value.
            if (currentBuffer != null) CurrentLicense = currentBuffer.GetLicense(MachSerials);
            stProductLicense.LicenseState status = 0;
            if (CurrentLicense != null)
            {
                // The server's state is used when the server is reachable. Offline, the state
                // stored in the license is used, so the check below sees no change.
                status = web_service.IsServerReacheable(false) ? web_service.GetLicenseState(CurrentLicense) : CurrentLicense.LicenseStatus;
                // A changed state or a missing license file triggers a fresh download, which is
                // written back to disk.
                if (CurrentLicense.LicenseStatus != status || !File.Exists(license_file_path))
                {
                    currentBuffer = web_service.GetApplicationLicense();
                    if (currentBuffer != null)
                    {
                        CurrentLicense = currentBuffer.GetLicense(MachSerials);
                        SerializeToFile(currentBuffer, license_file_path, true);
                    }
                }
            }

            // From here on a license object exists: an empty demo built from Program.DemoTemplate
            // is used when none was obtained.
            if (CurrentLicense == null) CurrentLicense = stProductLicense.EmptyDemo(Program.DemoTemplate);
            {
                string notice_msg = "";
                // No downgrade is made right after registration. Otherwise the checks run in
                // order: an expired non-demo license, then any banned license, then a non-demo
                // license in state NoLicense. Each case is replaced by an empty demo with a
                // matching message.
                if (!web_service.JustRegistered)
                {
                    if ((status & stProductLicense.LicenseState.Expired) == stProductLicense.LicenseState.Expired 
                        && !CurrentLicense.LicenseTemplate.HasFlag("IsDemo") )
                    {
                        CurrentLicense = stProductLicense.EmptyDemo(Program.DemoTemplate);
                        notice_msg = Translations.msgLicenseExpired;
                    }
                    else if ((status & stProductLicense.LicenseState.Banned) == stProductLicense.LicenseState.Banned)
                    {
                        CurrentLicense = stProductLicense.EmptyDemo(Program.DemoTemplate);
                        notice_msg = Translations.msgLicenseBanned;
                    }
                    else if (status == stProductLicense.LicenseState.NoLicense && CurrentLicense != null && !CurrentLicense.LicenseTemplate.HasFlag("IsDemo"))
                    {
                        CurrentLicense = stProductLicense.EmptyDemo(Program.DemoTemplate);
                        notice_msg = Translations.msgLicenseNotExists;
                    }
                }
                // When the service reports the license as detached, the local file is deleted, so
                // it is not found on the next run. The in-memory license stays for this session.
                if (web_service.LicenseDetached)
                {
                    try
                    {
                        if (File.Exists(license_file_path))
                        {
                            File.Delete(license_file_path);
                        }
                    }
                    catch { }
                }
                if (CurrentLicense == null) CurrentLicense = new stProductLicense(Program.DemoTemplate);
                // A demo OEM always turns the demo flag on, but a non-demo OEM never clears it.
                if (CurrentOEMInfo.IsDemo && !CurrentLicenseIsDemo) CurrentLicenseIsDemo = CurrentOEMInfo.IsDemo;
                // A license whose expiry year is 1970 or earlier, including DateTime.MinValue,
                // takes the OEM's expiration date instead, which for DefaultOEMInfo is a fixed
                // far-future date.
                if (CurrentLicense.ExpirationDate.Year <= 1970) CurrentLicense.ExpirationDate = CurrentOEMInfo.ExpirationDate;
            }
        }
        /// <summary>
        /// Throws when there is no client because CurrentOEMInfo is unset, or when no user is
        /// logged in. Otherwise it returns the service's user record typed as object, so callers
        /// must cast it.
        /// </summary>
        public static object GetUserInfo()
        {
            if (web_service == null || !web_service.IsLoggedIn(false))
                throw new Exception("API Service not connected!");
            return web_service.GetUserInfo();
        }
    }
}
