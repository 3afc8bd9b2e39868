/*
 * Imports unprocessed time registrations that arrived through the mobile integration agent. DoSync
 * first requires the year-end check to answer OK. It then makes sure a submodule id is stored in
 * the user settings, falling back to the company's branch type or a fixed default. Finally it lets
 * a TransImport fetch rows with status 0 or -1 for that agent and import them. While the import
 * runs, ti_ImportProgress forwards progress and copies the saved, skipped and failed totals into
 * fields that DoSync reads for its summary.
 */
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Sync;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Data;
using System.Dynamic;
using Fennotor.Connections.USInterop;
using Fennotor.Connections.Uni;

namespace Fennotor.Sync.MWW
{
    class TransImportSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// These totals are copied from the latest import progress event, and DoSync reads them
        /// only after Import returns.
        /// </summary>
        private int importRowsSavedCount;
        private int importRowsSkipped;
        private int importRowsFailedCount;

        public TransImportSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "TransImportSyncHandler";
            DisplayName = "Timer - Import";
            Description = DisplayName;
        }

        public override int Type
        {
            get
            {
                return (int)RegistryTypes.MWWTransImportSync;
                //returnere kode for handler type
            }
        }

        protected override Fennotor.Sync.SyncRegisterResult DoSync(Fennotor.Sync.SyncRegisterArgs args)
        {

            SyncHandlerStatus syncStatus = SyncHandlerStatus.Done;
            string syncStatusDescription = "Status description";
            List<SyncRecordResult> syncResults = new List<SyncRecordResult>();



            SystemHelpLib helpLib = new SystemHelpLib(SyncManager.Connection)
                ;
            // Any answer other than OK, ignoring surrounding blanks, stops the handler as Faulted
            // with the check's text as its description, before anything is fetched.
            string yearCheckResult = helpLib.CheckYearEndingAndCompleting();
            if (yearCheckResult.Trim() != "OK")
            {
                OnMessage("Handler har stoppet! Grunnet: " + yearCheckResult, MSLogType.Info);
                List<SyncRecordResult> emptyList = new List<SyncRecordResult>();
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.Faulted,
                    StatusDescription = yearCheckResult,
                    RecordResults = emptyList,
                    LastChange = DateTime.Now
                };
            }
            //sjekke om submodule-ID er satt opp med unik defaultverdi
            //Hvis det er unik defaultverdi, så huskes denne i passende egendefinert felttabell (u2tabler)
            //Finner Unik default for imports..

            string BranchTypesRef = "";

            // The stored setting may come back as an int or a string, and both become text. Any
            // other type leaves the value empty, so the fallback below runs.
            if (SyncManager.Connection.US.getProp("submodule_id", "").GetType() == typeof(int))
            {
                BranchTypesRef = ((int)SyncManager.Connection.US.getProp("submodule_id", "")).ToString();
            }
            if (SyncManager.Connection.US.getProp("submodule_id", "").GetType() == typeof(string))
            {
                BranchTypesRef = SyncManager.Connection.US.getProp("submodule_id", "");
            }

            // With no submodule id set, the BranchTypesRef from the first row of the company table
            // is used, then a fixed default. The result is written back to the user settings as an
            // int under submodule_id.
            if (BranchTypesRef == "")
            {
                DataTable dtBranch = SyncManager.Connection.ExecuteDataTable("select BranchTypesRef from t..Company;");
                if (dtBranch != null)
                {
                    if ((dtBranch.Rows.Count > 0) && (dtBranch.Columns.Contains("BranchTypesRef")))
                    {
                        BranchTypesRef = dtBranch.Rows[0]["BranchTypesRef"].ToString();
                    }
                }
                if (BranchTypesRef =="")
                {
                    BranchTypesRef = "4002";//forsøke default "Mobilet arbeid".
                }
                SyncManager.Connection.US.addprop(Convert.ToInt32(BranchTypesRef), "submodule_id");
            }
            

            //Import av transaksjoner fra SyncanAdmin (Alle timer som kommer inn på uprosessert timereg. status 0 eller -1)

            try
            {
                // Only rows with status 0 or -1 that belong to the mobile worker import agent are
                // selected, so the selection depends on row status rather than a change mark.
                List<string> wheres = new List<string>();
                wheres.Add("Status IN (0,-1)");
                wheres.Add(string.Format("ImportAgentRef = {0}", Global.Constants.MobileWorkerIntegrationImportAgent));
                TransImport ti = new TransImport(new USUniConnectionInfo(SyncManager.Connection.US));
                // The handler is attached before Import so that the counters and progress are
                // filled while rows are processed.
                ti.ImportProgress += ti_ImportProgress;
                ti.Where = wheres;
                ti.FetchData();
                int rows = ti.Rows.Count;
                // When nothing is waiting, no messages are logged and the run ends as Done.
                if (rows > 0)
                {
                    OnMessage(("Timer ikke importert: " + rows.ToString()), MSLogType.Info);

                    OnMessage("Transaksjonsimport startet.", MSLogType.Info);
                    try
                    {
                        ti.Import();
                        OnMessage(("Antall importerte timer: " + importRowsSavedCount.ToString()), MSLogType.Info);
                        OnMessage(("Antall  importerte timer er utelatt: " + importRowsSkipped.ToString()), MSLogType.Info);
                        // Failed rows do not fault the handler; a message is only logged pointing
                        // to the import interface.
                        if (importRowsFailedCount > 0)
                            OnMessage("Det oppstod en feil ved import til timereg. Se import grensesnittet for detaljer.", MSLogType.Info);
                    }
                    catch (FennotorImportException ex)
                    {
                        OnMessage(ex.Message, MSLogType.Error);
                        // A FennotorImportException faults the run, but the finish message is
                        // still logged afterwards. Other exceptions fall through to the outer
                        // catch.
                        syncStatus = SyncHandlerStatus.Faulted;
                        syncStatusDescription = ex.Message;
                    }
                    OnMessage("Transaksjonsimport ferdig.", MSLogType.Info);
                }

            }
            catch (Exception ex)
            {
                // Any other exception, including one from FetchData, faults the run with its
                // message as the description.
                syncStatus = SyncHandlerStatus.Faulted;
                syncStatusDescription = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
            }

            // LastChange is always the current time, even on a fault, since the next run selects
            // rows by status anyway.
            return new SyncRegisterResult()
            {
                Status = syncStatus,
                StatusDescription = syncStatusDescription,
                RecordResults = syncResults,
                LastChange = DateTime.Now
            };

        }
        /// <summary>
        /// Forwards import progress as sync progress and overwrites the three counters with the
        /// event's running totals.
        /// </summary>
        private void ti_ImportProgress(object sender, ImportProgressEventArgs e)
        {
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, e.RowsProcessed, e.RowsTotal, DisplayName)));
            importRowsFailedCount = e.RowsFailed;
            importRowsSavedCount = e.RowsImported;
            importRowsSkipped = e.RowsSkipped;
        }

    }
}
