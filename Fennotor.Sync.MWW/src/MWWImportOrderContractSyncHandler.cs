/*
 * Runs the project/contract import for a sync manager. The flag
 * EnableDownloadProjectNewAndUpdatesFromMW is checked first, then the year-end check, and either
 * failure returns an Error result with no records. After that, a DataImporter is filtered to this
 * source and the order-contract handler, then fetched and imported when rows exist. Row and
 * progress events are relayed to OnMessage and OnProgress, and import failures are reported
 * through the returned status rather than thrown.
 */
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;
using Fennotor.Import.Data;

namespace Fennotor.Sync.MWW
{
    class MWWImportOrderContractSyncHandler : MWSyncCommonHandler
    {
        #region Overrides of SyncHandler

        /// <summary>
        /// The registry type is the int value of RegistryTypes.MWWProjectsImport.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWProjectsImport;

        public MWWImportOrderContractSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportProsjektSyncHandler";

            DisplayName = "Prosjekt - Import";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // SyncManager must be an MWWSyncManager; otherwise sm is null and the activation check
            // throws before the try block.
            var sm = SyncManager as MWWSyncManager;

            SyncHandlerStatus status = SyncHandlerStatus.Success;
            string statusDescription = "Status description";

            var recordResults = new List<SyncRecordResult>();

            //Er handler ikke aktivert stopper vi den nå og legger ikke inn nye / oppdaterer kontrakter/avtaler.
            bool stopHandler = false;
            // The flag is tested before the year-end check, so a disabled handler never runs that
            // check.
            if (!sm.SyncConnectionInfo.EnableDownloadProjectNewAndUpdatesFromMW)
            {
                stopHandler = true;
                statusDescription = "Handler ikke aktivert!";
            }

            if (stopHandler)
            {
                OnMessage(statusDescription, Common.Utils.MSLog.MSLogType.Important);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = statusDescription,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };
            }

            //Sjekker om aktivt år er oppstartet og om siste år som skal avsluttes er nødvendig og avsluttet.
            SystemHelpLib systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            string yearEndCloseCheck = systemHelpLib.CheckYearEndingAndCompleting();
            // Unlike the log line, the returned StatusDescription is the raw check text, without
            // the "Handler har stoppet!" prefix.
            if (yearEndCloseCheck.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + yearEndCloseCheck, Common.Utils.MSLog.MSLogType.Important);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Error,
                    StatusDescription = yearEndCloseCheck,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = DateTime.Now
                };
            }

            try
            {
                var di = new DataImporter();
                di.Connection = sm.Connection;

                //Legger til filter for kontraktor data og oppretter med det som er nytt eller endret.
                List<string> additionalFilter = new List<string>();
                additionalFilter.Add($"Import_SourceRef = {sm.ImportSourceRef}");
                // The order-contract enum value is written into the clause as its integer.
                additionalFilter.Add("Import_HandlerRef = " + ((int)Global.ImportHandlersEnum.ImportOrderContract).ToString());
                di.AdditionalFilter = additionalFilter;

                // The handlers attach to an importer created for this run only, so repeated runs
                // do not stack subscriptions.
                di.RowImported += di_RowImported;
                di.ImportProgress += di_ImportProgress;

                di.FetchData();

                // When the fetch returns no rows, nothing is imported and the result stays Success
                // with the placeholder description.
                if (di.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Prosjekt import startet.", Common.Utils.MSLog.MSLogType.Important);

                    try
                    {
                        di.Import();
                    }
                    catch (Import.Data.FennotorImportException ex)
                    {
                        // An import exception marks the run as Error but still reaches the
                        // finished message; exceptions from FetchData or of other types go to the
                        // outer catch instead.
                        OnMessage(ex.Message, Common.Utils.MSLog.MSLogType.Error);
                        status = SyncHandlerStatus.Error;
                        statusDescription = ex.Message;
                    }

                    OnMessage("Prosjekt import ferdig.", Common.Utils.MSLog.MSLogType.Important);
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();

                // The log gets the whole exception, including the stack trace; the result keeps
                // only the message.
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
        /// Maps the row status to "OK.", "skipped." or "failed." plus the trimmed error, and only
        /// failures are logged as Error. Any other status leaves the text empty after "import
        /// status - ".
        /// </summary>
        private void di_RowImported(object sender, Fennotor.Import.Data.ImportDataRowEventArgs e)
        {
            string s = "";
            var messageType = Common.Utils.MSLog.MSLogType.Important;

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
                    messageType = Common.Utils.MSLog.MSLogType.Error;
                    break;
                default:

                    break;
            }

            OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + s, messageType);
        }

        private void di_ImportProgress(object sender, Fennotor.Import.Data.ImportProgressEventArgs e)
        {
            // Reports the importer's row counts as progress labelled with DisplayName; the first
            // two SyncProgress arguments are always zero.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
        }

        #endregion
    } //end class
}
