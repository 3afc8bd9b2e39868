/*
 * Finds storage locations still listed in the registry history table but missing from the storage
 * table, and deletes each one on the remote side as a location. For each row, a StorageModel
 * carries both the external ID built from the row ID and company number and the raw ID as the key,
 * and it is sent as a DELETE to "Locations". If the delete succeeds or reports item-not-exists,
 * the history entry is removed; other failures are logged and the entry stays for a later run. An
 * exception sets the manager's flag to disable all handlers for the session and produces an Error
 * result.
 */
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using MWIntegration.Model;
using System;
using System.Collections.Generic;
using System.Data;
namespace Fennotor.Sync.MWW
{
    internal class MWWStorageDeleteSyncHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWStoragesDelete;
            }
        }
        public MWWStorageDeleteSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteStorageRegistriesSync";
            DisplayName = "Lager - Behandler slettet data i Uni";
            Description = DisplayName;
        }
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = SyncManager as MWWSyncManager;
            var recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Idle;
            DateTime lastChange = DateTime.Now;

            // Only ProductsRegisteringActivated gates this handler; when it is off, the handler
            // returns Error and no query runs.
            if (!syncManager.SyncConnectionInfo.ProductsRegisteringActivated)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription, Common.Utils.MSLog.MSLogType.Info);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = statusDescription, RecordResults = new List<SyncRecordResult>(), LastChange = lastChange };
            }

            #region SQL
            // The left join returns history rows whose IDRef has no matching storage row, skipping
            // rows flagged Deleted = 1 and treating a null Deleted as 0.
            var sql = @"
SELECT IDRef AS ID FROM t..MobileWorkerRegistryHistory srh
LEFT JOIN c..Lager l ON l.ID = srh.IDRef
WHERE l.ID IS NULL
    AND IDRef <> '0' --Do not delete Uspesifisert lager as it is not in uni db
    AND ISNULL(srh.Deleted, 0) <> 1
    AND TypeRef= 5";
            #endregion

            try
            {
                var dt = syncManager.Connection.ExecuteDataTable(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende Lager registre startet.", Common.Utils.MSLog.MSLogType.Info);

                    var iClient = syncManager.integrationClient;

                    var registryLib = new RegistryHistoryHelpLib(syncManager.Connection, iClient, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    var i = 0; var cnt = dt.Rows.Count;

                    foreach (DataRow dr in dt.Rows)
                    {
                        i++;

                        var model = new MWIntegration.Model.StorageModel();
                        // Both identifiers are set: row ID "7" gives LocationKey "7" plus the
                        // external ID that MakeExtId builds from "7" and the company number.
                        model.LocationExtId = HelpFunctions.MakeExtId(dr.Field<string>("ID"), syncManager.MobileWorker_CompanyNumber);
                        model.LocationKey = dr.Field<string>("ID");

                        var result = iClient.DELETE("Locations", model);

                        if (result.Success)
                        {
                            registryLib.DeleteRegistryHistoryItem(dr.Field<string>("ID").ToString(), (int)Global.Common.RegistryHistoryTypes.Storage);

                            OnMessage("Håndtering ID: " + dr.Field<string>("ID") + " - OK", Common.Utils.MSLog.MSLogType.Info);
                        }
                        else
                        {
                            // The == true comparison sends a null Exception or Errors to the
                            // failure branch below.
                            if (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
                            {
                                registryLib.DeleteRegistryHistoryItem(dr.Field<string>("ID").ToString(), (int)Global.Common.RegistryHistoryTypes.Storage);
                                OnMessage("Håndtering ID: " + dr.Field<string>("ID") + " - Finnes ikke eller er allerede slettet fra Mobile Worker", Common.Utils.MSLog.MSLogType.Info);
                            }
                            else
                            {
                                // The history row is kept, so the same ID is retried on the next
                                // run.
                                OnMessage("Håndtering ID: " + dr.Field<string>("ID") + " feilet: " + result.Message, Common.Utils.MSLog.MSLogType.Error);
                            }
                        }

                        // Progress is reported after every row, whatever its outcome.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, i, cnt, "Lager")));
                    }

                    OnMessage("Håndtering av ikke eksisterende Lager ferdig.", Common.Utils.MSLog.MSLogType.Info);

                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), Common.Utils.MSLog.MSLogType.Error);

                // Status becomes Error with the exception message, and the shared flag outlasts
                // this call.
                syncManager.DisableAllHandlersinThisSession = true;
            }

            // recordResults is never filled, so the list is always empty.
            return new SyncRegisterResult() { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = lastChange };
        }
    }
}
