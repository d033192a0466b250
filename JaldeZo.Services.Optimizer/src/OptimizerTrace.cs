/*
 * Thin wrappers over System.Diagnostics.Trace that write warnings and errors as "[source]
 * message", appending " :: " and the exception's text when one is given.
 */
using System;
using System.Diagnostics;
namespace JaldeZo.Services.Optimizer
{
    internal static class OptimizerTrace
    {
        public static void Warn(string source, string message, Exception? ex = null) => Trace.TraceWarning("[{0}] {1}{2}", source, message, ex is null ? string.Empty : " :: " + ex);
        public static void Error(string source, string message, Exception? ex = null) => Trace.TraceError("[{0}] {1}{2}", source, message, ex is null ? string.Empty : " :: " + ex);
    }
}
