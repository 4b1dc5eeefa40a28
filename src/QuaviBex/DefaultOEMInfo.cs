/*
 * Supplies the fixed branding and licensing settings used when no other IOEMInfo is given. Titles,
 * product names and the logo come from the defaultOemInfo resources, the license-service address
 * comes from the environment, and the drawing hooks do nothing. OemConfig reads
 * LicenseServiceAddress and WebsitePrefix to build service requests, and it reads IsDemo and
 * ExpirationDate to adjust the loaded license.
 */
using QuaviBexLicenseForm;
using Resources = QuaviBexLicenseForm.Resources;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace QuaviBex
{
    public class DefaultOEMInfo : IOEMInfo
    {
        /// <summary>
        /// The environment variable is read on every access, so a change to the process environment
        /// takes effect at the next read. When LICENSE_SERVICE_ADDRESS is unset, the built-in
        /// address is returned.
        /// </summary>
        public static string DefaultLicenseServiceAddress { get { return Environment.GetEnvironmentVariable("LICENSE_SERVICE_ADDRESS") ?? "https://license-service.example"; } }
        public bool IsDemo
        {
            get {return false; }
        }


        /// <summary>
        /// The font and pen are created once per instance, and the same objects are returned on
        /// every read, so callers should not dispose them.
        /// </summary>
        Font m_SplashFont = new Font("Sans", 10);
        Pen m_SplashPen = new Pen(Color.Black, 2);
        Bitmap m_DefaultImage;
        Bitmap m_DefaultBump;
        Bitmap m_DefaultNormal;
        Bitmap m_DefaultSpecular;
        Bitmap m_DefaultTransp;
        public Bitmap DefaultDiffuse { get { return m_DefaultImage; } }   
        /// <summary>
        /// Each texture-map getter falls back to the diffuse bitmap when its own field is null, so
        /// a caller can get the same Bitmap object for several maps.
        /// </summary>
        public Bitmap DefaultNormal { get { if (m_DefaultNormal != null) return m_DefaultNormal; return DefaultDiffuse; } }
        public Bitmap DefaultBump { get { if (m_DefaultBump != null) return m_DefaultBump; return DefaultDiffuse; } }
        public Bitmap DefaultSpecular { get { if (m_DefaultSpecular != null) return m_DefaultSpecular; return DefaultDiffuse; } }
        public Bitmap DefaultTransparency { get { if (m_DefaultTransp != null) return m_DefaultTransp; return DefaultDiffuse; } }
        public string ApplicationTitle { get { return Resources.defaultOemInfo.ApplicationTitle; } }
        public Icon Icon { get { return null; } }
        public string MessageInitializing { get { return Resources.defaultOemInfo.msgInitializingApplication; } }
        public DateTime ExpirationDate { get { return new DateTime(2099, 1, 1); } }
        public Bitmap Logo { get { return Resources.defaultOemInfo.logo; } }
        /// <summary>
        /// The link is lower-cased on every read, so it comes back in lower case whatever the
        /// resource holds.
        /// </summary>
        public string SurveyLink { get { return Resources.defaultOemInfo.demoNoticeSurveyLink.ToLower(); } }
        public string WatermarkText { get { return Resources.defaultOemInfo.demoWatermarkString; } }
        public Bitmap SplashScreenBG { get { return Resources.defaultOemInfo.logo; } }
        public Brush SplashScreenBrush { get { return Brushes.Black; } }
        public Pen SplashScreenPen { get { return m_SplashPen; } }
        public Font SplashScreenFont { get { return m_SplashFont; } }
        public string Licensor { get { return Resources.defaultOemInfo.Licensor; } }  
        public int SplashScreenTextVerticalOffset
        {
            get
            {               
                return 0;
            }
        }
        
        /// <summary>
        /// Both drawing hooks leave the Graphics untouched, so the default branding adds no panel
        /// logo and no messages-form icon.
        /// </summary>
        public void DrawRenderPanelLogo(Graphics g)
        {
        }
        public void DrawMessageFormIcon(Graphics g, Form messagesForm)
        {
        }

        public string LicenseServiceAddress { get { return DefaultLicenseServiceAddress; } }

        public string SoftwareProductName { get { return Resources.defaultOemInfo.SoftwareProductName; } }

        public string SoftwareProductFamily { get { return Resources.defaultOemInfo.SoftwareProductFamily; } }

        public string WebsitePrefix { get { return Resources.defaultOemInfo.WebsitePrefix; } }

        public string DisplayedProductName {  get { return Resources.defaultOemInfo.DisplayedProductName; } }
    }
}
