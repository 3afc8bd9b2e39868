/*
 * Finds order notes that are still listed in the registry history table but no longer exist in the
 * notes table, and deletes each one on the remote side through the integration client. Each row's
 * ID is turned into an external ID using the company number and sent as a DELETE to "OrderNotes".
 * If that succeeds, or the remote side reports that the item does not exist, the history entry is
 * removed and the ID is collected. After the loop the collected IDs are stored on the shared sync
 * manager as AvoidDeleteOrderNotes, even when an exception stopped the loop part way. An exception
 * also sets the manager's flag that disables all handlers for the session.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;
using System.Data;

namespace Fennotor.Sync.MWW
{
    internal class MWWOrderNoteDeleteSyncHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWOrderNoteDelete;
            }
        }
        public MWWOrderNoteDeleteSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "DeleteOrderNoteRegistriesSync";
            DisplayName = "Ordre gule lapper - Behandler slettet data i Uni";
            Description = DisplayName;
        }
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The cast gives null if the manager is not a MWWSyncManager, and the first member
            // access below then throws a NullReferenceException outside the try block.
            var syncManager = SyncManager as MWWSyncManager;
            var recordResults = new List<SyncRecordResult>();

            string statusDescription = "";
            SyncHandlerStatus status = SyncHandlerStatus.Idle;
            // Taken when the run starts, so the result's LastChange records the start of this run
            // rather than its end.
            DateTime lastChange = DateTime.Now;

            var avoidDeleteOrderNotes = new List<string>();

            // With order-note sync off, the handler returns Idle with the caller's own LastChange,
            // queries nothing and leaves AvoidDeleteOrderNotes unchanged.
            if (!syncManager.SyncConnectionInfo.SyncOrderNotes)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription, MSLogType.Info);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Idle, StatusDescription = statusDescription, RecordResults = new List<SyncRecordResult>(), LastChange = args.LastChange };
            }

            #region SQL
            // The left join keeps history rows whose IDRef has no matching note. Rows flagged
            // Deleted = 1 are skipped, a null Deleted counts as 0, and the TypeRef filter limits
            // the query to a single history type.
            var sql = @"
SELECT IDRef AS ID
FROM t..MobileWorkerRegistryHistory srh
LEFT JOIN c..Notes l ON l.ID = srh.IDRef
WHERE l.ID IS NULL
    AND ISNULL(srh.Deleted, 0) <> 1
    AND TypeRef= 26";
            #endregion

            try
            {
                var dt = syncManager.Connection.ExecuteDataTable(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    OnMessage("Håndtering av ikke eksisterende ordre gule lapper registre startet.", MSLogType.Info);

                    var iClient = syncManager.integrationClient;

                    var registryLib = new RegistryHistoryHelpLib(syncManager.Connection, iClient, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    // i counts the rows handled so far and cnt is the total, and both are used
                    // only for progress; with 4 rows, progress runs from 1/4 to 4/4.
                    var i = 0; var cnt = dt.Rows.Count;

                    foreach (DataRow dr in dt.Rows)
                    {
                        i++;

                        var model = new MWIntegration.Model.OrderNoteModel();
                        // MakeExtId combines the row ID with the company number to build the
                        // external ID that is sent in the DELETE.
                        model.OrderNoteExtId = HelpFunctions.MakeExtId(dr.Field<string>("ID"), syncManager.MobileWorker_CompanyNumber);

                        var result = iClient.DELETE("OrderNotes", model);

                        if (result.Success)
                        {
                            registryLib.DeleteRegistryHistoryItem(dr.Field<string>("ID").ToString(), (int)Global.Common.RegistryHistoryTypes.OrderNote);
                            avoidDeleteOrderNotes.Add(dr["ID"].ToString());

                            OnMessage("Håndtering ID: " + dr.Field<string>("ID") + " - OK", MSLogType.Info);
                        }
                        else
                        {
                            // An error list holding the item-not-exists code counts as success,
                            // because nothing is left to delete remotely. The == true comparison
                            // sends a null Exception or Errors to the failure branch.
                            if (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
                            {
                                registryLib.DeleteRegistryHistoryItem(dr.Field<string>("ID").ToString(), (int)Global.Common.RegistryHistoryTypes.OrderNote);
                                avoidDeleteOrderNotes.Add(dr["ID"].ToString());

                                OnMessage("Håndtering ID: " + dr.Field<string>("ID") + " - Finnes ikke eller er allerede slettet på Mobile Worker", MSLogType.Info);
                            }
                            else
                            {
                                // Other failures leave the history row in place, so the query
                                // returns the same ID again on the next run.
                                OnMessage("Håndtering ID: " + dr.Field<string>("ID") + " feilet: " + result.Message, MSLogType.Error);
                            }
                        }

                        // Progress is reported after every row, whatever its outcome.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, i, cnt, "Ordre gule lapper")));
                    }

                    OnMessage("Håndtering av ikke eksisterende ordre gule lapper ferdig.", MSLogType.Info);

                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);

                // The flag is set on the shared manager, so it outlasts this handler's call.
                syncManager.DisableAllHandlersinThisSession = true;
            }


            // This is assigned after the try/catch, so IDs handled before an exception are still
            // published. The new array replaces any earlier value.
            syncManager.AvoidDeleteOrderNotes = avoidDeleteOrderNotes.ToArray();

            // recordResults is never filled, so the result carries an empty list.
            return new SyncRegisterResult() { Status = status, StatusDescription = statusDescription, RecordResults = recordResults, LastChange = lastChange };
        }

    }
}
