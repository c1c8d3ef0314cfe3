namespace Dorneno.ErrorHandling.Properties {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    // StronglyTypedResourceBuilder automatically generated this class
    // through the tool Resgen or Visual Studio.
    // To add or remove a member, edit your .ResX file then rerun Resgen
    // with the /str option, or rebuild your VS project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dorneno.ErrorHandling.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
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
        ///   Looks up a localized string similar to Create directory failed!Directory: {0}, error msg: {1}.
        /// </summary>
        internal static string CreateDirectoryError {
            get {
                return ResourceManager.GetString("CreateDirectoryError", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Inner Message :.
        /// </summary>
        internal static string DefaultInnerMessageLabel {
            get {
                return ResourceManager.GetString("DefaultInnerMessageLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Message :.
        /// </summary>
        internal static string DefaultMessageLabel {
            get {
                return ResourceManager.GetString("DefaultMessageLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to the event log viewer..
        /// </summary>
        internal static string DefaultMoreInfoInLogLabel {
            get {
                return ResourceManager.GetString("DefaultMoreInfoInLogLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to More Information :.
        /// </summary>
        internal static string DefaultMoreInfoLabel {
            get {
                return ResourceManager.GetString("DefaultMoreInfoLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Source :.
        /// </summary>
        internal static string DefaultSourceLabel {
            get {
                return ResourceManager.GetString("DefaultSourceLabel", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to {0}Could not write to the Event Log at {1}!!! {0} {2}.
        /// </summary>
        internal static string EventErrorMessage {
            get {
                return ResourceManager.GetString("EventErrorMessage", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Dorneno-{0}-yyyyMMdd.
        /// </summary>
        internal static string LogFileDateFormat {
            get {
                return ResourceManager.GetString("LogFileDateFormat", resourceCulture);
            }
        }
        
        /// <summary>
        ///   Looks up a localized string similar to Start Trace of process {0} , Log path {1}.
        /// </summary>
        internal static string StartTraceMessage {
            get {
                return ResourceManager.GetString("StartTraceMessage", resourceCulture);
            }
        }
    }
}
