/*
 * Program start. It chooses the default OEM settings, lets OemConfig.InitLicense settle the
 * licence file under the user's local application data, and then prints that licence and
 * LicenseForm.StartRender.
 */
using System;
using System.IO;
using QuaviBex;

namespace ZalleLor
{
    static class Program
    {
        /// <summary>
        /// Each read gives a new demo template, so changing the flags of one template leaves the
        /// others alone.
        /// </summary>
        public static stRenderLicenseTemplate DemoTemplate
        {
            get { return stRenderLicenseTemplate.DemoTemplate; }
        }

        /// <summary>
        /// The licence dialog is a Windows Forms form, and Windows Forms needs a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This has to be set before the path below is built, because the path reads
            // SoftwareProductName from it.
            OemConfig.CurrentOEMInfo = new DefaultOEMInfo();
            OemConfig.InitLicense(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                OemConfig.CurrentOEMInfo.SoftwareProductName,
                "license.xml"));
            // The render application would start here under OemConfig.CurrentLicense.
            Console.WriteLine("License: {0}, demo: {1}, expires: {2:yyyy-MM-dd}, start render: {3}",
                OemConfig.CurrentLicense.LicenseTemplate.LicenseTemplateName,
                OemConfig.CurrentLicenseIsDemo,
                OemConfig.CurrentLicense.ExpirationDate,
                LicenseForm.StartRender);
        }
    }
}
