/*
 * Selects notes attached to orders flagged for Mobile Worker export, and reports the newest note
 * edit time. GetSyncData applies the date filter on every run, with the stored date raised to the
 * 1999-01-01 floor, so a first run returns every qualifying note edited after that floor plus any
 * id in the retry list. Registry history rows of the note type supply the Mobile Worker id and the
 * download time.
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
using Dapper;

namespace Fennotor.Sync.MWW.Data.Repositories {
    public class OrderNoteRepository : BaseRepository {

        #region "Fields"
        private readonly IUniClientConnection _connection;
        private readonly IUniConnectionInfo _connectionInfo;
        #endregion





        #region "Constructor"
        public OrderNoteRepository(IUniClientConnection connection, IUniConnectionInfo connectionInfo) {
            this._connection = connection;
            this._connectionInfo = connectionInfo;
        }
        #endregion

        #region "Public methods"
        /// <summary>
        /// Gets order notes that need to be downloaded to Mobile Worker
        /// </summary>
        /// <param name="lastModify">The most recent date/time when record was downloaded</param>
        public List<UniOrderNoteModel> GetSyncData(DateTime? lastModify, List<object> includeIds) {
            const int RegType = (int)RegistryHistoryTypes.OrderNote;
            var notInitialStart = IsNotInitialStart(lastModify);
            var normalizedLastModify = GetNormalizedLastModifyDate(lastModify);
            // Same filter on every run: e.g. a null lastModify becomes 1999-01-01, so all notes
            // edited after it qualify.
            var filterRows = "AND (convert(datetime,n.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR n.Id IN @FailedIds)";
            // The INNER JOIN drops notes whose order has no mw_OrdreHead row; both Export and
            // Exported must be nonzero, and notes marked deleted in history are skipped.
            var sql = $@"
set dateformat dmy;
SELECT
   n.ID
    , n.Title
    , n.Message
    , n.FK_ID AS OrderRef
    , rh.ID RegHistoryId
    , rh.MwId
    , rh.DownloadedAt AS DownloadedAt
    , n.LastEdit AS LastEdit
    , n.Dato AS Dato
 FROM c..Notes n
 LEFT JOIN t..MobileWorkerRegistryHistory rh ON rh.IDRef = n.ID AND rh.TypeRef = {RegType}
 INNER JOIN t..mw_OrdreHead mwOH ON mwOH.Ordrenr = n.FK_ID
 WHERE
    n.[FK_Type]='ordre.ordrenr'
    AND ISNULL(mwOH.Export, 0) <> 0
    AND ISNULL(mwOH.Exported, 0) <> 0
    AND ISNULL(rh.Deleted, 0) <> 1
    {filterRows}";
            var items = new List<UniOrderNoteModel>();
            using (var c = _connectionInfo.OpenConnection()) {
                items = c.Query<UniOrderNoteModel>(sql, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(normalizedLastModify), FailedIds = includeIds }).ToList();
            }
            return items;
        }

        /// <summary>
        /// Gets Orders Order Note's max updated date directly from DB
        /// </summary>
        public DateTime GetItemLastModifyDate() {
            // Returns the current server time when Notes is empty.
            return _connection.GetSQL<DateTime>("select isnull(MAX(LastEdit),getdate()) from c..Notes;");
        }
        #endregion

    }
}
