/*
 * Runs the dimension import for a sync manager. DoSync first runs the year-end check and requires
 * at least one active tag group. If either fails, it logs the reason and returns an Error result
 * with no records. Otherwise it builds a DataImporter on the manager's connection, narrows it with
 * source and handler filter clauses, fetches, and imports only when rows came back. The importer's
 * RowImported and ImportProgress events feed OnMessage and OnProgress, and failures become an
 * Error status rather than an exception.
 */
using Fennotor.Sync.MWW.Global.Model;
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Common.Utils.MSLog;

namespace Fennotor.Sync.MWW
{
    class MWWImportDimensionSyncHandler : MWSyncCommonHandler
    {
        #region Overrides of SyncHandler

        /// <summary>
        /// The registry type is the int value of RegistryTypes.MWWImportDimension.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWImportDimension;

        public MWWImportDimensionSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportDimensionSyncHandler";

            DisplayName = "Dimensjon - Import";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // SyncManager must be an MWWSyncManager; otherwise sm is null and the tag-group check,
            // which sits outside the try block, throws.
            var sm = SyncManager as MWWSyncManager;

            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "Status description";

            var recordResults = new List<SyncRecordResult>();

            bool stopHandler = false;
            string stopReason = "";
            SystemHelpLib systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            string yearEndCloseCheck = systemHelpLib.CheckYearEndingAndCompleting();

            // Trim lets a result such as " OK " pass; any other text stops the run and becomes
            // part of the stop reason.
            if (yearEndCloseCheck.Trim() != "OK")
            {
                stopHandler = true;
                stopReason = "Handler har stoppet! Grunnet: " + yearEndCloseCheck;
            }

            // This check runs after the year-end check and overwrites its reason, so when both
            // fail only "Handler ikke aktivert!" is logged and returned.
            if (GetTagGroupsDownloadItemsAsDimensionsList(sm).Count == 0)
            {
                stopHandler = true;
                stopReason = "Handler ikke aktivert!";
            }

            // Sjekker om handler skal stoppes
            if (stopHandler)
            {
                OnMessage(stopReason, MSLogType.Important);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = stopReason,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };
            }

            try
            {
                var di = new Import.Data.DataImporter();
                di.Connection = sm.Connection;

                //Legger til filter for dimensjoner.
                List<string> additionalFilter = new List<string>();
                // The handler clause writes the dimension enum value as its integer, next to this
                // manager's ImportSourceRef.
                additionalFilter.Add($"Import_SourceRef = {sm.ImportSourceRef}");
                additionalFilter.Add("Import_HandlerRef = " + ((int)Global.ImportHandlersEnum.ImportTagAsDimension).ToString());
                di.AdditionalFilter = additionalFilter;

                // Each run subscribes to its own new importer, so handlers do not pile up across
                // runs.
                di.RowImported += di_RowImported;
                di.ImportProgress += di_ImportProgress;

                di.FetchData();

                // With no fetched rows nothing is imported, and the run returns Success with the
                // placeholder description.
                if (di.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Dimension import startet.", MSLogType.Important);

                    try
                    {
                        di.Import();
                    }
                    catch (Import.Data.FennotorImportException ex)
                    {
                        // An import exception is logged and turned into an Error status, and the
                        // finished message is still written; any other exception goes to the outer
                        // catch and skips it.
                        OnMessage(ex.Message, MSLogType.Error);
                        status = SyncHandlerStatus.Error;
                        statusDescription = ex.Message;
                    }

                    OnMessage("Dimension import ferdig.", MSLogType.Important);
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();

                // The log gets the full exception text, while the result keeps only the message.
                OnMessage(ex.ToString(), MSLogType.Error);
            }

            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = DateTime.Now
            };
        }

        /// <summary>
        /// Builds one log line per row from its description, internal ID and an outcome word.
        /// Failed rows add their trimmed error and log as Error. An unknown status leaves the word
        /// empty, so the line ends in "import status - ".
        /// </summary>
        private void di_RowImported(object sender, Fennotor.Import.Data.ImportDataRowEventArgs e)
        {
            string s = "";
            var messageType = MSLogType.Important;

            switch (e.Status)
            {
                case (short)Import.Data.ImportDataStatusCode.ImportedSuccsess:

                    s = "OK.";
                    break;
                case (short)Import.Data.ImportDataStatusCode.ImportSkipped:

                    s = "skipped.";
                    break;
                case (short)Import.Data.ImportDataStatusCode.ImportedFailed:

                    s = "failed. Error: " + e.Error.TrimEnd();
                    messageType = MSLogType.Error;
                    break;
                default:

                    break;
            }

            OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + s, messageType);
        }

        private void di_ImportProgress(object sender, Fennotor.Import.Data.ImportProgressEventArgs e)
        {
            // Forwards the importer's processed and total row counts under DisplayName; the first
            // two SyncProgress arguments are always zero.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
        }

        #endregion

        /// <summary>
        /// Keeps the TagGroupId of each entry that is not deactivated and has a positive ID. For
        /// example, entries (5, active), (0, active) and (7, deactivated) give [5], a count of 1,
        /// so DoSync goes on.
        /// </summary>
        private List<int> GetTagGroupsDownloadItemsAsDimensionsList(MWWSyncManager sm)
        {
            var set = sm.SyncConnectionInfo.DimensionAsTagGroupUploadList
                .Where(t => !t.Deactivated && t.TagGroupId > 0)
                .Select(m => m.TagGroupId);

            return set.ToList();
        }
    } //end class
}
