using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using QuaviBex;
using Xunit;
using ZalleLor;
using State = QuaviBex.stProductLicense.LicenseState;

namespace LicenseFrontEnd.Tests
{
    [Collection("service")]
    public class LicenseFormTests
    {
        readonly LicenseServiceFixture m_fixture;

        public LicenseFormTests(LicenseServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        /// <summary>
        /// The form is disposed once ShowDialog returns. Waiting for a non-empty product name lets
        /// the form fill itself before the test reads it.
        /// </summary>
        static DialogRun Dialog(stLicensesServiceClient client, stProductLicense license = null)
        {
            var run = new DialogRun(() =>
            {
                using (var form = new LicenseForm(client, license))
                    form.ShowDialog();
            });
            DialogRun.Eventually(true, () => run.Text("textBoxProductName") != "");
            return run;
        }

        /// <summary>
        /// The client signs in with the account listed in accounts.json before the dialog opens.
        /// </summary>
        DialogRun SignedInDialog(stProductLicense license = null)
        {
            var client = m_fixture.NewClient();
            client.Login(LicenseServiceFixture.Email, LicenseServiceFixture.Password);
            return Dialog(client, license);
        }

        /// <summary>
        /// The template has a name but no flags, so this licence is not a demo. Its expiry is fixed
        /// at 2030-01-01.
        /// </summary>
        static stProductLicense License(State state)
        {
            return new stProductLicense(new stRenderLicenseTemplate() { LicenseTemplateName = "Studio Render Professional" })
            {
                LicenseStatus = state,
                UserName = LicenseServiceFixture.Email,
                LicenseGUID = Guid.NewGuid(),
                ExpirationDate = new DateTime(2030, 1, 1)
            };
        }

        [Fact]
        public void Offline_ShowsDefaultPage_StartStaysEnabled()
        {
            // The file is deleted first, so the check below only passes on a copy written during
            // this run.
            var page = Path.GetTempPath() + "Studio Render_def_web_content.htm";
            File.Delete(page);
            // FreePort returns a port that nothing listens on, so this client cannot reach any
            // service.
            var client = m_fixture.NewClient("http://127.0.0.1:" + LicenseServiceFixture.FreePort());
            client.Login(LicenseServiceFixture.Email, LicenseServiceFixture.Password);

            var run = Dialog(client);

            DialogRun.Eventually(true, () => File.Exists(page));
            Assert.Equal(ZalleLor.Properties.Resources.DefaultWebContent, File.ReadAllText(page));
            // Being offline still leaves Start enabled, but Log Out is disabled.
            Assert.True(run.Enabled("buttonStart"));
            Assert.False(run.Enabled("buttonLogOut"));
            run.Finish();
            Assert.True(LicenseForm.StartRender);
        }

        [Fact]
        public void LicenseCombo_ChoosingALicenseOrTheTrialIsRefused_DialogStaysDemo()
        {
            var run = SignedInDialog();
            // The demo entry comes first, followed by the account's licence for this product and
            // the trial entry.
            DialogRun.Eventually("Demo License, Studio Render Professional, Studio Render Trial License", run.ComboItems);

            run.Select("Studio Render Professional");
            DialogRun.Eventually("No license is activated on this machine.", () => run.Text("labelErrorText"));
            Assert.Equal("Demo", run.Text("textBoxExpiresOn"));
            // This leaves two ticks of the dialog's once-a-second timer before the next choice.
            Thread.Sleep(2000);

            run.Select("Studio Render Trial License");
            DialogRun.Eventually(Translations.msgUnableToActivateTrial + ": This license service issues no trial licenses.", () => run.Text("labelErrorText"));
            // After the trial is refused, the combo goes back to the demo entry.
            Assert.Equal("Demo License", run.Text("comboBoxLicenseType"));
            run.Finish();
        }

        [Fact]
        public void AddVoucher_ShowsWhyTheCodeIsRefused()
        {
            var run = SignedInDialog();
            run.Click("buttonAddVoucher");
            var voucher = run.Opened<frmAddVoucher>();
            // The voucher form belongs to the UI thread, so its controls are set through Invoke.
            run.Do(() =>
            {
                voucher.textBoxVoucherCode.Text = "not-a-voucher";
                ((Button)voucher.AcceptButton).PerformClick();
            });
            Assert.Equal("Invalid Voucher Code", run.MessageBoxText());
            run.Finish();
        }

        [Fact]
        public void ValidLicense_UpdateByVoucherAndDetachAreRefused()
        {
            // A licence in state Ok enables both Update and Detach.
            var run = SignedInDialog(License(State.Ok));
            run.Click("buttonUpdateLicense");
            var voucher = run.Opened<frmAddVoucher>();
            run.Do(() =>
            {
                voucher.textBoxVoucherCode.Text = Guid.NewGuid().ToString();
                ((Button)voucher.AcceptButton).PerformClick();
            });
            Assert.Equal("This voucher code is not valid.", run.MessageBoxText());

            run.Click("buttonDetach");
            // The detach is refused, so the licence stays with its holder.
            DialogRun.Eventually(Translations.msgUnableToDetach, () => run.Text("labelErrorText"));
            Assert.Equal(LicenseServiceFixture.Email, run.Text("textBoxLicenseTo"));
            run.Finish();
        }

        [Fact]
        public void LogOut_SignsOutAndReturnsComboToDemo()
        {
            var run = SignedInDialog();
            DialogRun.Eventually("Demo License, Studio Render Professional, Studio Render Trial License", run.ComboItems);
            run.Click("buttonLogOut");
            DialogRun.Eventually(false, () => run.Enabled("buttonLogOut"));
            // Logging out clears the username on the client that the dialog holds.
            Assert.Equal("", DialogRun.Service.Username);
            Assert.Equal("Demo License", run.Text("comboBoxLicenseType"));
            Assert.False(run.Enabled("buttonStart"));
            // Start is disabled now, so the dialog is closed directly, and StartRender stays
            // false.
            run.Finish(false);
            Assert.False(LicenseForm.StartRender);
        }

        [Fact]
        public void ShowLicensesPage_OpensTheSiteInASecondForm()
        {
            var run = SignedInDialog();
            run.Click("buttonShowLicensesPage");
            // The test waits for any open form that hosts a WebBrowser control.
            var page = DialogRun.Eventually(() => run.Get(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.OfType<WebBrowser>().Any())));
            Assert.True(run.Get(() => page.TopMost));
            run.Do(page.Close);
            run.Finish();
        }

        /// <summary>
        /// Each row gives the state, the name of the expected message resource, and whether Update
        /// and Detach should be enabled. For example, Ok | Suspended allows Detach but not Update.
        /// </summary>
        [Theory]
        [InlineData(State.Ok, "", true, true)]
        [InlineData(State.Ok | State.Suspended, "", false, true)]
        [InlineData(State.Banned, "msgLicenseBanned", false, false)]
        [InlineData(State.Expired, "msgLicenseExpired", false, false)]
        [InlineData(State.NoLicense, "msgLicenseNotExists", false, false)]
        public void LicenseState_DecidesButtonsAndMessage(State state, string message, bool update, bool detach)
        {
            var run = SignedInDialog(License(state));
            // The ?? "" expects an empty label for the row whose resource name is empty.
            Assert.Equal(Translations.ResourceManager.GetString(message) ?? "", run.Text("labelErrorText"));
            Assert.Equal(update, run.Enabled("buttonUpdateLicense"));
            Assert.Equal(detach, run.Enabled("buttonDetach"));
            // The combo is enabled exactly when neither button is. For example, the Banned row
            // expects a usable combo.
            DialogRun.Eventually(!(update || detach), () => run.Enabled("comboBoxLicenseType"));
            run.Finish();
        }

        [Fact]
        public void SignedInDemo_HasNoLicenseButtons_AndAnInvalidStatus()
        {
            var run = SignedInDialog();
            // Being signed in without a licence shows the invalid-status text, and only Add
            // Voucher stays enabled.
            Assert.Equal(Translations.msgLicenseStatusInvalid, run.Text("labelErrorText"));
            Assert.False(run.Enabled("buttonUpdateLicense"));
            Assert.False(run.Enabled("buttonDetach"));
            Assert.True(run.Enabled("buttonAddVoucher"));
            run.Finish();
        }
    }
}
