/*
 * Uploads dimensions of one configured dimension type to the remote integration API as cost
 * centers, and records each outcome in the registry history. DoSync reads the dimension type from
 * the sync settings and lets ContinueExecuteHandler veto the run. It then pulls changed or
 * previously failed dimension rows through GetData and either PATCHes or POSTs each one. Every
 * processed record becomes a SyncRecordResult. The returned LastChange is the watermark GetData
 * uses on the next run. The handler relies on the shared MWWSyncManager for connections, the
 * integration client and settings, and can set its session-wide DisableAllHandlersinThisSession
 * flag.
 */
using Dapper;
using Fennotor.Sync;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Sync.MWW.HelpClasses;
using MWIntegrationClient;
using MWIntegration.Model;
using Fennotor.Connections.Uni.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Sync.MWW {
    class MWWDimensionToCostCenterUploadSyncHandler : MWSyncCommonHandler {
        /// <summary>
        /// Identifies this handler in the registry by the MWWDimensionAsCostCenterUpload registry
        /// type.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWDimensionAsCostCenterUpload;

        public MWWDimensionToCostCenterUploadSyncHandler(ISyncManager syncManager)
            : base(syncManager) {
            Name = "MWWDimensjonAsCostCenterUploadHandler";
            DisplayName = "Dimensjon som kostnadssted - Opplasting";
            Description = DisplayName;
        }

        /// <summary>
        /// Returns Fatal with no record results and the incoming LastChange when the handler is
        /// deactivated or blocked. Otherwise it returns Ok with per-record results, even if single
        /// records fail; Fatal is returned only when an exception escapes the loop.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args) {
            var sm = SyncManager as MWWSyncManager;

            // A result of 0 means the settings are missing or deactivated, and
            // ContinueExecuteHandler turns that into a stop.
            int DimensionTypeId = GetDimensionTypeIdFromSyncSettings(sm);

            var completeStatus = ContinueExecuteHandler(DimensionTypeId);
            if (!completeStatus.Continue) {
                OnMessage(completeStatus.Message, Fennotor.Common.Utils.MSLog.MSLogType.Info);
                return new SyncRegisterResult {
                    Status = SyncHandlerStatus.Fatal,
                    StatusDescription = completeStatus.Message,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange,
                };
            }

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
            String statusDesc = "";
            SyncHandlerStatus status = SyncHandlerStatus.Ok;

            // Starting the watermark at the current time means the returned LastChange is never
            // earlier than the moment the run began, unless the catch block replaces it.
            DateTime BiggestDT = DateTime.Now;

            try {

                // Returns rows edited after the last watermark plus rows whose IDs failed in
                // earlier runs.
                var dimensionCostCenters = GetData(DimensionTypeId, args, sm);

                if (dimensionCostCenters.Count > 0) {
                    MWClient integrationClient = sm.integrationClient;

                    int progressIndex = 0;
                    int progressTotal = dimensionCostCenters.Count;

                    String itemText = string.Empty;


                    foreach (UniDimensionToCostCenterModel dimensionCostCenter in dimensionCostCenters) {
                        progressIndex++;

                        // A new helper is built for each record, all from the same manager
                        // connection, client and company number.
                        var helpLib = new RegistryHistoryHelpLib(sm.Connection, integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                        // Skips a row whose registry history shows it was downloaded at or after
                        // its last edit. For example, a row edited at 10:00 and downloaded at
                        // 10:05 is skipped, so it gets no record result and no progress event.
                        if (dimensionCostCenter.DownloadedAt != null && dimensionCostCenter.LastEdit != null && (dimensionCostCenter.DownloadedAt.Value.LocalDateTime >= dimensionCostCenter.LastEdit)) {
                            continue;
                        }

                        // progressIndex has already been incremented for skipped rows, so the
                        // index reported here can jump.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressIndex, progressTotal, DisplayName)));

                        // The result starts as Fatal, and only the success paths below change it.
                        // The cost center built next uses DimTall as its key and marks it active
                        // unless the dimension has ended.
                        SyncRecordResult recResult = new SyncRecordResult
                        {
                            PK = dimensionCostCenter.Id,
                            Status = SyncHandlerStatus.Fatal
                        };

                        //Item to save
                        var costCenter = new CostCenterModel()
                        {
                            CostCenterKey = $"{dimensionCostCenter.DimTall}",
                            Name = dimensionCostCenter.Navn,
                            IsActive = !dimensionCostCenter.Ended,
                        };

                        // With a fixed group, every cost center gets the configured group ID.
                        // Otherwise the group is the parent dimension, which must already be
                        // mapped as a cost center group.
                        if (sm.SyncConnectionInfo.DimensionAsCostCenter.FixedMWCostCenterGroup) {
                            costCenter.GroupId = sm.SyncConnectionInfo.DimensionAsCostCenter.MobileWorkerCostCenterGroupId;
                        } else {
                            int? groupMwId = helpLib.FindMwIdFromUniId(dimensionCostCenter.DimensionParentDimTall.ToString(), DimensionTypeId.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension);
                            if (groupMwId == null) {
                                // When the parent group has no mapped ID, it is flagged for sync
                                // so a later run can upload it first. This record fails for now.
                                var flagResult = helpLib.FlagRecordForSync(dimensionCostCenter.DimensionParentDimTall.ToString(), DimensionTypeId.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension);

                                var message = $"FEIL: Kunne ikke finne eller parse Kostsenetergruppe {dimensionCostCenter.DimensionParentDimTall} sin MwId for kostnadssted {costCenter.CostCenterKey} - {costCenter.Name}: {flagResult}";
                                OnMessage(message);

                                recResult.StatusDescription = message;
                                recResult.Status = SyncHandlerStatus.Fatal;
                                recordResults.Add(recResult);
                                continue;
                            }
                            costCenter.GroupId = groupMwId;
                        }


                        //might be changed by being overriden.
                        int? mwId = dimensionCostCenter.MwId;


                        itemText = $"Dimensjon som kostnadssted {dimensionCostCenter.DimTall} - \"{dimensionCostCenter.Navn}\"";

                        //Save/Update

                        MWIntegrationClient.ExecuteResult<CostCenterModel> executeResult;


                        // An existing registry history row means the cost center was uploaded
                        // before, so the record is updated in place instead of created.
                        if (dimensionCostCenter.RegHistoryId != null) {
                            // When the history row has no stored ID, it is looked up through
                            // MapMwId using DimTall and DimType.
                            if (mwId == null || mwId == 0) {
                                //Get Mw Id

                                var getMwIdResult = helpLib.MapMwId($"{dimensionCostCenter.DimTall}", $"{dimensionCostCenter.DimType}", (int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension);
                                if (getMwIdResult.IsError) {
                                    OnMessage(getMwIdResult.ErrorMessage);
                                    recResult.StatusDescription = getMwIdResult.ErrorMessage;
                                    recResult.Status = SyncHandlerStatus.Fatal;
                                    recordResults.Add(recResult);
                                    continue;
                                } else if (getMwIdResult.IsNoDataReturned) {
                                    // If the remote side returned nothing, the history row is
                                    // deleted and the record is reported as Ok. The next matching
                                    // run then finds no history row and takes the POST path.
                                    helpLib.DeleteRegistryHistoryItem2($"{dimensionCostCenter.DimTall}", $"{dimensionCostCenter.DimType}", (int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension);

                                    var message = $"FEIL: {dimensionCostCenter.DimTall} - {costCenter.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(message);

                                    recResult.StatusDescription = message;
                                    recResult.Status = SyncHandlerStatus.Ok;

                                    recordResults.Add(recResult);
                                    continue;
                                } else {
                                    mwId = getMwIdResult.MwId;
                                }
                            }

                            // Whether the PATCH succeeded is decided below at the shared success
                            // check.
                            executeResult = integrationClient.PATCH<CostCenterModel>($"CostCenters/{mwId}", costCenter);
                        } else {
                            //Post the new cost center

                            executeResult = integrationClient.POST<CostCenterModel>("CostCenters", costCenter);

                            // Defaults to a fresh result, so IsRetrievedSuccessfully only matters
                            // when the key-conflict branch below ran.
                            RegistryHistoryHelpLib.MappingResult fromKeyResult = new RegistryHistoryHelpLib.MappingResult();

                            //If new and error because of key already exist
                            if (!executeResult.Success && executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true) {
                                // A POST rejected because the key is already in use falls back to
                                // finding the existing remote cost center by its key.
                                OnMessage("INFO: Prøvde å opprette " + costCenter.CostCenterKey + " - " + costCenter.Name + " men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
                                //Get the existing Id based on matching Key

                                fromKeyResult = helpLib.MapMwIdFromKey(costCenter.CostCenterKey, (int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension);
                                if (fromKeyResult.IsError) {
                                    OnMessage(fromKeyResult.ErrorMessage);
                                    recResult.StatusDescription = fromKeyResult.ErrorMessage;
                                    recResult.Status = SyncHandlerStatus.Fatal;
                                    recordResults.Add(recResult);
                                    continue;
                                } else if (fromKeyResult.IsNoDataReturned) {
                                    // Same outcome as the update path: reported as Ok, but no
                                    // history row is written.
                                    var message = $"FEIL: {dimensionCostCenter.DimTall} - {costCenter.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(message);

                                    recResult.StatusDescription = message;
                                    recResult.Status = SyncHandlerStatus.Ok;

                                    recordResults.Add(recResult);
                                    continue;
                                }
                            }

                            //if correct insert or Key already exsiting but the id have been found
                            //Change the ExtId incase of earlier import and duplication.
                            if (executeResult.Success || fromKeyResult.IsRetrievedSuccessfully) {
                                // Runs after a successful POST or a successful key lookup. The
                                // ExtId is rebuilt from DimTall and the company number and written
                                // with a second PATCH.
                                costCenter.CostCenterExtId = HelpFunctions.MakeExtId(dimensionCostCenter.DimTall, sm.MobileWorker_CompanyNumber);

                                //set the right Id
                                if (executeResult.Success) {
                                    // A new insert takes its ID from the POST response, and a key
                                    // conflict takes the ID found by key.
                                    mwId = executeResult.Data.CostCenterId;
                                } else {
                                    mwId = fromKeyResult.MwId;
                                }

                                MWIntegrationClient.ExecuteResult<CostCenterModel> executeResultExtId = integrationClient.PATCH<CostCenterModel>($"CostCenters/{mwId}", costCenter);

                                // If the POST succeeded but the ExtId PATCH failed, the POST
                                // result is kept, so the record still counts as uploaded. If both
                                // the POST and the PATCH failed, the failed POST result falls
                                // through to the error branch.
                                if (executeResult.Success && !executeResultExtId.Success) {
                                    OnMessage("INFO: " + costCenter.CostCenterKey + " - " + costCenter.Name + " ble eksportert men feilet å sette ExtId for SyncPoint");
                                } else if (executeResultExtId.Success) {
                                    //Adjust if new insert happens
                                    executeResult = executeResultExtId;
                                }
                            }

                        }


                        // Success writes the history row with DownloadedAt, the remote ID and the
                        // remote modify date. The skip check at the top of the loop compares
                        // against that DownloadedAt.
                        if (executeResult.Success) {
                            OnMessage(itemText + " oppdatert.", Fennotor.Common.Utils.MSLog.MSLogType.Info);

                            recResult.Status = SyncHandlerStatus.Ok;
                            recResult.StatusDescription = "OK";

                            helpLib.UpdateOrInsertRegistryHistoryItem2($"{dimensionCostCenter.DimTall}", $"{dimensionCostCenter.DimType}", (int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, executeResult.Data.CostCenterId, executeResult.Data.ModifyDate);

                        } else {
                            //error

                            if (executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true) {
                                // The remote side already holds the item, but no local history row
                                // exists.
                                recResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";

                                OnMessage($"Opplasting av dimensjon some kostnadsted {dimensionCostCenter.DimTall} - {dimensionCostCenter.Navn} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");

                                // Writes a history row without an ID or DownloadedAt. When the
                                // record is processed again, it goes down the update path and
                                // resolves its ID through MapMwId.
                                helpLib.UpdateOrInsertRegistryHistoryItem2($"{dimensionCostCenter.DimTall}", $"{dimensionCostCenter.DimType}", (int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension, "1", "", UpdateRegistryHistoryOptions.None);
                            } else {
                                OnMessage(itemText + " opplasting feilet: " + executeResult.Message, Fennotor.Common.Utils.MSLog.MSLogType.Exception);
                                recResult.StatusDescription = executeResult.Message;

                                // The OR assignment means one fatal remote error disables all
                                // handlers for the rest of the session, and later successes cannot
                                // clear it.
                                sm.DisableAllHandlersinThisSession |= executeResult.FatalError;
                            }
                        }

                        recordResults.Add(recResult);
                    }

                    //Get Last Insert/Changed Dato

                    DateTime DTMax = dimensionCostCenters.Max(x => x.LastEdit ?? BiggestDT);
                    // The maximum runs over every fetched row, including skipped and failed ones,
                    // and a null LastEdit counts as the run start time. For example, if all edits
                    // are from yesterday, the watermark stays at the run start.
                    BiggestDT = DTMax > BiggestDT ? DTMax : BiggestDT;

                }

            } catch (Exception e) {
                // Results gathered before the exception are still returned in recordResults, but
                // the whole run is marked Fatal.
                status = SyncHandlerStatus.Fatal;
                statusDesc = e.Message.ToString();
                OnMessage(e.ToString(), Fennotor.Common.Utils.MSLog.MSLogType.Exception);

                ((MWWSyncManager)SyncManager).DisableAllHandlersinThisSession = true;

                // The watermark falls back to the incoming LastChange, so the rows will be
                // selected again next time. A null LastChange becomes DateTime.MinValue, which
                // GetData raises to its 1999 floor.
                BiggestDT = (args.LastChange != null) ? (DateTime)args.LastChange : DateTime.MinValue;
            }

            return new SyncRegisterResult {
                Status = status,
                StatusDescription = statusDesc,
                RecordResults = recordResults,
                LastChange = BiggestDT,
            };
        }


        /// <summary>
        /// Selects dimensions of the given type with their registry history as a cost center (rh)
        /// and as a cost center group (rh2). Rows whose history is marked Deleted in either role
        /// are left out.
        /// </summary>
        private List<UniDimensionToCostCenterModel> GetData(int DimensionTypeId, SyncRegisterArgs args, MWWSyncManager sm) {
            var minDate = new DateTime(1999, 1, 1);
            var lastRegisterCompletedDate = args.LastChange ?? DateTime.MinValue;
            // Floors the watermark. A null or very old LastChange becomes 1999-01-01, so the date
            // string passed to SQL stays in a convertible range.
            if (lastRegisterCompletedDate <= minDate)
                lastRegisterCompletedDate = minDate;

            //args.IncludeIDs contains the items with an error for each item. This we need to fetch for later.
            List<object> includedIDs = ((List<object>)args.IncludeIDs).Select(x => ((SyncFailedRecord)x).ID).DefaultIfEmpty(-1).ToList();

            //handle so that older items will be uploaded when parent is updated/ changed retroactivly.
            string whereExtension = @"AND (convert(datetime,d.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Id IN @FailedIds)";

            // Without a fixed group, only dimensions whose parent is itself top-level are
            // selected. Their parent's DimTall becomes the group looked up in DoSync.
            if (!sm.SyncConnectionInfo.DimensionAsCostCenter.FixedMWCostCenterGroup) {
                whereExtension += @"
    AND ISNULL(d.ParentID,0) <> 0
    AND ISNULL(dp.ParentID,0) = 0";
            }


            // The dmy date format is set for the date string built by DateTime2CustomStringFormat.
            // @FailedIds is expanded by Dapper into the IN list, and the -1 default keeps that
            // list from being empty.
            string q = $@" SET DATEFORMAT dmy;
Select
    d.ID
    , d.DimTall
    , d.DimType
    , d.Navn
    , d.LastEdit
    , d.Ended
    , rh.ID RegHistoryId
    , CASE WHEN ISNULL(rh2.ID, 0) > 0 THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END IsUploadedAsCostCenterGroup
    , rh.DownloadedAt
    , rh.MwId
    ,dp.DimTall DimensionParentDimTall
FROM y..Dimensjon d
LEFT JOIN t..MobileWorkerRegistryHistory rh
    ON rh.IDRef = d.DimTall AND rh.IDRef2 = d.DimType AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension}
LEFT JOIN t..MobileWorkerRegistryHistory rh2
    ON rh2.IDRef = d.DimTall AND rh2.IDRef2 = d.DimType AND rh2.TypeRef = {(int)Global.Common.RegistryHistoryTypes.CostCenterGroupAsDimension}
LEFT JOIN y..Dimensjon dp ON dp.ID = d.ParentID
WHERE d.DimType = @DimType
    AND ISNULL(rh2.Deleted, 0) <> 1
    AND ISNULL(rh.Deleted, 0) <> 1
    {whereExtension}
ORDER BY d.DimTall";

            List<UniDimensionToCostCenterModel> dimensionCostCenters = new List<UniDimensionToCostCenterModel>();

            // The connection is opened and disposed within this call, and the query results are
            // fully materialized before it closes.
            using (var c = sm.UniConnectionInfo.OpenConnection()) {
                var res = (from k
                           in c.Query<UniDimensionToCostCenterModel>(
                                  q,
                                  new
                                  {
                                      LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(lastRegisterCompletedDate),
                                      FailedIds = includedIDs,
                                      DimType = DimensionTypeId,
                                  })
                           select k
                        ).ToList();

                return res;
            }
        }


        /// <summary>
        /// Returns 0 when the DimensionAsCostCenter settings are null or marked Deactivated.
        /// Otherwise it returns the configured dimension type.
        /// </summary>
        private int GetDimensionTypeIdFromSyncSettings(MWWSyncManager sm) {
            var DimensionTypeId = 0; //ERROR

            if (sm.SyncConnectionInfo.DimensionAsCostCenter != null && sm.SyncConnectionInfo.DimensionAsCostCenter.Deactivated == false) {
                DimensionTypeId = sm.SyncConnectionInfo.DimensionAsCostCenter.DimensionTypeId;
            }

            return DimensionTypeId;
        }


        /// <summary>
        /// Decides whether DoSync may run, first from the dimension type and then from the year-end
        /// check.
        /// </summary>
        private HelpClasses.ContinueExecuteResult ContinueExecuteHandler(int DimensionTypeIdCostCenterDownloadTo) {
            var res = new HelpClasses.ContinueExecuteResult();

            // 0 is the value GetDimensionTypeIdFromSyncSettings returns for missing or deactivated
            // settings.
            if (DimensionTypeIdCostCenterDownloadTo == 0) {
                res.Continue = false;
                res.Message = "Handler ikke aktivert!";
                return res;
            }

            var systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            string statusMessage = "";

            //Check if midways or at year ending
            statusMessage = systemHelpLib.CheckYearEndingAndCompleting();
            // Any year-end status other than OK, ignoring surrounding whitespace, stops the
            // handler, and that status is passed on in the message.
            if (statusMessage.Trim() != "OK") {
                res.Continue = false;
                res.Message = "Handler har stoppet! Grunnet: " + statusMessage;
                return res;
            }

            return res;
        }
    }
}
