/*
 * File kinds the user edits in a local application: after such a file is closed, a changed copy is uploaded back.
 */
using System.Collections.Generic;

namespace MobileWorkerUniIntegration.HelpClasses
{
    public static class Configuration
    {
        private static readonly string[] AllowEditFileExtensions = { "doc", "docx", "xls", "xlsx", "ppt", "pptx", "odt", "ods", "odp", "rtf", "txt", "csv" };

        /// <summary>Extensions without the dot.</summary>
        public static IEnumerable<string> GetAllowEditFileExtensionList()
        {
            return AllowEditFileExtensions;
        }
    }
}
