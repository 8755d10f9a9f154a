using System;

namespace debuglib {
    /// <summary>
    /// Every method here is static, so callers report through the type without creating an
    /// instance.
    /// </summary>
    public class debuglog {
        /// <summary>
        /// Logs an exception with a message, unless the debug constant is turned off, in which case it results in a no-op.
        /// </summary>
        public static void LogException(Exception ex) {
            // The verbatim literals carry their line breaks into the text, and a null ex throws
            // NullReferenceException here before anything is built.
            var errorText = @"Message:
" + ex.Message + @"

Call stack:
" + ex.StackTrace;
            System.Diagnostics.Debug.WriteLine(errorText);
        }
        /// <summary>
        /// Logs an error message unless the debug constant is turned off, in which case it results in a no-op.
        /// </summary>
        public static void LogError(string errorMessage) {
            System.Diagnostics.Debug.WriteLine(errorMessage);
        }
    }
}
