/*
 * Exposes five named string resources from the assembly's embedded "JalneTro.Properties.Settings"
 * resource set through static properties. Every property goes through one lazily created
 * ResourceManager and looks up its key with the shared Culture value. Setting Culture therefore
 * changes what every later read returns, and a null Culture leaves the choice to the current UI
 * culture.
 */
namespace JalneTro.Properties {
    
    
    /// <summary>
    /// Generated accessor class for the "JalneTro.Properties.Settings" resources. Every property
    /// reads its value from the resources at call time.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Settings {
        
        /// <summary>
        /// Null until the first read of ResourceManager creates it; after that the same instance
        /// serves every lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Culture override passed to every GetString call; null means the ResourceManager uses the
        /// thread's current UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Settings() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                // Lazy creation: the manager is built from this assembly only when a property is
                // first read, not when the type loads.
                if (resourceMan == null) {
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
        
        /// <summary>
        /// Each of these properties does a fresh lookup on every read, with nothing cached here; if
        /// the key is absent from the resources, GetString returns null rather than throwing.
        /// </summary>
        internal static string licensingServerUrl {
            get {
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
