/*
 * Reads folder names out of a file-store path of the form /Projects/<number name>/<number name>/file: the project
 * folder, the order folder below it, and the leading number of such a folder name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace MobileWorkerUniIntegration
{
    public class StringsManage
    {
        private static string FolderAfterProjects(string cloudPath, int level)
        {
            var parts = (cloudPath ?? "").Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            int root = parts.FindIndex(p => p.Equals("Projects", StringComparison.OrdinalIgnoreCase));
            return root >= 0 && root + level < parts.Count ? parts[root + level] : "";
        }

        public string GetProjectFolderNameFromCloudPath(string cloudPath)
        {
            return FolderAfterProjects(cloudPath, 1);
        }

        public string GetOrderFolderNameFromCloudPath(string cloudPath)
        {
            return FolderAfterProjects(cloudPath, 2);
        }

        public string GetNumberFromSubject(string folderName)
        {
            return Regex.Match(folderName ?? "", @"^\s*(\d+)").Groups[1].Value;
        }
    }
}
