/*
 * Reads sync timestamps from t..MobileworkerRegistryHistory for a list of record ids of one
 * registry type, optionally narrowed by IDRef2. Each call passes the ids to
 * HelpFunctions.SplitIntList with 2000 and runs one Dapper query per returned list, each on a
 * freshly opened connection. The rows are concatenated in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Global;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW.Services;

/// <summary>
/// One history row: Id comes from IDRef and dimType from IDRef2, which only
/// FetchRecordSyncInfosDimType fills. Both timestamps are null when their columns are null.
/// </summary>
public class RecordSyncInfo
{
    public int Id { get; set; }
    public int? dimType { get; set; } = null;
    public DateTimeOffset? DownloadedAt { get; set; } = null;
    public DateTimeOffset? UploadedAt { get; set; } = null;
}

public class RecordSyncInfoService
{
    private readonly IUniConnectionInfo _uniConnectionInfo;

    public RecordSyncInfoService(IUniConnectionInfo uniConnectionInfo)
    {
        _uniConnectionInfo = uniConnectionInfo;
    }

    public RecordSyncInfo[] FetchRecordSyncInfos(List<int> ids, Global.Common.RegistryHistoryTypes registryType)
    {
        // An empty list returns at once without opening a connection; ids with no history row
        // simply produce no element.
        if (ids.Count == 0)
        {
            return Array.Empty<RecordSyncInfo>();
        }
        List<List<int>> multiple_List_ids = HelpFunctions.SplitIntList(ids, 2000);
        List<RecordSyncInfo> result = new List<RecordSyncInfo>();

        foreach (List<int> search_List_ids in multiple_List_ids)
        {
            string syncInfoSql = @"
                SELECT IDRef AS Id
                , DownloadedAt AS DownloadedAt
                , UploadedAt AS UploadedAt
                FROM t..MobileworkerRegistryHistory
                WHERE TypeRef = @RegistryType
                  AND IDRef IN @Ids;";

            using var connection = _uniConnectionInfo.OpenConnection();
            // Dapper expands IN @Ids into one parameter per id, so the list size sets the query's
            // parameter count. The connection is disposed at the end of each iteration.
            var part = connection.Query<RecordSyncInfo>(syncInfoSql, new
            {
                RegistryType = registryType,
                Ids = search_List_ids
            }).ToArray();
            foreach ( RecordSyncInfo record in part)
            {
                result.Add(record);
            }
        }
        return result.ToArray();
    }

    public RecordSyncInfo[] FetchRecordSyncInfosDimType( List<int> ids, Global.Common.RegistryHistoryTypes registryType, int dimType)
    {
        if (ids.Count == 0)
        {
            return Array.Empty<RecordSyncInfo>();
        }
        List<List<int>> multiple_List_ids = HelpFunctions.SplitIntList(ids, 2000);
        List<RecordSyncInfo> result = new List<RecordSyncInfo>();

        foreach (List<int> search_List_ids in multiple_List_ids)
        {

            // The DimType alias fills dimType because Dapper matches column names to properties
            // regardless of case.
            string syncInfoSql = @"
SELECT IDRef AS Id
, IDRef2 AS DimType
, DownloadedAt AS DownloadedAt
, UploadedAt AS UploadedAt
FROM t..MobileworkerRegistryHistory
WHERE TypeRef = @RegistryType
  AND IDRef IN @Ids
  AND IDRef2 = @DimType;";
            using var connection = _uniConnectionInfo.OpenConnection();

            var part = connection.Query<RecordSyncInfo>(syncInfoSql, new
            {
                RegistryType = registryType,
                DimType = dimType,
                Ids = search_List_ids
            }).ToArray();

            foreach (RecordSyncInfo record in part)
            {
                result.Add(record);
            }
        }
        return result.ToArray();
    }
}
