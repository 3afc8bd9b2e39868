/*
 * Imports order lines for a sync manager. It stops with EmptySyncRegisterResult when the year-end
 * check fails or ProductsRegisteringActivated is off. Otherwise it picks one of two import handler
 * IDs from the configured source and filters a DataImporter to that handler and this source. It
 * then fetches and imports when rows exist. Any exception returns an Error result at once; a
 * normal finish returns EmptySyncRegisterResult.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Import.Data;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.Helpers;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW
{
    class MWWImportOrderProductSyncHandler : MWSyncCommonHandler
    {
        #region Overrides of SyncHandler

        /// <summary>
        /// The registry type is the int value of RegistryTypes.MWWImportOrderProduct.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWImportOrderProduct;

        public MWWImportOrderProductSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportOrdreVarerSyncHandler";

            DisplayName = "Ordrelinjer - Import";
            // Description
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // SyncManager must be an MWWSyncManager; otherwise sm is null and the activation check
            // throws.
            var sm = SyncManager as MWWSyncManager;

            string statusDescription = "Status description";

            bool stopHandler = false;

            //Hente data fra systemsjekker-SP:
            SystemHelpLib systemHelpLib = new SystemHelpLib(SyncManager.Connection);
            string yearEndCloseCheck = systemHelpLib.CheckYearEndingAndCompleting();
            // Trim lets " OK " pass; other text stops the run.
            if (yearEndCloseCheck.Trim() != "OK")
            {
                stopHandler = true;
                statusDescription = "Handler har stoppet! Grunnet: " + yearEndCloseCheck;
            }

            // Checked second, so when both checks fail its message replaces the year-end reason.
            if (!sm.SyncConnectionInfo.ProductsRegisteringActivated)
            {
                stopHandler = true;
                statusDescription = "Handler ikke aktivert!";
            }

            if (stopHandler)
            {
                OnMessage(statusDescription, MSLogType.Important);
                return EmptySyncRegisterResult();
            }

            int orderProductHandlerId = 0;
            // ProductRegistration selects ImportProductRegistration; every other source value
            // falls back to ImportOrderProduct.
            if (sm.SyncConnectionInfo.OrderProductMobileWorkerSource == OrderProductMobileWorkerSourceEnum.ProductRegistration)
            {
                orderProductHandlerId = ((int)Global.ImportHandlersEnum.ImportProductRegistration);//2008
            }
            else
            {
                orderProductHandlerId = ((int)Global.ImportHandlersEnum.ImportOrderProduct);//2001
            }

            try
            {
                var di = new DataImporter();
                di.Connection = sm.Connection;

                List<string> additionalFilter = new List<string>();
                additionalFilter.Add($"Import_SourceRef = {sm.ImportSourceRef}");
                // The chosen handler ID goes into the filter as an integer.
                additionalFilter.Add($"Import_HandlerRef = {orderProductHandlerId}");
                di.AdditionalFilter = additionalFilter;

                di.RowImported += di_RowImported;
                di.ImportProgress += di_ImportProgress;

                di.FetchData();

                // With no rows, neither start nor finished messages are logged.
                if (di.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Vare Ln Ordre import startet.", MSLogType.Important);

                    try
                    {
                        di.Import();
                    }
                    catch (FennotorImportException ex)
                    {
                        OnMessage(ex.Message, MSLogType.Error);
                        // Unlike the sibling handlers, an import exception returns at once, so
                        // "Vare Ln Ordre import ferdig." is not logged.
                        return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = ex.Message, RecordResults = syncRecordResults, LastChange = DateTime.Now };
                    }

                    OnMessage("Vare Ln Ordre import ferdig.", MSLogType.Important);
                }
            }
            catch (Exception ex)
            {
                statusDescription = ex.Message.ToString();

                // The full exception goes to the log, and only its message reaches the result.
                OnMessage(ex.ToString(), MSLogType.Error);
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = statusDescription, RecordResults = syncRecordResults, LastChange = DateTime.Now };
            }

            return EmptySyncRegisterResult();
        }

        /// <summary>
        /// Logs a row's description, internal ID and outcome. A failure appends the trimmed error
        /// at Error level, and an unmatched status leaves the outcome empty.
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
            // Forwards row counts labelled with DisplayName; the first two SyncProgress arguments
            // are always zero.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
        }

        #endregion
    } //end class
}
