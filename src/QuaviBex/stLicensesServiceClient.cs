/*
 * Talks to a licensing web service over HTTP and drives an embedded WebBrowser that shows the
 * account pages. Each public license operation calls CheckLoggedIn, clears m_LastError and goes
 * through InvokePostMethod or InvokeGetMethod. Those helpers put Basic credentials and fixed
 * headers on the shared HttpClient, block on the task and deserialize the JSON reply. Along the
 * way they update m_host_reachable and m_LastError. Sign-in typed into the browser is caught by
 * the Navigating handler, which calls Login after a timer tick. TripleEncryptedBuffer holds one
 * AES-encrypted, Base64 BinaryFormatter image of a value per key, and GetLicense returns the first
 * image that a key decrypts and deserializes.
 */
using Newtonsoft.Json;


using QuaviBex.Encryption;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace QuaviBex
{
    public class stLicensesServiceClient : IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every instance and overwritten by each constructor; it stays
        /// "" if the environment lookup throws. Only POST calls send it, as the
        /// RenderComputerUserName header.
        /// </summary>
        private static string g_LocalUserDomainName = "";
        /// <summary>
        /// Both must be non-empty for a request to carry a Basic header; Login resets them to "" on
        /// failure and LogOut always does.
        /// </summary>
        private string m_username = "", m_password = "";
        /// <summary>
        /// Assigned in the first constructor, so the chained constructor finds it non-empty and
        /// keeps that value.
        /// </summary>
        private readonly string m_userAgentString;
        private const int URLMON_OPTION_USERAGENT = 0x10000001;
        private const int URLMON_OPTION_USERAGENT_REFRESH = 0x10000002;

        [System.Runtime.InteropServices.DllImport("urlmon.dll", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(
            int dwOption, string pBuffer, int dwBufferLength, int dwReserved);

        public string Username { get { return m_username; } }
        public string Password { get { return m_password; } }
        const int maxTimeoutSeconds = 120;
        /// <summary>
        /// Set true by onWebBrowserNavigated when a path contains ConfirmEmailNeeded; nothing here
        /// resets it.
        /// </summary>
        public bool JustRegistered { get; set; }
        /// <summary>
        /// Set true by DetachLicense on the exact reply "License Detached" and false by
        /// GetApplicationLicense when at least one buffer comes back.
        /// </summary>
        public bool LicenseDetached { get; set; }

        //Events
        public event EventHandler LoginStatusChaged;

        //Private
        private string m_baseWebsitePath = "";
        private string m_baseWebservicePath = "";
        private HttpClient m_client = new HttpClient();
        private string m_machine_serials;
        private string m_productName;
        /// <summary>
        /// Starts false and becomes true once any reply body is read and parsed. Only
        /// analyseException sets it false, on connect or name-resolution failure. CheckLoggedIn
        /// does nothing while it is false.
        /// </summary>
        private bool m_host_reachable = false;
        /// <summary>
        /// Holds the text of a server {"Message":...} reply; each public operation clears it before
        /// sending its request.
        /// </summary>
        private string m_LastError = "";
        private WebBrowser m_webBrowser = null;
        /// <summary>
        /// Cached result of the last server IsLoggedIn query; IsLoggedIn() without an argument
        /// returns it without a request.
        /// </summary>
        private bool m_LoggedIn;

        public string LastError
        {
            get
            {
                return m_LastError;
            }
        }

        /// <summary>
        /// Example: service_address "S" and website_prefix "P" give the website path "S/P/" and the
        /// service path "S/api/lcsmgr/". Request URLs are these paths with the method name and
        /// query appended.
        /// </summary>
        public stLicensesServiceClient(string service_address, string website_prefix, string machine_token, string product_name)
        {
            try
            {
                // A failure here is swallowed and leaves the previous shared value in place.
                g_LocalUserDomainName = string.Format("ComputerName:{0}|UserName:{1}", Environment.MachineName, Environment.UserName);
            }
            catch
            {
            }

            m_baseWebsitePath = service_address + "/" + website_prefix + "/";
            m_baseWebservicePath = service_address + "/api/lcsmgr/";
            m_machine_serials = machine_token;
            m_productName = product_name;

            m_client.BaseAddress = new Uri(m_baseWebservicePath);
            m_client.DefaultRequestHeaders.Accept.Clear();
            m_client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Sets the process-wide ServicePointManager callback, so each new instance replaces it
            // for every connection in the process. A certificate is accepted only when the SSL
            // policy check reports no errors.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = delegate (object obj, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors)
            {
                return errors == System.Net.Security.SslPolicyErrors.None;
            };
            // The readonly field is still null at this point, so the user agent is always built
            // here from the application version and the OEM website prefix.
            if (string.IsNullOrEmpty(m_userAgentString))
            {
                m_userAgentString = string.Format("alvoFenRender/{0} (alvoFen {1} Render App)", Application.ProductVersion, ZalleLor.OemConfig.CurrentOEMInfo.WebsitePrefix);
            }
            // Starts rundll32 with the Internet Options clear-tracks entry and argument 2 each
            // time a client is built; the process is not waited on.
            System.Diagnostics.Process.Start("rundll32.exe", "InetCpl.cpl,ClearMyTracksByProcess 2");
        }

        /// <summary>
        /// The chained constructor runs first, so the URLs, headers and user agent exist before the
        /// credentials are stored. A browser passed in is stored directly and gets no event
        /// handlers until it is assigned through ClientBrowserUI.
        /// </summary>
        public stLicensesServiceClient(string service_address, string website_prefix, string username, string password, string machine_token, string product_name, WebBrowser clientBrowser)
            : this(service_address, website_prefix, machine_token, product_name)
        {
            m_username = username;
            m_password = password;
            m_webBrowser = clientBrowser;

            try
            {
                g_LocalUserDomainName = string.Format("ComputerName:{0}|UserName:{1}", Environment.MachineName, Environment.UserName);
            }
            catch
            {
            }

            if (string.IsNullOrEmpty(m_userAgentString))
            {
                m_userAgentString = string.Format(
                    "alvoFenRender/{0} (alvoFen {1} Render App)",
                    Application.ProductVersion,
                    ZalleLor.OemConfig.CurrentOEMInfo.WebsitePrefix);
            }
        }

        /// <summary>
        /// Stores the credentials first so the sign-in POST carries them as Basic auth. The sign-in
        /// reply is discarded, and success is decided by a server IsLoggedIn query. On success
        /// CheckLoggedIn may close the browser host form; on failure the stored credentials are
        /// cleared. The Authorization header already set on the shared client stays until LogOut
        /// removes it.
        /// </summary>
        public void Login(string username, string password)
        {
            m_username = username;
            m_password = password;

            InvokePostMethod<SignInStatus>("AuthenticateUsingHeaders");
            m_LoggedIn = IsLoggedIn(true);
            if (m_LoggedIn)
            {
                m_username = username;
                m_password = password;

                CheckLoggedIn();
            }

            if (!m_LoggedIn)
            {
                m_username = "";
                m_password = "";
            }
        }

        /// <summary>
        /// Walks the InnerException chain to the first WebException. Example: an AggregateException
        /// wrapping an HttpRequestException that wraps a WebException with NameResolutionFailure
        /// marks the host unreachable. Other statuses, or no WebException at all, leave
        /// reachability unchanged.
        /// </summary>
        private void analyseException(Exception ex)
        {
            for (; ex != null; ex = ex.InnerException)
            {
                if (ex is WebException)
                {
                    break;
                }
            }

            if (ex != null)
            {
                WebException webEx = ex as WebException;
                if (webEx.Status == WebExceptionStatus.ConnectFailure || webEx.Status == WebExceptionStatus.NameResolutionFailure)
                {
                    m_host_reachable = false;
                }
            }
        }

        /// <summary>
        /// Builds an absolute Uri from the chosen base path plus url, which may carry a query
        /// string. It blocks on the task and returns default(T) when the request faults, the body
        /// fails to parse or the JSON is null; for bool that result is false.
        /// </summary>
        private T InvokeGetMethod<T>(string url, bool is_webservice_call = true)
        {
            object retObject = null;
            Uri address = new Uri((is_webservice_call ? m_baseWebservicePath : m_baseWebsitePath) + url);

            // DefaultRequestHeaders persist, so this header goes on every later request of this
            // client, including ones made after the stored credentials are cleared.
            if (!String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password))
            {
                m_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", Username, Password))));
            }
            // Added only once; the Contains check stops a second User-Agent value from piling up.
            if (!m_client.DefaultRequestHeaders.Contains("User-Agent"))
            {
                m_client.DefaultRequestHeaders.Add("User-Agent", m_userAgentString);
            }
            var response = m_client.GetAsync(address);
            if (response != null)
            {
                // IsFaulted is read right after the request starts, so a failure that happens
                // later surfaces as an AggregateException from Result inside the try block.
                if (response.IsFaulted)
                {
                    analyseException(response.Exception);
                }
                else
                {
                    try
                    {
                        var contentStream = response.Result.Content;
                        var content = contentStream.ReadAsStringAsync();
                        // The body is parsed whatever the HTTP status code is.
                        retObject = JsonConvert.DeserializeObject<T>(content.Result);
                        m_host_reachable = true;
                        // Reached only if parsing into T did not throw. Example: {"Message":"Bad"}
                        // is 17 characters; Substring(12, 3) skips the 12-character prefix, drops
                        // the closing quote and brace, and gives "Bad".
                        if (content.Result.StartsWith("{\"Message\":"))
                        {
                            m_LastError = content.Result.Substring(12, content.Result.Length - 14);
                        }
                    }
                    catch (Exception ex)
                    {
                        analyseException(ex);
                    }
                }
            }

            if (retObject == null)
            {
                return default(T);
            }

            return (T)retObject;
        }

        /// <summary>
        /// Works like InvokeGetMethod but also sends the machine and user header and a JSON body; a
        /// null postData serializes to the text null. It retries once with a renamed product when
        /// the server rejects the product name.
        /// </summary>
        private T InvokePostMethod<T>(string url, object postData = null, bool is_webservice_call = true)
        {
            object retObject = null;
            Uri address = new Uri((is_webservice_call ? m_baseWebservicePath : m_baseWebsitePath) + url);

            if (!String.IsNullOrEmpty(Username) && !String.IsNullOrEmpty(Password))
            {
                m_client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(ASCIIEncoding.ASCII.GetBytes(string.Format("{0}:{1}", Username, Password))));
            }
            // The value is fixed on the first POST of this client; later changes to the shared
            // field are not sent because the header already exists.
            if (!m_client.DefaultRequestHeaders.Contains("RenderComputerUserName"))
            {
                m_client.DefaultRequestHeaders.Add("RenderComputerUserName", g_LocalUserDomainName);
            }
            if (!m_client.DefaultRequestHeaders.Contains("User-Agent"))
            {
                m_client.DefaultRequestHeaders.Add("User-Agent", m_userAgentString);
            }

            var content = new StringContent(
                    JsonConvert.SerializeObject(postData)
                );
            var response = m_client.PostAsync(address.AbsoluteUri, content);

            if (response != null)
            {
                string errorMsg = "";
                if (response.IsFaulted)
                {
                    analyseException(response.Exception);
                }
                else
                {
                    try
                    {
                        var contentStream = response.Result.Content;
                        var contentPart = contentStream.ReadAsStringAsync();
                        if (!string.IsNullOrEmpty(contentPart.Result))
                        {
                            // Keeps the raw body so the catch block can report it when parsing
                            // into T fails; it is cleared again once parsing succeeds.
                            errorMsg = contentPart.Result;
                        }
                        retObject = JsonConvert.DeserializeObject<T>(contentPart.Result);
                        if (contentPart.Result.StartsWith("{\"Message\":"))
                        {
                            m_LastError = contentPart.Result.Substring(12, contentPart.Result.Length - 14);
                        }

                        errorMsg = "";
                        m_host_reachable = true;
                    }
                    catch (Exception ex)
                    {
                        // Example: when T is a license type and the body is {"Message":"Invalid
                        // Product Name!"}, parsing throws and m_LastError becomes "Invalid Product
                        // Name!".
                        if (errorMsg.StartsWith("{\"Message\":"))
                        {
                            errorMsg = errorMsg.Substring(12, errorMsg.Length - 14);
                        }
                        m_LastError = errorMsg;
                        analyseException(ex);
                    }

                    // Example: product "X Render" becomes "X Render V2" for all later calls, and
                    // "productName=X Render" in the query is rewritten before posting again. The
                    // recursion stops because the new name no longer ends with " Render". A url
                    // without productName is posted unchanged a second time.
                    if (m_LastError == "Invalid Product Name!" && m_productName.EndsWith(" Render", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var oldProductName = m_productName;
                        m_productName += " V2";
                        m_LastError = "";
                        retObject = InvokePostMethod<T>(url.Replace("productName=" + oldProductName, "productName=" + m_productName), postData, is_webservice_call);
                    }

                }
            }

            if (retObject == null)
            {
                return default(T);
            }

            return (T)retObject;
        }

        /// <summary>
        /// Creates and configures a new browser when there is none or it has been disposed. It sets
        /// the urlmon session user agent so browser requests carry m_userAgentString, and wires the
        /// three handlers. Note that reading this property can therefore create a browser.
        /// </summary>
        public WebBrowser ClientBrowserUI
        {
            get
            {
                if (m_webBrowser == null || m_webBrowser.IsDisposed)
                {
                    m_webBrowser = new WebBrowser()
                    {
                        Dock = DockStyle.Fill,
                        IsWebBrowserContextMenuEnabled = false,
                        WebBrowserShortcutsEnabled = true,
                        ScrollBarsEnabled = true,
                        AllowNavigation = true,
                        AllowWebBrowserDrop = false,
                        ScriptErrorsSuppressed = true
                    };
                    UrlMkSetSessionOption(URLMON_OPTION_USERAGENT_REFRESH, null, 0, 0);
                    UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, m_userAgentString, m_userAgentString.Length, 0);
                    UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, m_userAgentString, m_userAgentString.Length, 0);
                    m_webBrowser.Navigated += onWebBrowserNavigated;
                    m_webBrowser.Navigating += onWebBrowserNavigating;
                    m_webBrowser.DocumentCompleted += onWebBrowserDocumentCompleted;
                }
                return m_webBrowser;
            }
            // Unhooks the old browser so its events no longer drive this client. The value must
            // not be null, because handlers are attached to it without a check.
            set
            {
                if (m_webBrowser != null && !m_webBrowser.IsDisposed)
                {
                    m_webBrowser.Navigated -= onWebBrowserNavigated;
                    m_webBrowser.Navigating -= onWebBrowserNavigating;
                    m_webBrowser.DocumentCompleted -= onWebBrowserDocumentCompleted;
                    m_webBrowser = null;
                }
                m_webBrowser = value;
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT_REFRESH, null, 0, 0);
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, m_userAgentString, m_userAgentString.Length, 0);
                m_webBrowser.Navigated += onWebBrowserNavigated;
                m_webBrowser.Navigating += onWebBrowserNavigating;
                m_webBrowser.DocumentCompleted += onWebBrowserDocumentCompleted;
            }
        }

        /// <summary>
        /// Does nothing until some reply has been received, and uses the cached login flag rather
        /// than asking the server. When not logged in and the browser is on screen (has a Parent),
        /// it navigates to the login page unless it already shows one of the four account pages.
        /// </summary>
        private void CheckLoggedIn()
        {
            if (!m_host_reachable)
            {
                return;
            }
            if (!IsLoggedIn())
            {
                if (ClientBrowserUI.Parent != null
                    && ClientBrowserUI.Url.ToString() != m_baseWebsitePath + "Account/Login"
                    && ClientBrowserUI.Url.ToString() != m_baseWebsitePath + "Account/Register"
                    && ClientBrowserUI.Url.ToString() != m_baseWebsitePath + "Account/ForgotPassword"
                    && ClientBrowserUI.Url.ToString() != m_baseWebsitePath + "Home/ConfirmEmailNeeded")
                {
                    ClientBrowserUI.Navigate(m_baseWebsitePath + "Account/Login");
                }
            }
            else if (m_webBrowser != null
                && m_webBrowser.Parent != null && m_webBrowser.Parent.Name == "_webBrowserHostForm_")
            {
                m_webBrowser.Navigated -= onWebBrowserNavigated;
                m_webBrowser.Navigating -= onWebBrowserNavigating;
                m_webBrowser.DocumentCompleted -= onWebBrowserDocumentCompleted;

                var form = m_webBrowser.Parent as Form;

                m_webBrowser.Parent = null;
                form.Close();
            }
        }

        /// <summary>
        /// When leaving a page other than Register, it reads the Email and Password field values
        /// from the current document, which are the values just submitted. A one-shot 500 ms timer
        /// then calls Login when there is no session or the values differ from the stored
        /// credentials. Empty fields never trigger a login.
        /// </summary>
        private void onWebBrowserNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (ClientBrowserUI.Document != null
                && !ClientBrowserUI.Document.Url.ToString().EndsWith("Register"))
            {
                var email = ClientBrowserUI.Document.GetElementById("Email");
                var password = ClientBrowserUI.Document.GetElementById("Password");
                if (email != null && password != null)
                {
                    var e_email = email.GetAttribute("value");
                    var e_password = password.GetAttribute("value");
                    // This is the Windows Forms timer, so Tick runs on the UI thread; the handler
                    // disables and disposes it after the first tick.
                    Timer tmr_Login = new Timer() { Interval = 500, Enabled = true };
                    tmr_Login.Tick += (object s, EventArgs ev) =>
                    {
                        if (!IsLoggedIn() || Username != e_email || Password != e_password)
                        {
                            if (e_email != "" && e_password != "")
                            {
                                Login(e_email, e_password);
                            }
                        }
                        tmr_Login.Enabled = false;
                        tmr_Login.Dispose();
                    };
                }
            }
        }

        /// <summary>
        /// On the email-confirmation page it marks the registration and closes the host form
        /// through BeginInvoke, so the close happens after this event returns. CheckLoggedIn runs
        /// on every navigation.
        /// </summary>
        private void onWebBrowserNavigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            if (e.Url.AbsolutePath.IndexOf("ConfirmEmailNeeded") != -1)
            {
                JustRegistered = true;
                if (m_webBrowser != null && m_webBrowser.Parent != null && m_webBrowser.Parent.Name == "_webBrowserHostForm_")
                {
                    Form form = m_webBrowser.Parent as Form;
                    form.BeginInvoke(new MethodInvoker(() =>
                    {
                        m_webBrowser.Parent = null;
                        m_webBrowser.Navigated -= onWebBrowserNavigated;
                        m_webBrowser.Navigating -= onWebBrowserNavigating;
                        m_webBrowser.DocumentCompleted -= onWebBrowserDocumentCompleted;
                        form.Close();
                    }));
                }
            }

            CheckLoggedIn();
        }

        /// <summary>
        /// When the Register page finishes loading, it reads a registry value. If that value parses
        /// as a Guid, it is written into the page's CompanyID input in the default hyphenated
        /// format. A missing key or a non-string value gives null and nothing is filled.
        /// </summary>
        private void onWebBrowserDocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            if (e.Url.AbsolutePath.EndsWith("Register"))
            {
                //load company id
                var regId = Microsoft.Win32.Registry.GetValue(
                    "HKEY_LOCAL_MACHINE\\SOFTWARE\\WOW6432Node\\GalneNiaDID",
                    "CompanyID",
                    "") as string;

                Guid companyID = Guid.Empty;
                if (!string.IsNullOrEmpty(regId)
                    && Guid.TryParse(regId, out companyID))
                {
                    //get Register Input #CompanyID and set the value
                    var comp = (sender as WebBrowser).Document.GetElementById("CompanyID");
                    if (comp != null)
                    {
                        comp.SetAttribute("value", companyID.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the browser only when it has no parent or sits in the dedicated host form,
        /// which is disposed too; a browser hosted elsewhere is left to its owner. After this,
        /// m_client is null and request methods cannot be used.
        /// </summary>
        public void Dispose()
        {
            if (m_webBrowser != null)
            {
                if (m_webBrowser.Parent == null || m_webBrowser.Parent.Name == "_webBrowserHostForm_")
                {
                    if (m_webBrowser.Parent != null)
                    {
                        Form form = m_webBrowser.Parent as Form;
                        m_webBrowser.Parent = null;
                        form.Dispose();
                    }
                    m_webBrowser.Dispose();
                    m_webBrowser = null;
                }
            }
            if (m_client != null)
            {
                m_client.Dispose();
                m_client = null;
            }
        }

        /// <summary>
        /// With checkOnServer the flag is refreshed by a GET, and a failed call yields false. The
        /// event fires on every successful check and on any change: old false and new false raises
        /// nothing, while true followed by true raises it again.
        /// </summary>
        public bool IsLoggedIn(bool checkOnServer = false)
        {
            if (checkOnServer)
            {
                var old = m_LoggedIn;
                m_LoggedIn = InvokeGetMethod<bool>("IsLoggedIn");
                if ((m_LoggedIn || old != m_LoggedIn) && LoginStatusChaged != null)
                {
                    LoginStatusChaged(this, EventArgs.Empty);
                }
            }

            return m_LoggedIn;
        }

        /// <summary>
        /// With checkOnServer the answer comes from the IsLoggedIn GET. Otherwise it is inferred
        /// from the browser: a loaded http page that does not use the browser's error page
        /// template. This path can only set the flag to true, never back to false.
        /// </summary>
        public bool IsServerReacheable(bool checkOnServer = false)
        {

            if (checkOnServer)
            {
                IsLoggedIn(true);
            }
            else if (m_webBrowser != null
                    && !m_webBrowser.IsDisposed
                    && m_webBrowser.ReadyState == WebBrowserReadyState.Complete
                    && m_webBrowser.Url.ToString().StartsWith("http")
                    && !m_webBrowser.IsOffline
                    && m_webBrowser.DocumentText.IndexOf("ErrorPageTemplate.css") == -1)
            {
                m_host_reachable = true;
            }

            return m_host_reachable;
        }

        /// <summary>
        /// The server reply is ignored, and local state is cleared even if the call fails. Removing
        /// the Authorization header makes later requests anonymous.
        /// </summary>
        public void LogOut()
        {
            InvokeGetMethod<bool>("LogOut");
            m_LoggedIn = false;
            m_username = "";
            m_password = "";
            m_client.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// Returns the encrypted wrapper, which the caller decrypts with GetLicense, or null when
        /// the call fails.
        /// </summary>
        public Encryption.TripleEncryptedBuffer<stProductLicense> GetApplicationLicense()
        {
            CheckLoggedIn();
            m_LastError = "";

            var license = InvokePostMethod<Encryption.TripleEncryptedBuffer<stProductLicense>>(
                    string.Format(
                        "GetApplicationLicense?productName={0}&machine_token={1}",
                        m_productName,
                        m_machine_serials));
            if (license != null && license.buffers.Count > 0)
            {
                LicenseDetached = false;
            }
            return license;
        }

        /// <summary>
        /// Returns the server's string, otherwise the server message caught in m_LastError,
        /// otherwise a fixed fallback text.
        /// </summary>
        public string CreateTrialLicense()
        {
            CheckLoggedIn();
            m_LastError = "";

            var lcmsg = InvokePostMethod<string>(
                    string.Format(
                        "AddTrialLicense?productName={0}&machine_token={1}",
                        m_productName,
                        m_machine_serials));
            if (lcmsg == null)
            {
                lcmsg = string.IsNullOrEmpty(m_LastError) ? "Unable to Create Trial License." : m_LastError;
            }
            return lcmsg;
        }

        /// <summary>
        /// The trimmed code must parse as a Guid, or no request is sent. It is sent as typed, not
        /// reformatted, and a null argument throws at Trim.
        /// </summary>
        public string AddVoucherCode(string voucerId)
        {

            voucerId = voucerId.Trim();
            Guid guid = Guid.Empty;
            if (Guid.TryParse(voucerId, out guid))
            {
                CheckLoggedIn();
                m_LastError = "";
                var lcmsg = InvokePostMethod<string>(string.Format("AddVoucherCode?voucerId={0}", voucerId));
                if (lcmsg == null)
                {
                    lcmsg = string.IsNullOrEmpty(m_LastError) ? "Unable to Activate Voucher." : m_LastError;
                }
                return lcmsg;
            }
            return "Invalid Voucher Code";
        }

        /// <summary>
        /// Only the voucher is validated; licenseId is inserted into the query as given.
        /// </summary>
        public string AddUpdateVoucherCode(string voucerId, string licenseId)
        {

            voucerId = voucerId.Trim();
            Guid guid = Guid.Empty;
            if (Guid.TryParse(voucerId, out guid))
            {
                CheckLoggedIn();
                m_LastError = "";
                var lcmsg = InvokePostMethod<string>(string.Format("AddUpdateVoucherCode?voucerId={0}&updatingLicenseId={1}", voucerId, licenseId));
                if (lcmsg == null)
                {
                    lcmsg = string.IsNullOrEmpty(m_LastError) ? "Unable to Activate Voucher." : m_LastError;
                }
                return lcmsg;
            }
            return "Invalid Voucher Code";
        }

        /// <summary>
        /// Returns an empty list rather than null both for an invalid code and for a failed call.
        /// </summary>
        public IList<object> GetLicensesForUpdateVoucher(string voucerId)
        {
            voucerId = voucerId.Trim();
            Guid guid = Guid.Empty;
            if (Guid.TryParse(voucerId, out guid))
            {

                CheckLoggedIn();
                m_LastError = "";
                var lcmsg = InvokePostMethod<IList<object>>(string.Format("GetUpdatableUserLicenseByVoucher?voucher={0}", voucerId));
                if (lcmsg == null)
                {
                    lcmsg = new List<object>();
                }
                return lcmsg;
            }
            return new List<object>();
        }

        /// <summary>
        /// Unlike the voucher lookup, this returns null when the call fails.
        /// </summary>
        public List<ProductLicenseSelection> GetFreeUserLicenses()
        {
            CheckLoggedIn();
            m_LastError = "";
            return InvokePostMethod<List<ProductLicenseSelection>>(
                    string.Format(
                        "GetFreeUserLicenses?productName={0}",
                        m_productName));
        }

        /// <summary>
        /// True only for the exact reply text "License Activated"; any other text or a failure
        /// gives false.
        /// </summary>
        public bool AttachLicense(Guid licenseID)
        {
            CheckLoggedIn();
            m_LastError = "";
            return InvokePostMethod<string>(
                    string.Format(
                        "ActivateLicense?productName={0}&machine_token={1}&licenseID={2}",
                        m_productName,
                        m_machine_serials,
                        licenseID)) == "License Activated";
        }

        /// <summary>
        /// When the call fails, the result is the enum's zero value, because InvokePostMethod
        /// returns default(T).
        /// </summary>
        public stProductLicense.LicenseState GetLicenseState(stProductLicense license)
        {
            CheckLoggedIn();
            m_LastError = "";

            return InvokePostMethod<stProductLicense.LicenseState>(
                string.Format(
                    "GetLicenseState?productName={0}&license_id={1}&activation_id={2}",
                    m_productName,
                    license.LicenseGUID,
                    license.ActivationID));
        }

        public UserInfo GetUserInfo()
        {
            CheckLoggedIn();
            m_LastError = "";
            return InvokePostMethod<UserInfo>("GetUserInfo");
        }

        public bool DetachLicense(Guid licenseId)
        {
            CheckLoggedIn();
            m_LastError = "";
            var desc = InvokePostMethod<string>(string.Format("DetachLicense?licenseId={0}", licenseId));
            if (desc == "License Detached")
            {
                LicenseDetached = true;
            }
            return desc == "License Detached";
        }

        /// <summary>
        /// Only used as the parse target for the sign-in reply, whose value Login discards.
        /// </summary>
        enum SignInStatus
        {
            Success,
            LockedOut,
            RequiresVerification,
            Failure
        }
    }
}
namespace QuaviBex.Encryption
{
    /// <summary>
    /// buffers holds one ciphertext per key, in key order, and is a public field so it travels in
    /// the service's JSON reply.
    /// </summary>
    public class TripleEncryptedBuffer<T>
    {
        public List<string> buffers = new List<string>();

        /// <summary>
        /// Keys are tried in order against every buffer, and a null decryption skips to the next
        /// buffer. The first plaintext found is Base64-decoded, deserialized and returned. Any
        /// exception, such as bad Base64, a failed type binding or a wrong cast, abandons that
        /// key's remaining buffers and moves on to the next key. It returns default(T) when nothing
        /// works.
        /// </summary>
        public T GetLicense(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                try
                {
                    foreach (var buffer in buffers)
                    {
                        var decrypetedString = stStringCrypt.DecryptAES(buffer, key);
                        if (decrypetedString != null)
                        {
                            using (var ms = new System.IO.MemoryStream(Convert.FromBase64String(decrypetedString)))
                            {
                                return (T)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter()
                                { AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple, Binder = new DynamicFailSafeBinder() }
                                    .Deserialize(ms);
                            }
                        }
                    }
                }
                catch (Exception) { }
            }

            return default(T);
        }

        /// <summary>
        /// Serializes the same instance once per key and stores the AES-encrypted Base64 text, so
        /// an empty key list leaves buffers empty.
        /// </summary>
        public void SetLicense(IEnumerable<string> keys, T instance)
        {
            buffers.Clear();
            foreach (var key in keys)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter()
                    { Binder = new DynamicFailSafeBinder(), AssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple }.Serialize(ms, instance);
                    var encoded = stStringCrypt.EncryptAES(Convert.ToBase64String(ms.ToArray()), key);
                    buffers.Add(encoded);
                }
            }
        }

        /// <summary>
        /// Rewrites stLicMgm references with a null public key token so they carry the token of the
        /// assembly that holds stSoftwareProduct. It also maps Entity Framework dynamic proxy types
        /// back to entity types in their own assembly.
        /// </summary>
        class DynamicFailSafeBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// Takes the last comma part of the assembly's full name. Example: "...,
            /// PublicKeyToken=abc" gives "abc", and an unsigned assembly gives "null".
            /// </summary>
            string stLicMgrPublicKey = typeof(stSoftwareProduct).Assembly.FullName.Split(',').Last().Replace("PublicKeyToken=", "").Trim();

            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName.IndexOf($"stLicMgm, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") != -1)
                    typeName = typeName.Replace($"stLicMgm, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", $"stLicMgm, Version=1.0.0.0, Culture=neutral, PublicKeyToken={stLicMgrPublicKey}");
                if (assemblyName.IndexOf($"stLicMgm, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null") != -1)
                    assemblyName = assemblyName.Replace($"stLicMgm, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", $"stLicMgm, Version=1.0.0.0, Culture=neutral, PublicKeyToken={stLicMgrPublicKey}");

                if (typeName.StartsWith("System.Data.Entity.DynamicProxies") && assemblyName.StartsWith("EntityFrameworkDynamicProxies-"))
                {
                    // Example: assembly "EntityFrameworkDynamicProxies-Lib, ..." gives "Lib". Type
                    // "System.Data.Entity.DynamicProxies.Order_ABC" has its '_' at index 39, so
                    // Substring(34, 39 - 33 - 1) gives "Order". The first type in Lib whose name
                    // starts with "Order" is then returned.
                    assemblyName = assemblyName.Split(',')[0].Substring("EntityFrameworkDynamicProxies-".Length);
                    typeName = typeName.Substring("System.Data.Entity.DynamicProxies".Length + 1, typeName.LastIndexOf('_') - "System.Data.Entity.DynamicProxies".Length - 1);
                    return System.Reflection.Assembly.Load(assemblyName).GetTypes().Where(t => t.Name.StartsWith(typeName)).FirstOrDefault();
                }

                Type typeToDeserialize = null;


                // A bare type name resolves only in the calling assembly or the core library, so a
                // failure retries with the assembly name appended.
                typeToDeserialize = Type.GetType(typeName);
                if (typeToDeserialize == null)
                    typeToDeserialize = Type.GetType(typeName + ", " + assemblyName);
                return typeToDeserialize;
            }
        }
    }
}
