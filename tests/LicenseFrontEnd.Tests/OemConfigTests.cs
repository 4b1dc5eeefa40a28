/*
 * Tests OemConfig.InitLicense, the call that Program.Main makes, end to end through the dialog.
 * Each test uses its own licence path and resets OemConfig's static client and licence, so each
 * test starts as a fresh program run with no licence file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using QuaviBex;
using QuaviBex.Encryption;
using Xunit;
using ZalleLor;

namespace LicenseFrontEnd.Tests
{
    [Collection("service")]
    public class OemConfigTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a folder of its own.
        /// </summary>
        readonly string m_licensePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "license.xml");

        /// <param name="fixture">the stand-in service that DefaultOEMInfo points at</param>
        public OemConfigTests(LicenseServiceFixture fixture)
        {
            NewProgramRun();
        }

        /// <summary>
        /// Each start of the program has a new service client and no licence yet.
        /// </summary>
        static void NewProgramRun()
        {
            // The private static client is cleared by reflection, so the next InitLicense builds a
            // new one.
            typeof(OemConfig).GetField("_service", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            OemConfig.CurrentLicense = null;
        }

        [Fact]
        public void Start_OpensDialog_StartWritesLicenseFileAndSettlesDemo()
        {
            var run = new DialogRun(() => OemConfig.InitLicense(m_licensePath));
            Assert.Equal("Studio Render License", run.Text("labelProductName"));
            DialogRun.Eventually("Studio Render (Demo License)", () => run.Text("textBoxProductName"));
            Assert.Equal("Demo", run.Text("textBoxLicenseTo"));
            Assert.Equal("Demo", run.Text("textBoxExpiresOn"));
            Assert.NotNull(run.Get(() => run.Form.CentralPanel.BackgroundImage));
            DialogRun.Eventually("Demo License, Studio Render Trial License", run.ComboItems);

            run.Finish();

            // Clicking Start writes the licence file as an XML-serialised TripleEncryptedBuffer
            // and leaves a demo licence that expires on 2099-01-01.
            Assert.True(LicenseForm.StartRender);
            using (var file = File.OpenRead(m_licensePath))
                Assert.NotNull(new XmlSerializer(typeof(TripleEncryptedBuffer<stProductLicense>)).Deserialize(file));
            Assert.True(OemConfig.CurrentLicenseIsDemo);
            Assert.Equal(new DateTime(2099, 1, 1), OemConfig.CurrentLicense.ExpirationDate);
            OemConfig.CurrentLicenseIsDemo = false;
            Assert.False(OemConfig.CurrentLicenseIsDemo);
        }

        [Fact]
        public void SavedCredentials_SignInAtNextStart()
        {
            // There is no client before the first InitLicense, so asking for user info throws.
            var ex = Assert.Throws<Exception>(() => OemConfig.GetUserInfo());
            Assert.Equal("API Service not connected!", ex.Message);

            var run = new DialogRun(() => OemConfig.InitLicense(m_licensePath));
            run.Do(() => DialogRun.Service.Login(LicenseServiceFixture.Email, LicenseServiceFixture.Password));
            DialogRun.Eventually(true, () => run.Enabled("buttonLogOut"));
            // Signing in stores the credentials beside the licence file, in a file named after it
            // with ".auth" added.
            Assert.True(File.Exists(m_licensePath + ".auth"));
            run.Finish();

            NewProgramRun();
            run = new DialogRun(() => OemConfig.InitLicense(m_licensePath));
            // The second run is already signed in from the .auth file when the dialog opens.
            Assert.Equal(LicenseServiceFixture.Email, ((UserInfo)OemConfig.GetUserInfo()).UserEmail);
            DialogRun.Eventually(true, () => run.Enabled("buttonLogOut"));
            run.Finish();
            Assert.True(LicenseForm.StartRender);
        }
    }
}
