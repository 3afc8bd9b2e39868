/*
 * Imports order notes for a sync manager. The run stops with an Error result when SyncOrderNotes
 * is off, and otherwise when the year-end check does not return OK; the year-end stop is logged as
 * a Warning. Past those gates, a DataImporter is filtered to this source and the order-note
 * handler. It then fetches, and when rows are found it imports them. Row outcomes and progress go
 * through OnMessage and OnProgress, and every failure ends as an Error status in the returned
 * result.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Import.Data;
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW
{
    class MWWImportOrderNoteSyncHandler : MWSyncCommonHandler
    {
        #region Overrides of SyncHandler

        /// <summary>
        /// The registry type is the int value of RegistryTypes.MWWOrderNotesImport.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWOrderNotesImport;

        public MWWImportOrderNoteSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportOrderNoteSyncHandler";

            // Description copies DisplayName, and the same text labels progress reports.
            DisplayName = "Ordre gule lapper - Import";

            // Description
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // SyncManager must be an MWWSyncManager; otherwise sm is null and reading
            // SyncConnectionInfo throws outside any try block.
            var sm = SyncManager as MWWSyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "Status description";
            var recordResults = new List<SyncRecordResult>();

            // A disabled SyncOrderNotes returns before the year-end check, and the result carries
            // "Handler ikke aktivert!" as its description.
            bool stopHandler = false;
            //Skal ordre gule lapper synkroniseres?
            if (!sm.SyncConnectionInfo.SyncOrderNotes)
            {
                stopHandler = true;
                statusDescription = "Handler ikke aktivert!";
            }
            //Er handler fått stop?
            if (stopHandler)
            {
                OnMessage(statusDescription, MSLogType.Important);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = statusDescription,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };
            }
            //Stop handler men ikke hele tjenesten. Ikke aktiv. 

            //Sjekker om siste sviter for året er kjørt?
            SystemHelpLib systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            string yearEndCloseCheck = systemHelpLib.CheckYearEndingAndCompleting();
            if (yearEndCloseCheck.Trim() != "OK")
            {
                // This handler logs the year-end stop as Warning, and the result holds the
                // unprefixed check text.
                OnMessage("Handler har stoppet! Grunnet: " + yearEndCloseCheck, MSLogType.Warning);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = yearEndCloseCheck,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };
            }
            //Eller alt OK og vi kan fortsette?
                try
                {
                //Kobler til databasen
                var di = new DataImporter()
                {
                    Connection = sm.Connection
                };
                //Setter opp filtre til kun å kjøre denne handleren for gule lapper.
                List<string> additionalFilter = new List<string>();
                    additionalFilter.Add($"Import_SourceRef = {sm.ImportSourceRef}");
                    // The clause carries the order-note enum value as its integer, so it is
                    // combined with this manager's ImportSourceRef.
                    additionalFilter.Add("Import_HandlerRef = " + ((int)Global.ImportHandlersEnum.ImportOrderNote).ToString());
                    di.AdditionalFilter = additionalFilter;

                    // Subscriptions belong to this run's new importer, so they do not accumulate
                    // between runs.
                    di.RowImported += di_RowImported;
                    di.ImportProgress += di_ImportProgress;

                //Henter data
                    di.FetchData();

                //Er det noe data for gule lapper?
                if (di.CurrentData.Rows.Count > 0)
                    {
                        // Reached only when the fetch returned at least one row; with none, the
                        // run returns Success with the placeholder description.
                        OnMessage("Ordre guler lapper import startet.", MSLogType.Important);

                        try
                        {
                            //Importer data for gule lapper
                            di.Import();
                        }
                        catch (FennotorImportException ex)
                        {
                            // An import exception sets Error and keeps its message as the
                            // description, yet the finished message below is still logged.
                            OnMessage(ex.Message, MSLogType.Error);
                            status = SyncHandlerStatus.Error;
                            statusDescription = ex.Message;
                        }

                        OnMessage("Ordre guler lapper import ferdig.", MSLogType.Important);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception, including one from FetchData, lands here and skips the
                    // finished message; the log keeps the full text and the result keeps the
                    // message.
                    status = SyncHandlerStatus.Error;
                    statusDescription = ex.Message.ToString();

                    OnMessage(ex.ToString(), MSLogType.Error);
                }

            //Returner resultatet
            return new SyncRegisterResult()
                {
                    Status = status,
                    StatusDescription = statusDescription,
                    RecordResults = recordResults,
                    LastChange = DateTime.Now
                };
        }

        /// <summary>
        /// Logs each row as description, internal ID and outcome. A failure adds its trimmed error
        /// and raises the level to Error, and an unmatched status leaves the outcome blank.
        /// </summary>
        private void di_RowImported(object sender, Fennotor.Import.Data.ImportDataRowEventArgs e)
        {
            string s = "";
            var messageType = MSLogType.Important;

            switch (e.Status)
            {
                case (short)ImportDataStatusCode.ImportedSuccsess:

                    s = "OK.";
                    break;
                case (short)ImportDataStatusCode.ImportSkipped:

                    s = "skipped.";
                    break;
                case (short)ImportDataStatusCode.ImportedFailed:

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
            // Passes the processed and total row counts on, labelled with DisplayName; the first
            // two SyncProgress arguments are always zero.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
        }

        #endregion
    } //end class
}
