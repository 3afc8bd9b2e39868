// Stands in for the outside sync framework (Fennotor.Sync): the handler contract, its arguments and results.
using System;
using System.Collections.Generic;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync
{
    /// <summary>Status of a handler run or of one record. The callers spell one meaning several ways; each spelling of a meaning has one value.</summary>
    public enum SyncHandlerStatus
    {
        Idle = 0,

        OK = 1,
        Ok = OK,
        Success = OK,
        Succeeded = OK,
        Successful = OK,
        Done = OK,
        SyncDone = OK,
        DONE_WITHOUT_ERROR = OK,

        Warning = 2,
        DONE_WITH_ERROR = Warning,

        Error = 3,
        Failed = Error,
        Faulted = Error,
        Fatal = Error,
        SyncException = Error,
    }

    public interface ISyncManager
    {
        IUniClientConnection Connection { get; }
    }

    public interface ISyncHandler
    {
        int Type { get; }
        string Name { get; }
        string DisplayName { get; }
        string Description { get; }
    }

    public class SyncRegisterArgs
    {
        /// <summary>When the handler last ran; null on the first run.</summary>
        public DateTime? LastChange { get; set; }

        /// <summary>The records that failed last time (<see cref="SyncFailedRecord"/>), to be taken again.</summary>
        public List<object> IncludeIDs { get; set; } = new List<object>();
    }

    public class SyncFailedRecord
    {
        public object ID { get; set; }
    }

    public class SyncRecordResult
    {
        public object PK { get; set; }
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
    }

    public class SyncRegisterResult
    {
        public SyncHandlerStatus Status { get; set; }
        public string StatusDescription { get; set; }
        public List<SyncRecordResult> RecordResults { get; set; } = new List<SyncRecordResult>();
        public DateTime? LastChange { get; set; }
    }

    public class SyncProgress
    {
        public SyncProgress(int stage, int stages, int current, int total, string text)
        {
            Stage = stage;
            Stages = stages;
            Current = current;
            Total = total;
            Text = text;
        }

        public int Stage { get; }
        public int Stages { get; }
        public int Current { get; }
        public int Total { get; }
        public string Text { get; }
    }

    public class SyncProgressEventArgs : EventArgs
    {
        public SyncProgressEventArgs(SyncProgress progress)
        {
            Progress = progress;
        }

        public SyncProgress Progress { get; }
    }

    public class SyncHandlerTypeNotSupportedException : Exception
    {
        public SyncHandlerTypeNotSupportedException()
            : base("Sync handler type not supported")
        {
        }
    }
}
