/*
 * Runs the import of cost center groups as dimensions into the ERP. Before any work it checks that
 * the year-end procedure allows it and that the handler is switched on in the connection's
 * settings. It then has a DataImporter fetch the staged rows for this import source and handler
 * and import them. Row outcomes and progress come back through the importer's events and are
 * passed on as log messages and progress reports. Every path ends in a SyncRegisterResult whose
 * status is OK only when both checks passed and no exception reached the handler.
 */
using System;
using System.Collections.Generic;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// This import handler imports cost center groups from Mobile Worker as dimensions.
    /// </summary>
    internal class MWWImportCostCenterGroupAsDimensionSyncHandler : MWSyncCommonHandler
    {
        public override int Type
        {
            get { return (int)RegistryTypes.MWWImportCostCenterGroupAsDimension; }
        }

        public MWWImportCostCenterGroupAsDimensionSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "ImportCostCenterGroupAsDimensionSyncHandler";
            // Description reuses the display name, so both show the same text.
            DisplayName = "Dimensjon som kostnadssted gruppe - Import";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager sm = (MWWSyncManager)SyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.OK;
            string statusDesc = "Status description";
            List<SyncRecordResult> result = new List<SyncRecordResult>();

            bool skip = false;

            SystemHelpLib lib = new SystemHelpLib(this.SyncManager.Connection);
            // Any answer other than "OK", ignoring surrounding whitespace, stops the run, and that
            // answer is carried into the status description.
            string res = lib.CheckYearEndingAndCompleting();

            if (res.Trim() != "OK")
            {
                skip = true;
                statusDesc = "Handler har stoppet! Grunnet: " + res;

            }

            // Checked after the year-end test, so when both fail the status description names only
            // the inactive handler and the year-end reason is overwritten.
            if (!IsHandlerActive(sm))
            {


                skip = true;
                statusDesc = "Handler ikke aktivert!";
            }

            // A skipped run is reported as Failed with an empty record list, and nothing is
            // fetched or imported.
            if (skip)
            {
                OnMessage(statusDesc, MSLogType.Info);

                var res2 = new SyncRegisterResult();
                res2.Status = SyncHandlerStatus.Failed;
                res2.StatusDescription = statusDesc;
                res2.RecordResults = new List<SyncRecordResult>();
                res2.LastChange = DateTime.Now;

                return res2;
            }

            try
            {
                DataImporter dataImporter = new DataImporter();

                dataImporter.Connection = sm.Connection;

                List<string> additonalFilters = new List<string>();
                // The two filters limit the fetched rows to those staged for this import source
                // and for this handler.
                additonalFilters.Add(String.Format("Import_SourceRef = {0}", sm.ImportSourceRef));
                additonalFilters.Add("Import_HandlerRef = " + (int)Global.ImportHandlersEnum.ImportCostCenterGroupAsDimension);

                dataImporter.AdditionalFilter = additonalFilters;

                // Handlers are attached before FetchData and Import so that progress and each
                // row's outcome are reported while the import runs.
                dataImporter.RowImported += new EventHandler<ImportDataRowEventArgs>(di_RowImported);
                dataImporter.ImportProgress += new EventHandler<ImportProgressEventArgs>(di_ImportProgress);
                dataImporter.FetchData();

                // With no fetched rows nothing is logged or imported, and the status stays OK.
                if (dataImporter.CurrentData.Rows.Count > 0)
                {
                    OnMessage("Dimensjon som kostnadssted gruppe startet.", MSLogType.Info);

                    try
                    {

                        dataImporter.Import();// Imports current data to uni

                    }
                    catch (FennotorImportException e1)
                    {
                        // An import error is logged and marks the run Failed, but the finish
                        // message below is still written; any other exception skips that message
                        // and reaches the outer catch.
                        OnMessage(e1.Message, MSLogType.ApplicationError);
                        status = SyncHandlerStatus.Failed;
                        statusDesc = e1.Message;
                    }

                    OnMessage("Dimensjon som kostnadssted gruppe ferdig.", MSLogType.Info);
                }
            }
            catch (Exception ex)
            {
                // The status gets only the message, while the log gets the full exception text
                // with its stack trace.
                status = SyncHandlerStatus.Failed;
                statusDesc = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.ApplicationError);
            }

            var r1 = new SyncRegisterResult();
            r1.Status = status;
            r1.StatusDescription = statusDesc;
            r1.RecordResults = result;
            r1.LastChange = DateTime.Now;

            return r1;
        }

        /// <summary>
        /// Turns one row's outcome into a log line such as "&lt;description&gt; ID: 42 import
        /// status - OK."; failed rows are logged as application errors with the trimmed error text,
        /// and an unknown status gives an Info line with an empty status.
        /// </summary>
        void di_RowImported(object sender, ImportDataRowEventArgs e)
        {
            string statusStr = "";
            MSLogType log = MSLogType.Info;
            switch (e.Status)
            {
                case (short)ImportDataStatusCode.ImportedSuccsess:
                    statusStr = "OK.";
                    break;
                case (short)ImportDataStatusCode.ImportedFailed:
                    statusStr = "failed. Error: " + e.Error.TrimEnd(null);
                    log = MSLogType.ApplicationError;
                    break;
                case (short)ImportDataStatusCode.ImportSkipped:
                    statusStr = "skipped.";
                    break;

                default:
                    break;
            }

            OnMessage(e.Description + " ID: " + e.InternalID + " import status - " + statusStr, log);
        }

        void di_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            // Only rows processed and rows total are passed on; the first two progress values are
            // always zero here.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
        }

        /// <summary>
        /// Active only when the DimensionAsCostCenter settings exist, are not deactivated and have
        /// DownloadToUni set; missing settings count as inactive.
        /// </summary>
        private bool IsHandlerActive(MWWSyncManager sm)
        {
            bool active = false;

            if (sm.SyncConnectionInfo.DimensionAsCostCenter != null)
            {
                active = !sm.SyncConnectionInfo.DimensionAsCostCenter.Deactivated && sm.SyncConnectionInfo.DimensionAsCostCenter.DownloadToUni;
            }

            return active;
        }
    }
}
