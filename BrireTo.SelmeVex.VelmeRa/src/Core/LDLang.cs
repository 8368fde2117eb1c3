using System;
using System.Resources;
using System.Text;
using BrireTo.SelmeVex.VelmeRa.Properties;

namespace BrireTo.SelmeVex.VelmeRa.Core
{
    /// <summary>LD Lang Utility</summary>
    public class LDLang
    {
        private ResourceProxy _resource = new ResourceProxy();

        /// <summary>Resource file manager</summary>
        public ResourceProxy Resources
        {
            get
            {
                return _resource;
            }
        }

        /// <summary>Constructor</summary>
        public LDLang()
        {
            // Replaces the proxy created by the field initializer, so each instance ends with a
            // fresh one.
            _resource = new ResourceProxy();
        }

        /// <summary>Get string in current language</summary>
        public static string Get(string token)
        {
            // Escaped line breaks stored as backslash-n in resources become real line breaks here;
            // a token missing from resources makes GetString return null and this call throws.
            return VelmeRa.Properties.Resources.ResourceManager.GetString(token).Replace("\\n", Environment.NewLine);
        }

        /// <summary>Get string in current language, with parameters
        /// E.g., LDLang.Get("StringName", paramList);
        /// </summary>
        /// <param name="args">Parameter list (any types), will be converted to string automaitically</param>
        public static string Get(string token, params object[] args)
        {
            // Placeholders such as {0} are filled from args in order; too few args makes Format
            // throw.
            return string.Format(Get(token), args);
        }
    }

    /// <summary>Resource proxy for WPF binding</summary>
    public class ResourceProxy : VelmeRa.Properties.Resources
    {

    }
}
