/*
 * Processes order notes that were deleted on the mobile side and removes the matching notes
 * locally. DoSync asks the order note sync service for deletions since the last change mark. It
 * turns each external id into a local id, clears that note's registry history entry and then
 * deletes its row through DeleteOrderNoteInUni. The sync manager supplies the connection, the
 * settings and a list of ids to leave alone. The returned LastChange becomes the newest delete
 * date seen, so the next run starts from there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;


namespace Fennotor.Sync.MWW
{
    class MWWOrderNoteRemoteDeleteSyncHandler : MWSyncCommonHandler
    {
        #region Constructors

        public MWWOrderNoteRemoteDeleteSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "RemoteDeleteOrderNoteRegistriesSync";
            DisplayName = "Ordre gule lapper - Behandler slettet data i MW";
            Description = DisplayName;
        }

        #endregion

        /// <summary>
        /// Registers the handler under the MWWOrderNoteRemoteDelete registry type.
        /// </summary>
        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWOrderNoteRemoteDelete;
            }
        }

        #region Abstract methods for SyncHandlerBase

        protected override Fennotor.Sync.SyncRegisterResult DoSync(Fennotor.Sync.SyncRegisterArgs args)
        {
            // The handler depends on being run by an MWWSyncManager, whose connection, settings,
            // integration client and company identifiers feed both the service and the history
            // helper.
            MWWSyncManager mm = SyncManager as MWWSyncManager;
            List<SyncRecordResult> syncResults = new List<SyncRecordResult>();
            string syncStatusDescription = string.Empty;
            SyncHandlerStatus syncStatus = SyncHandlerStatus.Done;
            // Without a stored mark the window starts at 1999-01-01, so every deletion the service
            // reports is handled.
            DateTime lastChange = args.LastChange ?? new DateTime(1999, 1, 1, 0, 0, 0, 0);

            // When order note sync is switched off, the handler reports Done and hands back the
            // incoming mark unchanged, so no deletions are passed over once it is enabled.
            if (!mm.SyncConnectionInfo.SyncOrderNotes)
            {
                syncStatusDescription = "Handler ikke aktivert!";
                OnMessage(syncStatusDescription, MSLogType.Info);

                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Done,
                    StatusDescription = "Done",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = lastChange
                };

            }

            try
            {
                Fennotor.Sync.MWW.SyncService.OrderNoteSyncService orderNoteSyncService = new Fennotor.Sync.MWW.SyncService.OrderNoteSyncService(mm.Connection, mm.SyncConnectionInfo, mm.integrationClient, mm.MobileWorker_CompanyNumber, mm.MobileWorker_CompanyID, null);
                var listResult = orderNoteSyncService.GetDeletedOrderNotes(lastChange);

                // A failed or empty service call is logged as an error, but the status stays Done
                // and LastChange does not move, so the same window is fetched again on the next
                // run.
                if (listResult.Success && listResult.Data != null)
                {
                    var deletedOrderNotes = listResult.Data;
                    var registryCount = deletedOrderNotes.Count;
                    if (registryCount > 0)
                    {
                        OnMessage("Håndtering av slettet gule notat fra MW startet.", MSLogType.Info);
                        int deletedOrderNotesProcessed = 0;
                        var registryHistoryHelpLib = new RegistryHistoryHelpLib(mm.Connection, mm.integrationClient, mm.SyncConnectionInfo, mm.MobileWorker_CompanyNumber);

                        foreach (var deletedOrderNote in deletedOrderNotes)
                        {
                            deletedOrderNotesProcessed++;

                            int uniRegistryId;
                            // TryParse leaves uniRegistryId at 0 when the extracted text is not a
                            // number, which is why the failure message shows 0.
                            bool gotId = int.TryParse(HelpFunctions.ExtractIdFromExtId(deletedOrderNote.OrderNoteExtId), out uniRegistryId);

                            if (gotId)
                            {
                                // Progress is reported only for notes with a usable id, although
                                // the counter also includes notes whose id failed to parse.
                                OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, deletedOrderNotesProcessed, registryCount, DisplayName)));

                                // An id of 0 bypasses the avoid list. Listed ids are skipped
                                // without touching the history or the notes table.
                                if (uniRegistryId != 0 && mm.AvoidDeleteOrderNotes != null && mm.AvoidDeleteOrderNotes.Contains(uniRegistryId.ToString()))
                                {
                                    // skal ikke slette, eller trenger ikke, lager ingen synclog-bevegelse
                                    continue;
                                }

                                // The history entry is removed before the note row itself. The
                                // delete's result is not checked, so a note already gone still
                                // logs OK.
                                registryHistoryHelpLib.DeleteRegistryHistoryItem(uniRegistryId.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderNote);
                                DeleteOrderNoteInUni(uniRegistryId);
                                OnMessage($"Håndtering av gul notat {uniRegistryId} - {deletedOrderNote.Title} - OK");
                            }
                            else
                                OnMessage($"Håndtering av gul notat {uniRegistryId} - {deletedOrderNote.Title} - Feilet. Manglende eller korrupt Uni Id");


                            // Every note counts here, parsed or not, so the lock is renewed after
                            // the 10th, 20th and later notes; a list of 25 renews it twice.
                            if (deletedOrderNotesProcessed % 10 == 0)
                                this.ResetSyncLock(mm);
                        }

                        // The new mark is the latest DeleteDate in the batch, converted to local
                        // time. It only moves when at least one deletion came back.
                        lastChange = deletedOrderNotes.Max(t => t.DeleteDate).Value.LocalDateTime;
                        OnMessage("Håndtering av slettet gule notat fra MW ferdig.", MSLogType.Info);
                    }
                }
                else
                {
                    OnMessage(listResult.Message, MSLogType.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the run Faulted and keeps the old mark. It also sets a flag
                // on the manager that disables all handlers for the rest of the session.
                syncStatus = SyncHandlerStatus.Faulted;
                syncStatusDescription = ex.Message;
                OnMessage(ex.ToString(), MSLogType.Error);
                mm.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult()
            {
                Status = syncStatus,
                StatusDescription = syncStatusDescription,
                RecordResults = syncResults,
                LastChange = lastChange
            };
        }


        /// <summary>
        /// Deletes the note row with the given id and returns true when at least one row was
        /// affected.
        /// </summary>
        bool DeleteOrderNoteInUni(int orderNoteId)
        {
            string sql;

            sql = @"
DELETE c..Notes
WHERE ID = @1;";

            return this.SyncManager.Connection.Execute(sql, orderNoteId) > 0;
        }


        #endregion
    }
}
