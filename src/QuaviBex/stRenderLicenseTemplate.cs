using System;
using System.Collections.Generic;

namespace QuaviBex
{
    /// <summary>
    /// The kind of a licence: its name and the flags (such as "IsDemo") that the licence grants.
    /// </summary>
    [Serializable]
    public class stRenderLicenseTemplate
    {
        readonly List<string> m_flags = new List<string>();

        public string LicenseTemplateName { get; internal set; }

        public bool HasFlag(string flag)
        {
            return m_flags.Contains(flag);
        }

        public void SetFlag(string flag, bool value)
        {
            m_flags.Remove(flag);
            if (value)
                m_flags.Add(flag);
        }

        /// <summary>
        /// A new demo template on each call, so that setting a flag on one licence leaves the others.
        /// </summary>
        public static stRenderLicenseTemplate DemoTemplate
        {
            get
            {
                var template = new stRenderLicenseTemplate() { LicenseTemplateName = "Demo License" };
                template.SetFlag("IsDemo", true);
                return template;
            }
        }
    }
}
