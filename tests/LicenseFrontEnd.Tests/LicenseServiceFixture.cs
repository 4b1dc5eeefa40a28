using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using Xunit;
using ZalleLor;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseFrontEnd.Tests
{
    /// <summary>
    /// Starts the licence service stand-in of stubs/LicenseService on a free loopback port, points
    /// DefaultOEMInfo at it and puts stubs/ on the PATH, as the README's start command does.
    /// </summary>
    public sealed class LicenseServiceFixture : IDisposable
    {
        public const string Email = "user@example.com", Password = "Secret-123";
        readonly Process m_service;

        public string Address { get; }

        public LicenseServiceFixture()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "LicenseFrontEnd.slnx")))
                root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Address = "http://127.0.0.1:" + FreePort();
            Environment.SetEnvironmentVariable("LICENSE_SERVICE_ADDRESS", Address);
            var dll = Directory.GetFiles(Path.Combine(root, "stubs", "LicenseService", "bin"), "LicenseService.dll", SearchOption.AllDirectories).First();
            m_service = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + new Uri(Address).Port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            m_service.StandardOutput.ReadLine();
            OemConfig.CurrentOEMInfo = new DefaultOEMInfo();
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public stLicensesServiceClient NewClient(string address = null, string productName = "Studio Render")
        {
            return new stLicensesServiceClient(address ?? Address, OemConfig.CurrentOEMInfo.WebsitePrefix, "", productName);
        }

        public void Dispose()
        {
            m_service.Kill();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<LicenseServiceFixture>
    {
    }

    /// <summary>
    /// Runs a call that shows the licence dialog on a UI thread of its own, and reaches into the
    /// dialog from the test's thread.
    /// </summary>
    public sealed class DialogRun
    {
        readonly Thread m_thread;
        Exception m_error;

        public LicenseForm Form { get; }

        public DialogRun(Action show)
        {
            var previous = LicenseForm.Instance;
            m_thread = new Thread(() =>
            {
                try { show(); }
                catch (Exception ex) { m_error = ex; }
            });
            m_thread.SetApartmentState(ApartmentState.STA);
            m_thread.Start();
            Form = Eventually(() =>
            {
                if (!m_thread.IsAlive)
                    throw new Exception("the dialog's call ended before the dialog opened", m_error);
                return LicenseForm.Instance != previous && LicenseForm.Instance.IsHandleCreated ? LicenseForm.Instance : null;
            });
        }

        /// <summary>
        /// The service client that the open dialog holds.
        /// </summary>
        public static stLicensesServiceClient Service
        {
            get { return (stLicensesServiceClient)typeof(LicenseForm).GetField("_service", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null); }
        }

        public T Get<T>(Func<T> read)
        {
            return (T)Form.Invoke(read);
        }

        public void Do(Action action)
        {
            Form.Invoke(action);
        }

        public Control Find(string name)
        {
            return Get(() => Form.Controls.Find(name, true).Single());
        }

        public string Text(string name)
        {
            return Get(() => Find(name).Text);
        }

        public bool Enabled(string name)
        {
            return Get(() => Find(name).Enabled);
        }

        public void Click(string name)
        {
            Form.BeginInvoke((Action)(() => ((Button)Find(name)).PerformClick()));
        }

        public string ComboItems()
        {
            return Get(() => string.Join(", ", ((ComboBox)Find("comboBoxLicenseType")).Items.Cast<ProductLicenseSelection>().Select(i => i.LicenseTemplateName)));
        }

        public void Select(string licenseTemplateName)
        {
            Do(() =>
            {
                var combo = (ComboBox)Find("comboBoxLicenseType");
                combo.SelectedIndex = combo.FindStringExact(licenseTemplateName);
            });
        }

        /// <summary>
        /// Waits for the form opened above the dialog that is of type T.
        /// </summary>
        public T Opened<T>() where T : Form
        {
            return Eventually(() => Get(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible)));
        }

        /// <summary>
        /// Waits for a message box, closes it and gives its text (a private field of Mono's form).
        /// </summary>
        public string MessageBoxText()
        {
            var box = Eventually(() => Get(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")));
            var text = Get(() => (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
            box.BeginInvoke((Action)box.Close);
            return text;
        }

        /// <summary>
        /// Closes the dialog (by Start when it is enabled) and waits for the shown call to return.
        /// </summary>
        public void Finish(bool start = true)
        {
            if (start)
                Click("buttonStart");
            else
                Form.BeginInvoke((Action)Form.Close);
            Assert.True(m_thread.Join(30000), "the dialog did not close");
            if (m_error != null)
                throw new Exception("the dialog's call failed", m_error);
        }

        /// <summary>
        /// Waits for read to give expected (the dialog's timer works once a second), else fails.
        /// </summary>
        public static void Eventually<T>(T expected, Func<T> read)
        {
            var last = default(T);
            try
            {
                Eventually(() => Equals(last = read(), expected));
            }
            catch (TimeoutException)
            {
                Assert.Equal(expected, last);
            }
        }

        public static T Eventually<T>(Func<T> probe, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            for (;;)
            {
                var value = probe();
                if (!Equals(value, default(T)))
                    return value;
                if (DateTime.Now > until)
                    throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }
    }
}
