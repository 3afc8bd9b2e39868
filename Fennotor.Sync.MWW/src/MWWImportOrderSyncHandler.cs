/*
 * Imports orders for a sync manager, gated only by the year-end check with no activation flag.
 * When the check passes, a DataImporter is filtered to this source and the order handler, then
 * fetched, and imported when rows exist. Row results and progress are relayed through OnMessage
 * and OnProgress, and errors end in an Error status.
 */
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW
{
    class MWWImportOrderSyncHandler : MWSyncCommonHandler
    {
        #region Overrides of SyncHandler

        /// <summary>
        /// The registry type is the int value of RegistryTypes.MWWImportOrder.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWImportOrder;

        public MWWImportOrderSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportOrdreSyncHandler";

            DisplayName = "Ordre - Import";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = SyncManager as MWWSyncManager;

            //Sjekker om sistgjorte handlinger et år er avsluttet.
            SystemHelpLib systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            string yearEndCloseCheck = systemHelpLib.CheckYearEndingAndCompleting();
            // Trim lets " OK " pass; anything else returns Error with the raw check text as its
            // description.
            if (yearEndCloseCheck.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + yearEndCloseCheck, Common.Utils.MSLog.MSLogType.Important);

                List<SyncRecordResult> rl = new List<SyncRecordResult>();

                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = yearEndCloseCheck,
                    RecordResults = rl,
                    LastChange = DateTime.Now
                };
            }

            // The default is Success; only the two catch blocks change it.
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "Status description";

            var recordResults = new List<SyncRecordResult>();

            try
            {
                var di = new Import.Data.DataImporter();
                di.Connection = sm.Connection;

                List<string> additionalFilter = new List<string>();
                additionalFilter.Add($"Import_SourceRef = {sm.ImportSourceRef}");
                // The order handler's enum value is written into the clause as its integer.
                additionalFilter.Add("Import_HandlerRef = " + ((int)Global.ImportHandlersEnum.ImportOrder).ToString());
                di.AdditionalFilter = additionalFilter;

                di.RowImported += di_RowImported;
                di.ImportProgress += di_ImportProgress;

                di.FetchData();

                // An empty fetch skips the import and returns Success with the placeholder
                // description.
                if (di.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Ordre import startet.", Common.Utils.MSLog.MSLogType.Important);

                    try
                    {
                        di.Import();
                    }
                    catch (Import.Data.FennotorImportException ex)
                    {
                        // An import exception still reaches the finished message; other exceptions
                        // skip it through the outer catch.
                        OnMessage(ex.Message, Common.Utils.MSLog.MSLogType.Error);
                        status = SyncHandlerStatus.Error;
                        statusDescription = ex.Message;
                    }

                    OnMessage("Ordre import ferdig.", Common.Utils.MSLog.MSLogType.Important);
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();

                OnMessage(ex.ToString(), Common.Utils.MSLog.MSLogType.Error);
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
        /// Writes description, internal ID and outcome for each row. Failures log at Error level
        /// with the trimmed error, and an unknown status leaves the outcome blank.
        /// </summary>
        private void di_RowImported(object sender, Fennotor.Import.Data.ImportDataRowEventArgs e)
        {
            string s = "";
            var messageType = Common.Utils.MSLog.MSLogType.Important;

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
                    messageType = Common.Utils.MSLog.MSLogType.Error;
                    break;
                default:

                    break;
            }

            OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + s, messageType);
        }

        private void di_ImportProgress(object sender, Fennotor.Import.Data.ImportProgressEventArgs e)
        {
            // Forwards processed and total row counts labelled with DisplayName; the first two
            // arguments are always zero.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
        }

        #endregion
    } //end class
}
