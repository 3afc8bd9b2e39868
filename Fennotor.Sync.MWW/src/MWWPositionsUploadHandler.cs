/*
 * Uploads changed job positions from the Uni database to Mobile Worker and records each upload in
 * the registry history table. DoSync reads positions edited since the last completed run, plus any
 * IDs passed in as previously failed records, together with their history rows. A position with no
 * history row is created with a POST. One with a history row is updated with a PATCH, after any
 * missing Mobile Worker id is resolved through RegistryHistoryHelpLib. Per-record outcomes are
 * collected in a list, and the returned LastChange moves forward to the newest LastEdit seen, or
 * stays put when an exception aborts the run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MSLog = Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;

namespace Fennotor.Sync.MWW
{
    class MWWPositionsUploadHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get { return (int)RegistryTypes.MWWPositionsUpload; }
        }

        public MWWPositionsUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "MWWPositionsUploadHandler";
            DisplayName = "Stillinger - Opplasting";
            Description = DisplayName;
        }

        /// <summary>
        /// Overall status stays Success unless an exception escapes the upload block, even when
        /// single positions fail, because per-record failures are only reported through
        /// RecordResults.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = this.SyncManager as MWWSyncManager;

            var statusCode = SyncHandlerStatus.Success;
            var statusMessage = "Status description";
            var list = new List<SyncRecordResult>();
            var registerProcessed = new DateTime(1999, 01, 01, 0, 0, 0, 0);
            var lastChange = args.LastChange ?? DateTime.MinValue;

            var BiggestDT = DateTime.Now;

            // A missing LastChange becomes DateTime.MinValue and is raised here to 1 January 1999,
            // so a first run selects every position edited after that date.
            if (lastChange < registerProcessed)
            {
                lastChange = registerProcessed;
            }
            // The watermark starts at the clamped value, so a run that finds no positions returns
            // the same LastChange it was given.
            BiggestDT = lastChange;

            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName)));

            // When no failed records are passed, the list holds the single value -1 rather than
            // being empty, so the IN @FailedIds list always has at least one element.
            var IDTosync = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).ToList().DefaultIfEmpty(-1).ToList();
            // Both sides are converted with style 121 before comparing, so the string parameter
            // from DateTime2CustomStringFormat is compared as a datetime.
            var whereIn = @"AND (convert(datetime,et.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR et.Id IN @FailedIds)";

            // The left join keeps positions that were never uploaded (RegHistoryId and MwId come
            // back null) and drops only those whose history row has Deleted = 1.
            var sqlGetPositions = $@"set dateformat dmy;
select et.ID
    , et.Description
    , et.LastEdit
    , rh.ID RegHistoryId
    , rh.MwId
from c..tl_EmployeeTitles et
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = et.ID AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.Position}
WHERE 1=1
    AND ISNULL(rh.Deleted, 0) <> 1
    {whereIn}";

            try
            {
                var positions = new List<UniPositionModel>();

                using (var uniConnection = syncManager.UniConnectionInfo.OpenConnection())
                {
                    positions = uniConnection.Query<UniPositionModel>(sqlGetPositions, new { LastRegisterCompleted = lastChange.DateTime2CustomStringFormat(), FailedIds = IDTosync }).ToList();
                }

                if (positions.Count > 0)
                {
                    var client = syncManager.integrationClient;
                    var historyHelper = new RegistryHistoryHelpLib(syncManager.Connection, client, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    #region Position UPLOAD
                    var count = 0;
                    foreach (var p in positions)
                    {
                        count++;
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, positions.Count, string.Empty)));

                        // Each record starts out as an error and is switched to OK only on a
                        // successful upload or the handled no-data case below.
                        var syncRecordResult = new SyncRecordResult();
                        syncRecordResult.PK = p.ID.ToString();
                        syncRecordResult.Status = SyncHandlerStatus.Error;
                        syncRecordResult.StatusDescription = "Failed!";

                        var mwPosition = new MWIntegration.Model.PositionModel();
                        mwPosition.Name = p.Description;
                        mwPosition.PositionExtId = HelpFunctions.MakeExtId(p.ID, syncManager.MobileWorker_CompanyNumber);

                        // A history row without a usable Mobile Worker id (null or 0) cannot be
                        // patched, so the id is first looked up through MapMwId. Positions without
                        // a history row skip this and are posted as new.
                        if (p.RegHistoryId != null && (p.MwId == null || p.MwId == 0))
                        {
                            var historyResult = historyHelper.MapMwId(p.ID.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Position);

                            if (historyResult.IsError)
                            {
                                OnMessage(historyResult.ErrorMessage);
                                syncRecordResult.StatusDescription = historyResult.ErrorMessage;
                                syncRecordResult.Status = SyncHandlerStatus.Error;
                                list.Add(syncRecordResult);
                                continue;
                            }

                            // When the lookup finds nothing, the history row is deleted and the
                            // record is reported as OK with a message rather than as a failure.
                            if (historyResult.IsNoDataReturned)
                            {
                                historyHelper.DeleteRegistryHistoryItem(p.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.Position);

                                var historyNotDeletedError = $"FEIL: {p.ID} - {mwPosition.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                OnMessage(historyNotDeletedError);
                                syncRecordResult.StatusDescription = historyNotDeletedError;
                                syncRecordResult.Status = SyncHandlerStatus.OK;
                                list.Add(syncRecordResult);
                                continue;
                            }

                            // The resolved id is written back onto the row object so the PATCH URL
                            // below is built from it.
                            p.MwId = historyResult.MwId;
                        }

                        // For example, a position with RegHistoryId 7 and MwId 42 is sent as PATCH
                        // Positions/42, while one with no history row is sent as POST Positions.
                        var result = p.RegHistoryId != null ? client.PATCH<MWIntegration.Model.PositionModel>($"Positions/{p.MwId}", mwPosition) : client.POST<MWIntegration.Model.PositionModel>("Positions", mwPosition);

                        if (result.Success)
                        {
                            OnMessage($"Stillinger {p.ID} - {p.Description} oppdatert.", MSLog.MSLogType.Informational);

                            // The history row is upserted with the PositionId and ModifyDate
                            // returned by Mobile Worker and flagged through SetUploadedAt.
                            syncRecordResult.Status = SyncHandlerStatus.OK;
                            syncRecordResult.StatusDescription = "OK";
                            // Update the registry history table
                            historyHelper.UpdateOrInsertRegistryHistoryItem(p.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.Position, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, result.Data.PositionId, result.Data.ModifyDate);
                        }
                        else
                        {
                            /// failed MW refhistory foreign key mapping 
                            /// the item might exist in t..MobileWorkerRegistryHistory table, 
                            /// but one of the items might be missing on the other side (mw, uni)
                            var recordNoLongerExists = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists || x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true;
                            // On an ItemAlreadyExists or ExtIdAlreadyUsed error, a history row is
                            // written with a null id while the record stays Error; such a row
                            // matches the has-history, no-id case that the MapMwId branch above
                            // handles.
                            if (recordNoLongerExists)
                            {
                                syncRecordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                OnMessage($"Opplasting av stillinger {p.ID} - {mwPosition.Name} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                historyHelper.UpdateOrInsertRegistryHistoryItem(p.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.Position, "1", "", UpdateRegistryHistoryOptions.None, null);
                            }
                            else
                            {
                                OnMessage($"Stillinger {p.ID} - {p.Description} opplasting feilet: " + result.Message, MSLog.MSLogType.Error);
                            }
                        }

                        list.Add(syncRecordResult);

                        // On every tenth position (count 10, 20, ...), GetLock is called; an
                        // exception from it is only logged and the loop goes on. Positions that
                        // leave through continue never reach this check.
                        if (count % 10 == 0)
                        {
                            try
                            {
                                syncManager.SettingProvider.GetLock(); ;
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message, MSLog.MSLogType.Error);
                            }

                        }
                    }
                    #endregion

                    // A null LastEdit counts as the current watermark, so it cannot raise it. The
                    // watermark only moves forward: if every LastEdit is older than lastChange,
                    // lastChange is returned unchanged.
                    var maxChange = positions.Max(x => x.LastEdit.GetValueOrDefault(BiggestDT));
                    BiggestDT = maxChange > BiggestDT ? maxChange : BiggestDT;
                }

            }
            catch (Exception ex)
            {
                statusCode = SyncHandlerStatus.Error;
                statusMessage = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLog.MSLogType.Error);
                // Any exception disables all handlers for the session and resets the watermark to
                // lastChange, so the next run selects the same positions again. Record results
                // gathered before the exception are still returned.
                syncManager.DisableAllHandlersinThisSession = true;
                BiggestDT = lastChange;
            }
            return new SyncRegisterResult()
            {
                Status = statusCode,
                StatusDescription = statusMessage,
                RecordResults = list,
                LastChange = BiggestDT
            };
        }
    }
}
