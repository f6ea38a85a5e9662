/*
 * Exposes five named string resources from the embedded "JalneTro.Properties.Settings" set through
 * static read-only properties. Every property goes through the shared ResourceManager, which is
 * created on its first use and then reused. Each lookup also passes the current value of Culture.
 * Nothing is cached per key, so every read repeats the lookup.
 */
namespace JalneTro.Properties {
    
    
    /// <summary>
    /// Strongly typed accessor over the "JalneTro.Properties.Settings" resource set; every value is
    /// read through ResourceManager per access, so lookups honour Culture when it is set.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Settings {
        
        /// <summary>
        /// Created lazily by the ResourceManager getter and kept for the lifetime of the process.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Stays null until Culture is assigned; a null culture makes ResourceManager use the
        /// thread's current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Settings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (resourceMan == null) {
                    // The base name must match the embedded resource's manifest name in this
                    // assembly, or GetString throws MissingManifestResourceException.
                    resourceMan = new global::System.Resources.ResourceManager("JalneTro.Properties.Settings", typeof(Settings).Assembly);
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string licensingServerUrl {
            get {
                // GetString returns null when the key is absent from the resource set, so callers
                // must handle a null value.
                return ResourceManager.GetString("licensingServerUrl", resourceCulture);
            }
        }
        
        internal static string productId {
            get {
                return ResourceManager.GetString("productId", resourceCulture);
            }
        }
        
        internal static string publicKeyCertificate {
            get {
                return ResourceManager.GetString("publicKeyCertificate", resourceCulture);
            }
        }
        
        internal static string serverUrl {
            get {
                return ResourceManager.GetString("serverUrl", resourceCulture);
            }
        }
        
        internal static string trialKey {
            get {
                return ResourceManager.GetString("trialKey", resourceCulture);
            }
        }
    }
}
