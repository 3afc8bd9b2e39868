/*
 * Downloads order notes changed since the previous sync and queues each one into an import buffer.
 * DoSync checks the SyncOrderNotes setting and fetches notes through an OrderNoteSyncService built
 * by CreateOrderNoteSyncService. It then resolves each note's local id and loads sync history for
 * all those ids in one batch. Notes that this history shows were downloaded or uploaded at or
 * after their modify time are skipped; the rest are imported and each gets a SyncRecordResult.
 * LastChange moves forward only after a non-empty successful fetch, and an exception or fatal
 * import error sets the manager's DisableAllHandlersinThisSession flag.
 */
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.SyncService;
using System;
using System.Collections.Generic;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Services;
using MWIntegration.Model;
using MWIntegrationClient;
using System.Linq;

namespace Fennotor.Sync.MWW
{
    internal class MWWOrderNotesDownloadSyncHandler : MWSyncCommonHandler
    {
        private readonly IUniConnectionInfo _uniConnectionInfo;
        /// <summary>
        /// Reads per-record download and upload timestamps; it is built in the constructor from the
        /// manager's connection info.
        /// </summary>
        private readonly RecordSyncInfoService _recordSyncInfoService;

        public override int Type
        {
            get { return (int)RegistryTypes.MWWOrderNotesDownload; }
        }

        public MWWOrderNotesDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "DownloadOrderNotesRegistriesSync";
            DisplayName = "Ordre gule lapper - Nedlasting";
            Description = DisplayName;
            // Requires an MWWSyncManager: the as-cast yields null for any other manager, and
            // reading UniConnectionInfo then throws.
            _uniConnectionInfo = (syncManager as MWWSyncManager).UniConnectionInfo;
            _recordSyncInfoService = new RecordSyncInfoService(_uniConnectionInfo);
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = (MWWSyncManager)this.SyncManager;

            var recordResults = new List<SyncRecordResult>();
            var statusDescription = "";
            // Starts as the incoming watermark and is replaced only after a non-empty successful
            // fetch, so every other path hands back the same value.
            DateTime? lastchange = args.LastChange;

            // When order-note sync is switched off, the handler still reports Succeeded with no
            // records and the unchanged watermark.
            if (!sm.SyncConnectionInfo.SyncOrderNotes)
            {
                statusDescription = "Handler ikke aktivert!";
                OnMessage(statusDescription);
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Succeeded,
                    StatusDescription = statusDescription,
                    RecordResults = recordResults,
                    LastChange = lastchange
                };
            }

            try
            {
                OrderNoteSyncService service = CreateOrderNoteSyncService(sm);

                // Fetches notes changed after lastchange; args.IncludeIDs is passed through as
                // given.
                var result = service.GetOrderNotes(lastchange, args.IncludeIDs);
                if (result.Success && result.Data != null)
                {
                    List<OrderNoteModel> mwOrderNotes = result.Data;
                    if (mwOrderNotes.Count > 0)
                    {
                        OnMessage("Nedlasting ordre gule lapper registre startet.");
                       
                        var registryHistoryHelpLib = new RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                        //Cache lastest sync. history in a list to spare sql calls later
                        List<int> uniIdsToCheckInSyncHistory = new List<int>();
                        // This first pass only collects local ids. The lookup by remote id in sync
                        // history wins, with the id parsed from OrderNoteExtId as the fallback;
                        // notes with neither are left out of the batch.
                        foreach (OrderNoteModel orderNote in mwOrderNotes)
                        {
                            int orderNoteId;
                            if (int.TryParse(registryHistoryHelpLib.FindUniIdFromMwId(orderNote.OrderNoteId.Value, string.Empty, (int)RegistryHistoryTypes.OrderNote), out orderNoteId) ||
                                int.TryParse(HelpFunctions.ExtractIdFromExtId(orderNote.OrderNoteExtId), out orderNoteId))
                            {
                                uniIdsToCheckInSyncHistory.Add(orderNoteId);
                            }
                        }
                        // One batched fetch for all collected ids, so the per-note check below
                        // runs in memory instead of querying once per note.
                        RecordSyncInfo[] orderNoteSyncInfos = _recordSyncInfoService.FetchRecordSyncInfos(uniIdsToCheckInSyncHistory, RegistryHistoryTypes.OrderNote);

                        int noteCounter = 0;
                        int orderNoteCount = mwOrderNotes.Count();
                        foreach (OrderNoteModel orderNote in mwOrderNotes)
                        {
                            noteCounter++;
                            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, noteCounter, orderNoteCount, DisplayName)));

                            int orderNoteId;
                            // Uses the same id resolution as the first pass; if both parses fail,
                            // TryParse leaves orderNoteId at 0.
                            if (!int.TryParse(registryHistoryHelpLib.FindUniIdFromMwId(orderNote.OrderNoteId.Value, string.Empty, (int)RegistryHistoryTypes.OrderNote), out orderNoteId))
                            {
                                int.TryParse(HelpFunctions.ExtractIdFromExtId(orderNote.OrderNoteExtId), out orderNoteId);
                            }

                            // For example, a note modified at 10:00 whose record was downloaded or
                            // uploaded at 10:05 counts as synced later and is skipped, while one
                            // last synced at 09:00 is imported.
                            bool syncedLaterSomewhere = orderNoteSyncInfos.Any(x => x.Id == orderNoteId && (x.DownloadedAt >= orderNote.ModifyTimestamp || x.UploadedAt >= orderNote.ModifyTimestamp));
                            
                            // Id 0 means no local record was found, so such a note is always
                            // imported; skipped notes add no record result at all.
                            if (orderNoteId == 0 || !syncedLaterSomewhere)
                            {
                                // Starts as Failed and is overwritten by the import outcome below.
                                var recordResult = new SyncRecordResult
                                {
                                    PK = orderNote.OrderNoteId,
                                    Status = SyncHandlerStatus.Failed,
                                    StatusDescription = "Failed!"
                                };

                                // Imports through the service built with the ImportDataItem from
                                // CreateOrderNoteSyncService.
                                ExecuteResult<object> importToBufferResult = service.ImportToBuffer(orderNote, registryHistoryHelpLib);
                                if (importToBufferResult.Success)
                                {
                                    OnMessage("Ordre gule lapper " + orderNote.Title + " nedlastet for import ok");

                                    recordResult.Status = SyncHandlerStatus.Succeeded;
                                    recordResult.StatusDescription = string.Empty;
                                }
                                else
                                {
                                    OnMessage($"Ordre notat med MWId {orderNote.OrderNoteId} - {orderNote.Title} nedlastet for import feilet. {importToBufferResult.Message}", MSLogType.Error);
                                    // The or-assignment keeps the session flag set if anything
                                    // raised it earlier; a fatal error here does not stop the
                                    // remaining notes in this loop.
                                    sm.DisableAllHandlersinThisSession |= importToBufferResult.FatalError;
                                    recordResult.Status = SyncHandlerStatus.Failed;
                                    recordResult.StatusDescription = importToBufferResult.Message;
                                }

                                // noteCounter counts every note, skipped or not, but the reset
                                // only runs in this branch. It therefore happens only when the
                                // 10th, 20th and so on note is one that gets imported.
                                if (noteCounter % 10 == 0)
                                {
                                    ResetSyncLock(sm);
                                }

                                recordResults.Add(recordResult);
                            }
                        }

                        // The watermark becomes the largest ModifyTimestamp across all fetched
                        // notes, converted to local time, whether each note was imported, skipped
                        // or failed.
                        lastchange = mwOrderNotes.Max(t => t.ModifyTimestamp).Value.LocalDateTime;
                        OnMessage("Nedlasting ordre gule lapper registre ferdig.");
                    }
                }
                else
                {
                    // A failed fetch is only logged; the method still falls through to Succeeded
                    // with the unchanged watermark.
                    OnMessage(result.Message, MSLogType.Error);
                }
            }
            catch (Exception exception)
            {
                OnMessage(exception.ToString(), MSLogType.Error);
                // Any exception disables all handlers for the session and returns Failed with the
                // original LastChange, keeping the record results gathered before the throw.
                sm.DisableAllHandlersinThisSession = true;
                return new SyncRegisterResult { Status = SyncHandlerStatus.Failed, StatusDescription = exception.Message, RecordResults = recordResults, LastChange = args.LastChange };
            }

            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.Succeeded,
                StatusDescription = "Done",
                RecordResults = recordResults,
                LastChange = lastchange
            };
        }

        /// <summary>
        /// Builds the import descriptor (source, agent, handler and description) and passes it to
        /// the service together with the manager's connection, integration client and company
        /// settings.
        /// </summary>
        private OrderNoteSyncService CreateOrderNoteSyncService(MWWSyncManager sm)
        {
            var orderNoteImport = new Fennotor.Import.Data.ImportDataItem
            {
                Connection = sm.Connection,
                Import_SourceRef = sm.ImportSourceRef,
                ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent,
                Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportOrderNote,
                Description = "Mobile Worker -> Uni order note import."
            };
            
            return new OrderNoteSyncService(sm.Connection, sm.SyncConnectionInfo, sm.integrationClient, sm.MobileWorker_CompanyNumber, sm.MobileWorker_CompanyID, orderNoteImport);
        }
    }
}
