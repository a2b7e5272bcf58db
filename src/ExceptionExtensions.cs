/*
 * Formats an exception and its whole inner chain into one text block: a type header, each message
 * on its own line, then only the outer exception's stack trace.
 */
using System;
using Vim25Api;
using System.Xml.XPath;
using System.Diagnostics;

namespace LorleFen.Spotlight.DatasourceEsx.EsxWebService
{
    using QTrace = Shared.Common.QTrace;

    // Extension methods for exceptions
    internal static class ExceptionExtensions
    {
        public static string GetFullExceptionText(this Exception ex)
        {
            string exceptionType = ex.GetType().Name;
            // Only the exact ApplicationException type name is blanked; subclasses keep their own
            // name.
            if (exceptionType.Equals(typeof(ApplicationException).Name))
            {
                exceptionType = "";
            }
            string errorText = "Error: " + exceptionType + "\r\n";
            Exception e = ex;
            while (e != null)
            {
                errorText = errorText + e.Message + "\r\n";
                e = e.InnerException;
            }
            errorText = errorText + "\r\nStack Trace:\r\n" + ex.StackTrace;
            return errorText;
        }
    }
}
