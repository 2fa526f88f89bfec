/*
 * Supplies localized message text for the detour library's exceptions and log entries from a
 * resource set embedded in the same assembly. Lookups go through a ResourceManager and a culture
 * that are both created on first use and cached in static fields. The culture comes from the
 * installed UI culture, not the thread's culture. Formatting helpers fill resource templates with
 * a function name and replace a null or empty name with the "UnknownFunction" text. The
 * source-not-found helper picks its template by NotFoundSource.
 */
namespace NortaVio.Galnevo.NetDetours.Properties {
    using System;

    
    /// <summary>
    /// Strongly typed accessor over the embedded resource set named
    /// "NortaVio.Galnevo.NetDetours.Properties.Resources". Every formatting helper below resolves
    /// its text through GetString, and so through CurrentCulture.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "11.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        /// <summary>
        /// Null until the ResourceManager getter first runs, then reused for each later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// Null until CurrentCulture is first read; once set it never changes, so later changes to
        /// the thread's UI culture do not alter messages built here.
        /// </summary>
        private static global::System.Globalization.CultureInfo currentCulture_;
        
        private Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo CurrentCulture {
            // InstalledUICulture is the UI language of the operating system installation, so a
            // process whose threads run with another UI culture still gets text in the installed
            // language. The same culture is also the format provider for numbers, such as the code
            // in GetNativeDetourExceptionFunction.
            get {
                if (currentCulture_ == null) {
                    currentCulture_ = global::System.Globalization.CultureInfo.InstalledUICulture;
                }
                return currentCulture_;
            }
        }
        
        /// <summary>
        /// Fetching one string creates both the cached culture and the ResourceManager and loads
        /// the resource set, so later message lookups reuse them instead of building them at that
        /// point.
        /// </summary>
        internal static void Init() {
            GetString("ConfigurationException");
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    // The constructor only records the base name and assembly. A base name that
                    // matches no embedded resource surfaces as MissingManifestResourceException on
                    // the first GetString call, not here.
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NortaVio.Galnevo.NetDetours.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        internal static string GeneralDetourException {
            get {
                return GetString("GeneralDetourException");
            }
        }
        
        internal static string ConfigurationException {
            get {
                // This lookup passes no culture, so it follows the calling thread's
                // CurrentUICulture rather than the cached CurrentCulture used by the other
                // members.
                return ResourceManager.GetString("ConfigurationException");
            }
        }
        
        internal static string GetConfigurationExceptionDetourNotFound(string detour) {
            return string.Format(CurrentCulture, GetString("ConfigurationExceptionDetourNotFound"), detour);
        }
        
        internal static string GetConfigurationExceptionAssemblyNotFound(string detour, string assembly) {
            return string.Format(CurrentCulture, GetString("ConfigurationExceptionAssemblyNotFound"), detour, assembly);
        }
        
        internal static string GetConfigurationExceptionTypeNotFound(string detour, string method) {
            return string.Format(CurrentCulture, GetString("ConfigurationExceptionTypeNotFound"), detour, method);
        }
        
        internal static string GetConfigurationExceptionMethodNotFound(string detour, string method) {
            return string.Format(CurrentCulture, GetString("ConfigurationExceptionMethodNotFound"), detour, method);
        }
        
        internal static string GetOldCalledExceptionFunction(string function) {
            // Reads the same key as the OldCalledException property, which returns that text
            // unformatted; this method fills it with the function name.
            return string.Format(CurrentCulture, GetString("OldCalledException"), GetFunction(function));
        }
        
        internal static string OldCalledException {
            get {
                return GetString("OldCalledException");
            }
        }
        
        internal static string NotImplementedDetourCallException {
            get {
                return GetString("NotImplementedDetourCallException");
            }
        }
        
        internal static string GetNotImplementedDetourCallExceptionFunction(string function) {
            return string.Format(CurrentCulture, GetString("NotImplementedDetourCallExceptionFunction"), GetFunction(function));
        }
        
        internal static string GetPreStubWorkerExceptionMethodDescInaccessible(string function) {
            return string.Format(CurrentCulture, GetString("PreStubWorkerExceptionMethodDescInaccessible"), GetFunction(function));
        }
        
        internal static string GetPreStubWorkerExceptionTypeInaccessible(string function) {
            return string.Format(CurrentCulture, GetString("PreStubWorkerExceptionTypeInaccessible"), GetFunction(function));
        }
        
        internal static string GetPreStubWorkerExceptionModuleInaccessible(string function) {
            return string.Format(CurrentCulture, GetString("PreStubWorkerExceptionModuleInaccessible"), GetFunction(function));
        }
        
        internal static string GetPreStubWorkerExceptionModulePointerInaccessible(string function) {
            return string.Format(CurrentCulture, GetString("PreStubWorkerExceptionModulePointerInaccessible"), GetFunction(function));
        }
        
        internal static string PreStubWorkerException {
            get {
                return GetString("PreStubWorkerException");
            }
        }
        
        internal static string GetPreStubWorkerExceptionFunction(string function) {
            return string.Format(CurrentCulture, GetString("PreStubWorkerExceptionFunction"), GetFunction(function));
        }

        internal static string GetResetNGenExceptionMethodDescInaccessible(string function) {
            return string.Format(CurrentCulture, GetString("ResetNGenExceptionMethodDescInaccessible"), GetFunction(function));
        }

        internal static string ResetNGenException {
            get {
                return GetString("ResetNGenException");
            }
        }

        internal static string GetResetNGenExceptionFunction(string function) {
            return string.Format(CurrentCulture, GetString("ResetNGenExceptionFunction"), GetFunction(function));
        }

        internal static string OldFunctionNotFoundException {
            get {
                return GetString("OldFunctionNotFoundException");
            }
        }
        
        internal static string GetOldFunctionNotFoundExceptionFunction(string function) {
            return string.Format(CurrentCulture, GetString("OldFunctionNotFoundExceptionFunction"), GetFunction(function));
        }
        
        internal static string SourceFunctionNotFoundException {
            get {
                return GetString("SourceFunctionNotFoundException");
            }
        }
        
        internal static string GetSourceFunctionNotFoundExceptionFunction(string function, NortaVio.Galnevo.NetDetours.NotFoundSource source) {
            // Only Field, Constructor and Type have their own templates. Method, Property and any
            // other value fall through to the generic function template. FieldInfo and
            // NotFoundType share the values of Field and Type, so they take those branches.
            if (source == NortaVio.Galnevo.NetDetours.NotFoundSource.Field) {
                return string.Format(CurrentCulture, GetString("SourceFunctionNotFoundExceptionField"), GetFunction(function));
            }
            else if (source == NortaVio.Galnevo.NetDetours.NotFoundSource.Constructor) {
                return string.Format(CurrentCulture, GetString("SourceFunctionNotFoundExceptionConstructor"), GetFunction(function));
            }
            else if (source == NortaVio.Galnevo.NetDetours.NotFoundSource.Type) {
                return string.Format(CurrentCulture, GetString("SourceFunctionNotFoundExceptionType"), GetFunction(function));
            }
            else {
                return string.Format(CurrentCulture, GetString("SourceFunctionNotFoundExceptionFunction"), GetFunction(function));
            }
        }
        
        internal static string GetNativeDetourExceptionFunction(string function, long code, string detourFunction) {
            // The long code is boxed and formatted with CurrentCulture. Both names pass through
            // GetFunction, so an empty original or detour name each becomes the UnknownFunction
            // text on its own.
            return string.Format(CurrentCulture, GetString("NativeDetourExceptionFunction"), GetFunction(function), code, GetFunction(detourFunction));
        }
        
        internal static string NativeDetourException {
            get {
                return GetString("NativeDetourException");
            }
        }
        
        internal static string DetourNotInitializedException {
            get {
                return GetString("DetourNotInitializedException");
            }
        }
        
        internal static string ControlRemoveDetourException {
            get {
                return GetString("ControlRemoveDetourException");
            }
        }
        
        internal static string GetControlRemoveDetourException(string function) {
            return string.Format(CurrentCulture, GetString("ControlRemoveDetourExceptionFunction"), GetFunction(function));
        }

        internal static string UnknownFunction {
            get {
                return GetString("UnknownFunction");
            }
        }

        private static string GetFunction(string function) {
            // Only null and zero-length names are replaced. For example, null or "" yields the
            // UnknownFunction text, while " " has length 1 and is returned unchanged.
            if ((function == null) || (function.Length == 0)) {
                return UnknownFunction;
            }
            else {
                return function;
            }
        }
        
        private static string GetString(string str) {
            // ResourceManager.GetString returns null when the key is absent from the culture and
            // all its fallbacks. The formatting helpers pass that result to string.Format, which
            // throws ArgumentNullException for a null format.
            return ResourceManager.GetString(str, CurrentCulture);
        }
    }
}
