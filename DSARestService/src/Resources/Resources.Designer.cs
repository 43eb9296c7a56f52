namespace DSARestService.Resources
{
    using System.CodeDom.Compiler;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Resources;

    /// <summary>
    /// Strongly-typed resource class for looking up localized strings and the REST certificate
    /// </summary>
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [DebuggerNonUserCode]
    internal class Resources
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal Resources()
        {
        }

        /// <summary>
        /// Gets the cached resource manager used by this class
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("DSARestService.Resources.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Gets or sets the culture used for resource lookups
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        /// <summary>
        /// Gets the name shown for a device that DSA could not name
        /// </summary>
        internal static string UnknownDeviceName
        {
            get
            {
                return ResourceManager.GetString("UnknownDeviceName", resourceCulture);
            }
        }

        /// <summary>
        /// Gets the REST certificate: a PKCS#12 file encrypted with the password that RestHttpListener derives
        /// </summary>
        internal static byte[] data
        {
            get
            {
                using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("DSARestService.Resources.data"))
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
    }
}
