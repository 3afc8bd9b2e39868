/*
 * Shared base for the handlers here: it collects per-record outcomes in a list and builds a
 * finished, empty register result. It also sends messages both to the base handler and, for errors
 * and warnings, to the database log held by the MWWSyncManager.
 */
using Fennotor.Common.Utils.MSLog;
using System;
using System.Collections.Generic;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// A common class for all synchronization using MWW as backend
    /// </summary>
    public class MWSyncCommonHandler : SyncHandler, Interfaces.IMWSyncCommonHandler
    {

        /// <summary>
        /// Filled by AddRecordResult with one entry per call; repeated keys are kept as separate
        /// entries.
        /// </summary>
        protected List<SyncRecordResult> syncRecordResults;

        public MWSyncCommonHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            syncRecordResults = new List<SyncRecordResult>();
        }
        /// <summary>
        /// Every message goes to the base output. Only Error and Warning are also written to the
        /// database log, and only when LogErrorsToDB is on, so sm.MSLog must already exist from
        /// InitLogObject.
        /// </summary>
        protected void OnMessage(string message, MSLogType type)
        {
            base.OnMessage(message);
            MWWSyncManager sm = this.SyncManager as MWWSyncManager;
            if (sm.SyncConnectionInfo.LogErrorsToDB)
            {
                if (type == MSLogType.Error || type == MSLogType.Warning)
                {
                    var logEntry = new MSLogEntry() { Description = message };
                    sm.MSLog.Write(type, 0, 0, Global.Constants.INTEGRATION_MSLOG_ENTRY_MESSAGE, logEntry);
                }
            }
        }
       
        /// <summary>
        /// Reports Done with no record results and the current time; handlers use it when they have
        /// nothing to return or stop early.
        /// </summary>
        protected SyncRegisterResult EmptySyncRegisterResult()
        {
            return new SyncRegisterResult()
            {
                Status = SyncHandlerStatus.Done,
                StatusDescription = "Done",
                RecordResults = new List<SyncRecordResult>(),
                LastChange = DateTime.Now
            };
        }

        protected void AddRecordResult(string pk, bool status)
        {
            SyncRecordResult recordResult = new SyncRecordResult();
            recordResult.PK = pk;
            recordResult.Status = status ? SyncHandlerStatus.Done : SyncHandlerStatus.Error;
            recordResult.StatusDescription = status ? "OK" : "Failed";
            syncRecordResults.Add(recordResult);
        }


        /// <summary>
        /// A failure from GetLock is logged as an Error and not rethrown, so the caller carries on.
        /// </summary>
        protected void ResetSyncLock(MWWSyncManager sm)
        {
            try
            {
                sm.SettingProvider.GetLock();
            }
            catch (Exception exc)
            {
                OnMessage(exc.Message, MSLogType.Error);
            }
        }
    }
}
