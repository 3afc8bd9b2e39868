/*
 * Uploads order notes changed since the last run to Mobile Worker, together with notes listed as
 * failed in the sync arguments. DoSync first checks that the feature is enabled and that an
 * employee is configured. It then reads the notes from OrderNoteRepository and skips those already
 * downloaded after their last edit. For each remaining note it resolves a missing Mobile Worker ID
 * through registry history, uploads through OrderNoteSyncService and writes the outcome to
 * registry history and the record results. The returned LastChange moves forward to the newest
 * LastEdit fetched, but stays at the normalized start date if an exception aborts the run.
 */
using Fennotor.Import.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using MSLog = Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.MWW.Data.Repositories;
using Fennotor.Sync.MWW.History;
using OrderNoteSyncService = Fennotor.Sync.MWW.SyncService.OrderNoteSyncService;

namespace Fennotor.Sync.MWW
{
    public class MWWOrderNotesUploadHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// SyncType identifier.
        /// </summary>
        public override int Type { get { return (int)RegistryTypes.MWWOrderNotesUpload; } }

        public MWWOrderNotesUploadHandler(ISyncManager syncManager)
                : base(syncManager)
        {
            Name = "MWWOrderNotesUploadHandler";
            DisplayName = "Ordre gule lapper - Opplasting";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // The as-cast yields null if SyncManager is not an MWWSyncManager, and the members
            // read on the following lines assume it is one.
            MWWSyncManager syncManager = SyncManager as MWWSyncManager;
            // Starts a new list for this run; both normal and exception results return this list.
            syncRecordResults = new List<SyncRecordResult>();
            OrderNoteRepository orderNoteRepository = new OrderNoteRepository(syncManager.Connection, syncManager.UniConnectionInfo);
            // The normalized start date seeds biggestDT and is the LastChange returned if the run
            // throws.
            DateTime date = orderNoteRepository.GetNormalizedLastModifyDate(args.LastChange);
            DateTime biggestDT = date;

            #region Checks

            string uploadString = string.Empty;
            bool noUpload = false;
            if (!syncManager.SyncConnectionInfo.SyncOrderNotes)
            {
                noUpload = true;
                uploadString = "Handler ikke aktivert!";
            }
            if (!noUpload)
            {
                if (string.IsNullOrEmpty(syncManager.SyncConnectionInfo.OrderNotesEmployee))
                {
                    noUpload = true;
                    uploadString = "Employee for set order notes on upload to MW is missing!";
                }
            }
            // An inactive handler still reports SyncDone and returns args.LastChange unchanged, so
            // a later enabled run starts from the same point.
            if (noUpload)
            {
                OnMessage(uploadString, MSLog.MSLogType.Notification);
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.SyncDone,
                    StatusDescription = "Done",
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = args.LastChange
                };
            }

            #endregion Checks

            SyncProgressEventArgs syncProgressEventArgs = new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName));
            OnProgress(syncProgressEventArgs);

            try
            {
                // IDs of earlier failed records are fetched again along with recent changes;
                // DefaultIfEmpty(-1) makes the list {-1} when there are none, so GetSyncData never
                // receives an empty list.
                var failedIDs = args.IncludeIDs
                    .Cast<SyncFailedRecord>()
                    .Select(x => (object)x.ID)
                    .DefaultIfEmpty(-1)
                    .ToList();
                var orderNotes = orderNoteRepository.GetSyncData(args.LastChange, failedIDs);

                if (orderNotes.Count > 0)
                {

                    // One service instance is shared by every note in this run; importData is
                    // passed as null.
                    var orderNoteSyncService = new OrderNoteSyncService(syncManager.Connection, syncManager.SyncConnectionInfo, syncManager.integrationClient,
                        syncManager.MobileWorker_CompanyNumber, syncManager.MobileWorker_CompanyID,
                        importData: null);
                    int count = 0;

                    foreach (var orderNote in orderNotes)
                    {
                        count++;
                        var rhHelpLib = new RegistryHistoryHelpLib(syncManager.Connection, syncManager.integrationClient,
                            syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                        // skip if order note is already uploaded succesfully and has not been modified since.
                        if (orderNote.DownloadedAt != null && orderNote.LastEdit != null && orderNote.DownloadedAt.Value.LocalDateTime >= orderNote.LastEdit.Value)
                            continue;

                        // count is incremented before the skip check, so skipped notes still
                        // advance the progress position and the every-tenth lock cadence; e.g. if
                        // notes 1–3 are skipped, the first reported progress is 4 of N.
                        syncProgressEventArgs = new SyncProgressEventArgs(new SyncProgress(0, 0, count, orderNotes.Count, DisplayName));
                        OnProgress(syncProgressEventArgs);

                        var orderNoteId = orderNote.ID;
                        var orderNoteTitle = orderNote.Title;
                        int? orderNoteMobileWorkerId = orderNote.MwId;
                        if (orderNote.RegHistoryId != null && (orderNoteMobileWorkerId == null || orderNoteMobileWorkerId == 0))
                        {
                            // Register history is present but order note does not have mobileworkerid, get from MW
                            var mappingResult = rhHelpLib.MapMwId(orderNoteId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.OrderNote);

                            // A failed mapping is recorded as a failed record and the note is not
                            // uploaded this run.
                            if (mappingResult.IsError == true)
                            {
                                OnMessage(mappingResult.ErrorMessage);
                                AddRecordResult(orderNoteId.ToString(), false);
                                continue;
                            }

                            if (mappingResult.IsNoDataReturned == true)
                            {
                                // Data does not exist anymore - delete from register history and continue
                                rhHelpLib.DeleteRegistryHistoryItem(orderNoteId.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderNote);

                                string errorString = $"FEIL: {orderNoteId} - {orderNoteTitle} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                OnMessage(errorString);
                                OnMessage(mappingResult.ErrorMessage);
                                // A note whose Mobile Worker data was deleted is recorded as a
                                // success after its history entry is removed.
                                AddRecordResult(orderNoteId.ToString(), true);
                                continue;
                            }

                            // Update order note mobileworker id to continue and update register history
                            orderNoteMobileWorkerId = mappingResult.MwId;
                        }

                        // The Mobile Worker ID passed here is the stored MwId, or the mapped one
                        // when registry history existed without an ID; it can still be null or 0
                        // when the note has no registry history.
                        var uploadData = orderNoteSyncService.Upload(orderNote, orderNoteMobileWorkerId, rhHelpLib);

                        if (uploadData.Success == true)
                        {
                            OnMessage("Ordre gule lapper " + orderNoteTitle + " lastet opp ok", MSLog.MSLogType.Notification);

                            // if everything went ok update registry history.
                            rhHelpLib.UpdateOrInsertRegistryHistoryItem(
                                orderNoteId.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderNote, "1", "",
                                UpdateRegistryHistoryOptions.SetUploadedAt, uploadData.Data.OrderNoteId, uploadData.Data.ModifyDate);
                        }
                        else
                        {
                            // The null-conditional chain gives null when there is no exception or
                            // error list, and the comparison with true turns that into false, so
                            // only an explicit ItemAlreadyExists error takes this branch.
                            bool mappingExceptionHadError = uploadData.Exception?.Errors?.Exists(x => x.ErrorCode == (int) MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists) == true;
                            if (mappingExceptionHadError == true)
                            {
                                // If we got an exception during mapping, don't raise an error but just continue and try to upload next time.
                                OnMessage(
                                    "Opplasting av gule lapper " + orderNoteId + " - "
                                    + orderNoteTitle + " feilet på grun av Register historie mangler. Prøver igjen ved neste synk");

                                // Unlike the success branch, this writes the entry without
                                // SetUploadedAt, the Mobile Worker ID or the modify date.
                                rhHelpLib.UpdateOrInsertRegistryHistoryItem(orderNoteId.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderNote, "1");
                            }
                            else
                            {
                                OnMessage($"FEIL: Ordre gule lapper med ID {orderNoteId} og tittel '{orderNoteTitle}' under ordre {orderNote.OrderRef} opplasting feilet: {uploadData.Message}", MSLog.MSLogType.Error);
                                // The |= means one fatal upload error disables the remaining
                                // handlers for this session, and a later success cannot clear a
                                // flag already set.
                                syncManager.DisableAllHandlersinThisSession |= uploadData.FatalError;
                            }
                        }
                        // Both branches record uploadData.Success, so the ItemAlreadyExists case
                        // is still recorded with its unsuccessful value.
                        AddRecordResult(orderNoteId.ToString(), uploadData.Success);

                        // Every tenth note, skipped ones included, GetLock is called on the
                        // setting provider; a failure there is logged and the loop carries on.
                        if (count % 10 == 0)
                        {
                            try
                            {
                                syncManager.SettingProvider.GetLock();
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message, MSLog.MSLogType.Error);
                            }
                        }
                    }

                    // The maximum covers all fetched notes, including skipped and failed ones; a
                    // null LastEdit counts as biggestDT. For example, with a start of 10:00 and
                    // LastEdits of 10:05 and null, max is 10:05.
                    DateTime max = orderNotes.Max(x => x.LastEdit ?? biggestDT);
                    // Keeps LastChange from moving earlier than the normalized start date.
                    biggestDT = max > biggestDT ? max : biggestDT;
                }
            }
            catch (Exception ex)
            {
                OnMessage(ex.ToString(), MSLog.MSLogType.Error);
                // Any unhandled exception disables all handlers for the session and returns the
                // records gathered so far, with LastChange at the start date so the same range is
                // read again.
                syncManager.DisableAllHandlersinThisSession = true;
                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.SyncException,
                    StatusDescription = ex.Message.ToString(),
                    RecordResults = syncRecordResults,
                    LastChange = date
                };
            }

            // LastChange is biggestDT, which equals the start date when no notes were fetched.
            return new SyncRegisterResult
            {
                Status = SyncHandlerStatus.SyncDone,
                StatusDescription = "",
                RecordResults = syncRecordResults,
                LastChange = biggestDT
            };
        }
    }
}
