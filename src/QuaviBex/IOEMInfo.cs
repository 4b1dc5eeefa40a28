using System;
using System.Drawing;
using System.Windows.Forms;

namespace QuaviBex
{
    /// <summary>
    /// Implemented by a branding provider so that titles, images, splash styling, demo and expiry
    /// details and licence-service addresses can change per reseller without changing the code that
    /// displays them.
    /// </summary>
    public interface IOEMInfo
    {
        bool IsDemo { get; }
        /// <summary>
        /// These are the default texture maps, one for each material channel.
        /// </summary>
        Bitmap DefaultDiffuse { get; }
        Bitmap DefaultNormal { get; }
        Bitmap DefaultBump { get; }
        Bitmap DefaultSpecular { get; }
        Bitmap DefaultTransparency { get; }
        string ApplicationTitle { get; }
        Icon Icon { get; }
        string MessageInitializing { get; }
        System.DateTime ExpirationDate { get; }
        Bitmap Logo { get; }
        string SurveyLink { get; }
        string WatermarkText { get; }
        Bitmap SplashScreenBG { get; }
        Brush SplashScreenBrush { get; }
        Pen SplashScreenPen { get; }
        Font SplashScreenFont { get; }
        string Licensor { get; }
        int SplashScreenTextVerticalOffset { get; }

        // Permite al proveedor de información OEM dibujar en un panel de la ventana de la 
        // aplicación
        // Draw into the render panel
        void DrawRenderPanelLogo(System.Drawing.Graphics g);
        // Permite al proveedor de información OEM dibujar sobre el formulario de mensajes.
        void DrawMessageFormIcon(System.Drawing.Graphics g, System.Windows.Forms.Form messagesForm);
        String SoftwareProductName { get; }
        String SoftwareProductFamily { get; }
        String LicenseServiceAddress { get; }
        String WebsitePrefix { get; }
        string DisplayedProductName { get; }


    }
}
