/*
 * Local revision metadata of downloaded files: beside each local copy an XML file records the file-store
 * revision it was downloaded at, so an unchanged file is not downloaded again. m_error holds the last error.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace MobileWorkerUniIntegration.HelpClasses
{
    public static class XmlSerializationMethods
    {
        /// <summary>
        /// Cleared at the start of each call and set only when that call throws; it is static, so
        /// all callers share it.
        /// </summary>
        public static string m_error = "";

        public static string MetaInfoFile(FileForManageInfo fileInfo)
        {
            // For example, C:\Files\a.docx gives C:\Files\a.docx.metainfo.xml beside the local
            // copy.
            return fileInfo.LocalFileFullPath + ".metainfo.xml";
        }

        public static bool CheckIfLocalRevisionSame(FileForManageInfo fileInfo, string revision)
        {
            m_error = "";
            try
            {
                string metaFile = MetaInfoFile(fileInfo);
                // An empty revision, a missing local copy or missing metadata each count as "not
                // the same", so the file is treated as changed.
                if (string.IsNullOrEmpty(revision) || !File.Exists(fileInfo.LocalFileFullPath) || !File.Exists(metaFile))
                {
                    return false;
                }
                using (var reader = new StreamReader(metaFile))
                {
                    var saved = (FileForManageInfo)new XmlSerializer(typeof(FileForManageInfo)).Deserialize(reader);
                    // Only the saved DropboxRevision is compared; every other saved field is
                    // ignored.
                    return saved.DropboxRevision == revision;
                }
            }
            catch (Exception e)
            {
                m_error = "Failed to read metadata of " + fileInfo.LocalFileFullPath + ": " + e.Message;
                return false;
            }
        }

        public static bool SaveLocalFileMetaInfo(FileForManageInfo fileInfo)
        {
            m_error = "";
            try
            {
                // StreamWriter creates the metadata file or truncates an existing one, so the last
                // save wins.
                using (var writer = new StreamWriter(MetaInfoFile(fileInfo)))
                {
                    // DropboxToken is XmlIgnore, so it is never written to the metadata file.
                    new XmlSerializer(typeof(FileForManageInfo)).Serialize(writer, fileInfo);
                }
                return true;
            }
            catch (Exception e)
            {
                m_error = "Failed to save metadata of " + fileInfo.LocalFileFullPath + ": " + e.Message;
                return false;
            }
        }
    }
}
