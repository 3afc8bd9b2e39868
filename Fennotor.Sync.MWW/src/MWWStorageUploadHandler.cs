/*
 * Reads storage rows and their registry-history links from the Uni database with Dapper, then
 * uploads each row to Mobile Worker as a Location, by POST for new rows and PATCH for rows already
 * mapped. Every outcome is written back through RegistryHistoryHelpLib so that later runs can
 * choose between update and create. DoSync returns one SyncRecordResult per row, plus a new
 * LastChange watermark. The watermark is taken from the rows' LastEdit values, or kept unchanged
 * when the run throws.
 */
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using MWIntegration.Model;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// Sync handler that pushes storages (Lager) one way, from Uni to Mobile Worker, using the
    /// MWWSyncManager's connections and integration client.
    /// </summary>
    class MWWStorageUploadHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Registry type the sync framework uses to identify this handler.
        /// </summary>
        public override int Type
        {
            get { return (int)RegistryTypes.MWWStoragesUpload; }
        }

        public MWWStorageUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "MWWStorageUploadHandler";
            this.DisplayName = "Lager - Opplasting";
            Description = this.DisplayName;
        }

        /// <summary>
        /// Runs one upload pass. It picks rows changed since args.LastChange or listed in
        /// args.IncludeIDs, sends each one, and returns per-row results. Status is Failed only when
        /// the handler is disabled or an exception escapes.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager manager = SyncManager as MWWSyncManager;
            List<SyncRecordResult> results = new List<SyncRecordResult>();
            string message = string.Empty;

            SyncHandlerStatus status = SyncHandlerStatus.Ok;

            DateTime BiggestDT = DateTime.Now;
            // Floor for the watermark; any LastChange before it, including a null one, counts as
            // "never synced".
            DateTime sqlmin = new DateTime(1999, 01, 01, 0, 0, 0, 0);

            DateTime thisTimePeriode = args.LastChange ?? DateTime.MinValue;

            // False means this is a full run, which also adds the pseudo storage row with ID 0 to
            // the query.
            bool useLastChange = true;
            if (thisTimePeriode < sqlmin)
            {
                useLastChange = false;
                thisTimePeriode = sqlmin;
            }

            BiggestDT = thisTimePeriode;

            // When registering is off, the method returns Failed with the incoming watermark, so
            // nothing is skipped later.
            if (!manager.SyncConnectionInfo.ProductsRegisteringActivated)
            {
                message = "Handler ikke aktivert!";
                OnMessage(message, Fennotor.Common.Utils.MSLog.MSLogType.Information);
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = message,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = thisTimePeriode
                };
            }

            // Collects the IDs of records that failed before, so they are retried whatever their
            // LastEdit. DefaultIfEmpty(-1) makes sure the list passed to the IN clause always has
            // at least one value.
            List<object> failedIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => (object)x.ID).ToList().DefaultIfEmpty(-1).ToList();

            // Selects rows edited after the watermark, or any failed ID. Both sides are converted
            // with style 121, and the parameter is passed as a formatted string rather than a
            // DateTime.
            string dtqry = "AND (convert(datetime,la.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR la.Id IN @FailedIds)";
            // Sets day-month-year parsing for the whole batch, which affects how string dates in
            // this session are read.
            string SQL = "set dateformat dmy; ";

            if (!useLastChange)
            {
                // On a full run, a fixed "unspecified storage" row with ID 0 is UNIONed ahead of
                // the real query. Its GETDATE() LastEdit affects the watermark below.
                SQL += " select 0 as ID, 'Uspesifisert lager' as Navn, GETDATE() AS LastEdit, null as RegHistoryId, null AS MwId union";
            }

            // {0} is the prefix built so far, {1} is the Storage history type and {2} is the
            // change filter. The LEFT JOIN leaves RegHistoryId null for storages with no history,
            // which sends them down the POST path. ISNULL keeps those unmatched rows while history
            // rows marked Deleted are dropped.
            SQL = string.Format(@"{0}
select la.ID
    , la.Navn
    , la.LastEdit
    , rh.ID RegHistoryId
    , rh.MwId
from c..Lager AS la
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = la.ID AND rh.TypeRef = {1}
WHERE 1=1
    AND ISNULL(rh.Deleted, 0) <> 1
    {2}", SQL, (int)Global.Common.RegistryHistoryTypes.Storage, dtqry);

            try
            {
                List<UniStorageModel> items = new List<UniStorageModel>();

                // The connection is opened only for the query and closed before any HTTP calls.
                // buffered: true loads every row up front.
                using (var conn = manager.UniConnectionInfo.OpenConnection())
                {
                    items = conn.Query<UniStorageModel>(SQL, new
                    {
                        LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(thisTimePeriode),
                        FailedIds = failedIds
                    }, buffered: true).ToList();
                }

                // When no rows match, the status stays Ok and the watermark stays at
                // thisTimePeriode.
                if (items.Count > 0)
                {
                    OnMessage("Opplasting av Lager startet.", Fennotor.Common.Utils.MSLog.MSLogType.Information);

                    // Prepare the RegistryHistory object
                    var client = manager.integrationClient;
                    var regHelp = new RegistryHistoryHelpLib(manager.Connection, client, manager.SyncConnectionInfo, manager.MobileWorker_CompanyNumber);


                    int innerCount = 0;
                    int innerCountTo = items.Count;
                    foreach (UniStorageModel item in items)
                    {
                        innerCount++;
                        // Progress is reported per item as a 1-based position out of the total row
                        // count.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, innerCount, innerCountTo, DisplayName)));

                        SyncRecordResult result = new SyncRecordResult();
                        result.PK = item.ID;
                        // Starts as Failed, so any path that exits early without setting a status
                        // records a failure.
                        result.Status = SyncHandlerStatus.Failed;

                        // The Uni storage ID, as a string, is the LocationKey used for every
                        // remote lookup.
                        StorageModel mwItem = new StorageModel
                        {
                            LocationKey = item.ID.ToString(),
                            Name = item.Navn,
                        };


                        MWIntegrationClient.ExecuteResult<StorageModel> eRes;

                        var mwId = item.MwId;
                        var regHistoryId = item.RegHistoryId;
                        // A history row exists, so the item is treated as already created remotely
                        // and updated with PATCH.
                        if (regHistoryId != null)
                        {
                            // NOT FOUND ON MOBILE WORKER, LOOKUP USING LOCATION KEY AS FALLBACK
                            if (mwId is null || mwId == 0)
                            {
                                // The history row has no Mobile Worker ID, so the remote Location
                                // is looked up by LocationKey.
                                var mr = regHelp.MapMwId(mwItem.LocationKey, String.Empty, (int)Global.Common.RegistryHistoryTypes.Storage);
                                if (mr.IsError)
                                {
                                    OnMessage(mr.ErrorMessage);
                                    result.StatusDescription = mr.ErrorMessage;
                                    result.Status = SyncHandlerStatus.Failed;
                                    results.Add(result);

                                    // Skip this item because something terrible is happening
                                    continue;
                                }
                                else if (mr.IsNoDataReturned)
                                {
                                    // The Location was removed remotely. Its history row is
                                    // deleted and the result is marked Ok, so the item is not
                                    // retried as a failure.
                                    regHelp.DeleteRegistryHistoryItem(mwItem.LocationKey, (int)Global.Common.RegistryHistoryTypes.Storage);

                                    var msg = $"FEIL: {mwItem.LocationKey} - {mwItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg);

                                    result.StatusDescription = msg;
                                    result.Status = SyncHandlerStatus.Ok;
                                    results.Add(result);

                                    // Skip this item because of intentional removal of data from MW
                                    continue;
                                }

                                mwId = mr.MwId;
                            }

                            // Updates the existing Location. The body leaves out LocationExtId,
                            // which is set only after a create.
                            eRes = client.PATCH<StorageModel>($"Locations/{mwId}", mwItem);
                        }
                        else
                        {
                            // PUSH NEW ITEM TO MOBILE WORKER
                            eRes = client.POST<StorageModel>("Locations", mwItem);
                            // Stays at its default unless the key-conflict branch below fills it.
                            var mr = new RegistryHistoryHelpLib.MappingResult();
                            // A POST rejected because the external key is already used is taken to
                            // mean that an unmapped Location exists. The handler tries to adopt it
                            // by looking it up through the key.
                            if (!eRes.Success && (eRes.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed)) is true)
                            {
                                // MOBILE WORKER REPLIED LOCATION KEY CONFLICT.
                                // RETRIEVE THE REMOTE DATASET VIA ITS LOCATION KEY AND MAP THE RETRIEVED MWID
                                OnMessage($"INFO: Prøvde å opprette {mwItem.LocationKey} - {mwItem.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
                                mr = regHelp.MapMwIdFromKey(mwItem.LocationKey, (int)Global.Common.RegistryHistoryTypes.Storage);
                                if (mr.IsError)
                                {
                                    OnMessage(mr.ErrorMessage);
                                    result.StatusDescription = mr.ErrorMessage;
                                    result.Status = SyncHandlerStatus.Failed;
                                    results.Add(result);

                                    // Skip this item because something terrible is happening
                                    continue;
                                }
                                else if (mr.IsNoDataReturned)
                                {
                                    var msg = $"FEIL: {mwItem.LocationKey} - {mwItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                    OnMessage(msg);

                                    result.StatusDescription = msg;
                                    result.Status = SyncHandlerStatus.Ok;
                                    results.Add(result);

                                    // Skip this item because of intentional removal of data from MW
                                    continue;
                                }
                            }

                            // After a successful create, or after adopting an existing Location, a
                            // second PATCH sets LocationExtId. The target ID comes from the POST
                            // response or from the mapping.
                            if (eRes.Success || mr.IsRetrievedSuccessfully)
                            {
                                mwItem.LocationExtId = item.ID.MakeExtId(manager.MobileWorker_CompanyNumber);

                                mwId = eRes.Success ? eRes.Data.LocationId : mr.MwId;
                                var eSPRes = client.PATCH<StorageModel>($"Locations/{mwId}", mwItem);

                                // If the create worked but the ExtId PATCH failed, eRes keeps the
                                // successful POST result, so the item still counts as uploaded. On
                                // the adopt path, a failed PATCH leaves eRes as the failed POST.
                                if (eRes.Success && !eSPRes.Success)
                                {
                                    OnMessage($"INFO: {mwItem.LocationKey} - {mwItem.Name} ble eksportert men feilet å sette ExtId for SyncPoint");
                                }
                                else if (eSPRes.Success)
                                {
                                    eRes = eSPRes;
                                }
                            }
                        }


                        // Success writes or updates the history row with the remote LocationId and
                        // ModifyDate, which links the item for future PATCH runs.
                        if (eRes.Success)
                        {
                            result.Status = SyncHandlerStatus.Ok;
                            result.StatusDescription = "OK";

                            OnMessage(string.Format("Lager {0} lastet opp ok", item.ID), Fennotor.Common.Utils.MSLog.MSLogType.Information);

                            regHelp.UpdateOrInsertRegistryHistoryItem(
                                item.ID.ToString()
                                , (int)Global.Common.RegistryHistoryTypes.Storage
                                , "1"
                                , String.Empty
                                , UpdateRegistryHistoryOptions.SetUploadedAt
                                , mwId: eRes.Data.LocationId
                                , optionalDate: eRes.Data.ModifyDate
                            );
                        }
                        else if ((eRes.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists)) is true)
                        {
                            // The history row is inserted without an MwId. On a later run the item
                            // takes the MapMwId lookup instead of POST, and this run's result
                            // stays Failed.
                            result.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";

                            OnMessage($"Opplasting av lager {item.ID} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                            regHelp.UpdateOrInsertRegistryHistoryItem(
                                item.ID.ToString()
                                , (int)Global.Common.RegistryHistoryTypes.Storage
                                , "1"
                                , ""
                                , UpdateRegistryHistoryOptions.None
                            );
                        }
                        else
                        {
                            result.StatusDescription = $"failed!";

                            OnMessage($"Error syncronizing storage ID:{item.ID} {eRes.Message}", Fennotor.Common.Utils.MSLog.MSLogType.Error);
                            // A fatal error from any item stops all handlers for the rest of the
                            // session. The flag is only ever OR-ed here, so it is never cleared.
                            manager.DisableAllHandlersinThisSession |= eRes.FatalError;
                        }

                        results.Add(result);
                    }


                    // The new watermark is the largest LastEdit; null values count as the current
                    // watermark. For example, a watermark of 2020-01-01 and rows edited 2020-03-05
                    // and 2020-02-01 give 2020-03-05. The watermark moves forward even when some
                    // items failed.
                    DateTime val = items.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = val > BiggestDT ? val : BiggestDT;

                    OnMessage("Opplasting av Lager ferdig.", Fennotor.Common.Utils.MSLog.MSLogType.Information);
                }
            }
            catch (Exception e)
            {
                // Any exception fails the whole run, disables the other handlers and resets the
                // watermark, but the results collected so far are still returned.
                status = SyncHandlerStatus.Failed;
                message = e.Message.ToString();
                OnMessage(e.ToString(), Fennotor.Common.Utils.MSLog.MSLogType.Error);
                manager.DisableAllHandlersinThisSession = true;
                BiggestDT = thisTimePeriode;
            }

            // Covers both the empty-result case and the processed case; StatusDescription stays
            // empty unless an exception was caught.
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = message,
                RecordResults = results,
                LastChange = BiggestDT
            };
        }
    }
}
