/*
 * Reads order lines to send to Mobile Worker, lists registry entries whose order line no longer
 * exists, and reports the newest line edit time. GetSyncData filters on LastEdit after the stored
 * date, raised to the floor, or a tracking id in the retry list, and requires the line's order to
 * have a registry history row that is not deleted. GetDeleteData uses the client connection and
 * returns a DataTable rather than models.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Helpers;
using System.Data;
using Dapper;

namespace Fennotor.Sync.MWW.Data.Repositories {
    public class OrderProductRepository : BaseRepository {

        #region "Fields"
        private readonly IUniClientConnection _connection;
        private readonly IUniConnectionInfo _connectionInfo;
        #endregion

        #region "Constructor"
        public OrderProductRepository(IUniClientConnection connection, IUniConnectionInfo connectionInfo) {
            this._connection = connection;
            this._connectionInfo = connectionInfo;
        }
        #endregion

        #region "Public methods"
        /// <summary>
        /// Gets smart order products that need to be downloaded to Mobile Worker
        /// </summary>
        /// <param name="lastModify">The most recent date/time when record was downloaded</param>
        public List<UniOrderProductModel> GetSyncData(DateTime? lastModify, List<object> includeIds) {
            var normalizedLastModify = GetNormalizedLastModifyDate(lastModify);
            // No first-run branch: a null date becomes 1999-01-01, so all lines edited after it
            // qualify.
            var filterRows = "AND (convert(datetime,vl.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR vl.TrackingId IN @FailedIds)";

            // StorageID falls back in order: a store found through the line's reservations by pick
            // id, then through delivery lines by pick id, then any store holding the item number.
            // Rows need a nonzero quantity and tracking id, an item number other than '***', both
            // export flags set on the order head, and neither history row flagged as deleted.
            var sql = $@"
set dateformat dmy;
SELECT
    vl.TrackingID
    , vl.Varetekst
    , vl.Varenr
    , vl.Antall
    , vl.Ordrenr
    , vl.enhet
    , v.varenavn1
    , v.Varegruppe
    , vl.LastEdit AS LastEdit
    , rh.ID RegHistoryId
    , rh.MwId
    , rh.downloadedAt AS DownloadedAt
    , ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.ID IN (SELECT vr.LagerID FROM c..VareReservasjon vr WHERE vr.plukkid=vl.plukkid))
        , ISNULL((SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.ID IN (SELECT ll.VarelagerId FROM c..leveringslinje ll where ll.pickid = vl.plukkID))
            , (SELECT TOP 1 vlg.lager FROM c..VareLager vlg WHERE vlg.Vareident = vl.Varenr))) as StorageID
    FROM c..VareLnOrdre vl
    INNER JOIN c..VARER v
        ON v.VareNr = vl.VareNr
    INNER JOIN t..mw_OrdreHead oh
        ON oh.Ordrenr = vl.Ordrenr
    LEFT JOIN t..MobileWorkerRegistryHistory rh
        ON rh.IDRef = vl.TrackingID AND rh.TypeRef = 10
    INNER JOIN t..MobileWorkerRegistryHistory orh
        ON orh.IDRef = vl.Ordrenr AND orh.TypeRef = 8
    WHERE  vl.varenr <> '***'
        AND ISNULL(vl.Antall, 0) <> 0
        AND ISNULL(oh.exportOrderLines, 0) <> 0
        AND ISNULL(oh.Export, 0) <> 0
        AND ISNULL(vl.TrackingID,0) <> 0
        AND ISNULL(rh.Deleted, 0)  = 0
        AND ISNULL(orh.Deleted, 0) = 0
        {filterRows}";

            var items = new List<UniOrderProductModel>();
            using (var c = _connectionInfo.OpenConnection()) {
                items = c.Query<UniOrderProductModel>(sql, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(normalizedLastModify), FailedIds = includeIds }).ToList();
            }
            return items;
        }

        /// <summary>
        /// Gets records that need to be deleted
        /// </summary>
        public DataTable GetDeleteData() {
            // Finds history rows of the order product type with no matching VareLnordre line that
            // are not yet marked deleted; the id column is aliased TrackingID.
            const int RegType = (int)RegistryHistoryTypes.OrderProduct;
            var sql = $@"
SELECT
    IDRef as TrackingID
FROM t..MobileWorkerRegistryHistory rh
LEFT JOIN c..VareLnordre vl
    ON vl.TrackingID = rh.IDRef
WHERE vl.TrackingID is null
    AND TypeRef={RegType}
    AND ISNULL(rh.Deleted, 0) <> 1
";
            return _connection.ExecuteDataTable(sql);
        }

        /// <summary>
        /// Gets Smart Order Products max updated date directly from DB
        /// </summary>
        public DateTime GetItemLastModifyDate() {
            // Returns the current server time when there are no order lines.
            return _connection.GetSQL<DateTime>("select isnull(MAX(LastEdit), getdate()) from c..VARELNORDRE;");
        }
        #endregion
    }
}
