using System;
using System.Linq;
using QuaviBex;
using QuaviBex.Encryption;
using Xunit;

namespace LicenseFrontEnd.Tests
{
    [Collection("service")]
    public class ServiceClientTests
    {
        readonly LicenseServiceFixture m_fixture;

        public ServiceClientTests(LicenseServiceFixture fixture)
        {
            m_fixture = fixture;
        }

        [Fact]
        public void SignedIn_ListsAccountAndLicenses_ServiceRefusesEveryLicense()
        {
            using (var client = m_fixture.NewClient())
            {
                var statusChanges = 0;
                // A single successful sign-in raises the event exactly once.
                client.LoginStatusChaged += (s, e) => statusChanges++;
                client.Login(LicenseServiceFixture.Email, LicenseServiceFixture.Password);
                Assert.True(client.IsLoggedIn());
                Assert.Equal(1, statusChanges);
                Assert.Equal(LicenseServiceFixture.Email, client.GetUserInfo().UserEmail);

                var license = client.GetFreeUserLicenses().Single();
                Assert.Equal("Studio Render Professional", license.LicenseTemplateName);
                Assert.False(client.AttachLicense(license.LicenseGUID));
                Assert.Equal("This license cannot be activated on this machine.", client.LastError);
                // The refused GetApplicationLicense still gives a buffer, holding no entries.
                Assert.Empty(client.GetApplicationLicense().buffers);
                Assert.Equal("This license service issues no trial licenses.", client.CreateTrialLicense());
                Assert.Equal("Invalid Voucher Code", client.AddVoucherCode("not-a-voucher"));
                Assert.Equal("This voucher code is not valid.", client.AddVoucherCode(Guid.NewGuid().ToString()));
                Assert.Equal("This voucher code is not valid.", client.AddUpdateVoucherCode(Guid.NewGuid().ToString(), license.LicenseGUID.ToString()));
                Assert.Empty(client.GetLicensesForUpdateVoucher(Guid.NewGuid().ToString()));
                Assert.Equal(stProductLicense.LicenseState.NoLicense, client.GetLicenseState(stProductLicense.EmptyDemo(stRenderLicenseTemplate.DemoTemplate)));
                Assert.False(client.DetachLicense(license.LicenseGUID));
                Assert.False(client.LicenseDetached);

                client.LogOut();
                Assert.False(client.IsLoggedIn());
                Assert.False(client.IsLoggedIn(true));
                // After logging out, IsLoggedIn is false with or without its argument, and the
                // username is empty.
                Assert.Equal("", client.Username);
            }
        }

        [Fact]
        public void WrongPassword_LeavesClientSignedOut()
        {
            using (var client = m_fixture.NewClient())
            {
                client.Login(LicenseServiceFixture.Email, "wrong");
                Assert.False(client.IsLoggedIn());
                Assert.Equal("", client.Username);
                Assert.True(client.IsServerReacheable());
                Assert.Null(client.GetFreeUserLicenses());
                Assert.Equal("Authorization has been denied for this request.", client.LastError);
            }
        }

        [Fact]
        public void UnreachableService_IsNotReachable()
        {
            // Nothing listens on a port from FreePort, so the client is neither reachable nor
            // signed in.
            using (var client = m_fixture.NewClient("http://127.0.0.1:" + LicenseServiceFixture.FreePort()))
            {
                client.Login(LicenseServiceFixture.Email, LicenseServiceFixture.Password);
                Assert.False(client.IsServerReacheable(true));
                Assert.False(client.IsLoggedIn());
            }
        }

        [Fact]
        public void InvalidProductName_RetriesWithV2()
        {
            using (var client = m_fixture.NewClient(productName: "Atelier Render"))
            {
                client.Login(LicenseServiceFixture.Email, LicenseServiceFixture.Password);
                Assert.Equal("Atelier Render Standard", client.GetFreeUserLicenses().Single().LicenseTemplateName);
                Assert.Equal("", client.LastError);
                Assert.Equal("Atelier Render Standard", client.GetFreeUserLicenses().Single().LicenseTemplateName);
            }
        }

        [Fact]
        public void TripleEncryptedBuffer_OpensWithAnyOneFittingKey()
        {
            var template = stRenderLicenseTemplate.DemoTemplate;
            var license = new stProductLicense(template) { UserName = "user", LicenseGUID = Guid.NewGuid(), LicenseStatus = stProductLicense.LicenseState.Ok };
            var buffer = new TripleEncryptedBuffer<stProductLicense>();

            // Each key is a pair of parts, and the licence is stored once under each of the three
            // keys.
            buffer.SetLicense(new[] { "CPU:1_HD:2", "CPU:1_MB:3", "HD:2_MB:3" }, license);

            Assert.Equal(3, buffer.buffers.Count);
            // A single fitting key among the keys given opens the licence. The IsDemo flag on its
            // template also survives the round trip.
            var opened = buffer.GetLicense(new[] { "other", "HD:2_MB:3" });
            Assert.Equal(license.LicenseGUID, opened.LicenseGUID);
            Assert.Equal(license.LicenseStatus, opened.LicenseStatus);
            Assert.True(opened.LicenseTemplate.HasFlag("IsDemo"));
            // When no key fits, GetLicense returns null.
            Assert.Null(buffer.GetLicense(new[] { "other" }));
        }
    }
}
