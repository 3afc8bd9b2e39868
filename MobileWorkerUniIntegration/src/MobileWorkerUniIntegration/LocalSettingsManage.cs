/*
 * The Mobile Worker login saved on the local disk, one entry per ERP system, company and MW company key, in the
 * user's application data folder. The password is kept encrypted for the current user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace MobileWorkerUniIntegration
{
    public class LocalSettingsManage
    {
        /// <summary>
        /// One saved login. The whole list is serialized as one XML document, and entries are told
        /// apart by ExternalSystemId, CompanyNo and MwCompanyRequestKey.
        /// </summary>
        public class LoginEntry
        {
            public string ExternalSystemId { get; set; }
            public string MwCompanyRequestKey { get; set; }
            public string CompanyNo { get; set; }
            public string MwUserName { get; set; }
            /// <summary>
            /// Base64 of the password's UTF-8 bytes after DPAPI protection for the current Windows
            /// user, so only that user can read it back; null or empty reads back as "".
            /// </summary>
            public string MwUserPasswordProtected { get; set; }
        }

        readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(LocalSettingsManage));

        public static string SettingsFile
        {
            get
            {
                // With the default folder setting this is
                // %AppData%\MobileWorkerClient\LocalSettings.xml.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    Properties.Settings.Default.MobileWorkerClientAppDirInUserDataFolder, "LocalSettings.xml");
            }
        }

        /// <summary>How many saved entries matched the last <see cref="GetSettingProperty"/>.</summary>
        public int GetSettingPropertyLastOptionsAmount { get; private set; }

        public string GetSettingProperty(string key, string externalSystemId, string companyGuid, string companyNo)
        {
            // An empty companyGuid matches any MW company key, so several entries can match. Only
            // the first in file order is used, and the count records how many there were.
            var matches = Read().Where(e => e.ExternalSystemId == externalSystemId && e.CompanyNo == companyNo
                && (string.IsNullOrEmpty(companyGuid) || e.MwCompanyRequestKey == companyGuid)).ToList();
            GetSettingPropertyLastOptionsAmount = matches.Count;
            if (matches.Count == 0)
            {
                // With no match every key yields "", even an unknown one.
                return "";
            }
            switch (key)
            {
                case "MwCompanyRequestKey": return matches[0].MwCompanyRequestKey ?? "";
                case "MwUserName": return matches[0].MwUserName ?? "";
                case "MwUserPassword": return Unprotect(matches[0].MwUserPasswordProtected);
                // An unknown key throws only when at least one entry matched.
                default: throw new ArgumentException("Unknown local setting " + key);
            }
        }

        public void SaveNewLoginInformationToLocalDisk(string userName, string password, string externalSystemId, string companyGuid, string companyNo)
        {
            List<LoginEntry> entries = Read();
            // Here the company key must match exactly, with null and "" treated alike, unlike the
            // lookup's wildcard for an empty key.
            LoginEntry entry = entries.FirstOrDefault(e => e.ExternalSystemId == externalSystemId && e.CompanyNo == companyNo
                && (e.MwCompanyRequestKey ?? "") == (companyGuid ?? ""));
            if (entry == null)
            {
                entry = new LoginEntry { ExternalSystemId = externalSystemId, MwCompanyRequestKey = companyGuid ?? "", CompanyNo = companyNo };
                entries.Add(entry);
            }
            else if (entry.MwUserName == userName && Unprotect(entry.MwUserPasswordProtected) == password)
            {
                // The same user name and password is already saved, so nothing is written.
                return;
            }
            entry.MwUserName = userName;
            entry.MwUserPasswordProtected = Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(password ?? ""), null, DataProtectionScope.CurrentUser));

            // Creates the folder on the first save; the whole list, other entries included, is
            // rewritten.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            using (var writer = new StreamWriter(SettingsFile))
            {
                new XmlSerializer(typeof(List<LoginEntry>)).Serialize(writer, entries);
            }
        }

        private List<LoginEntry> Read()
        {
            // No file yet means no saved logins.
            if (!File.Exists(SettingsFile))
            {
                return new List<LoginEntry>();
            }
            try
            {
                using (var reader = new StreamReader(SettingsFile))
                {
                    return (List<LoginEntry>)new XmlSerializer(typeof(List<LoginEntry>)).Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                log.Error("Local settings file " + SettingsFile + " unreadable: " + e.Message);
                // An unreadable file is logged and treated as empty, so the next save replaces it
                // with a file holding only the new entry.
                return new List<LoginEntry>();
            }
        }

        private static string Unprotect(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            // Throws a FormatException for text that is not Base64, and a CryptographicException
            // for data protected under another Windows user.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));
        }
    }
}
