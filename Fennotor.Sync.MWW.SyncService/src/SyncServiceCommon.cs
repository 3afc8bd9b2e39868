/*
 * Base class for the sync services. It owns a registry history helper built from the connection
 * arguments and turns validation callbacks into ExecuteResult values. It also builds plain success
 * results and measures last-modified timestamps against the fixed cutoff in _limitDT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Interop.UniV3.UserConnections;
using MWIntegrationClient;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using MWIntegration.Model;
using MWIntegration.Model.Enums;

namespace Fennotor.Sync.MWW.SyncService
{
    public class SyncServiceCommon
    {
        private RegistryHistoryHelpLib _historyReg;
        private DateTime _limitDT = new DateTime(1999,1,1);

        public SyncServiceCommon(IUniClientConnection conn, MWClient client, MWWSyncConnectionInfo syncConnectionInfo, string companyNumber)
        {
            _historyReg = new RegistryHistoryHelpLib(conn, client, syncConnectionInfo, companyNumber);
        }

        /// <summary>
        /// The history row is deleted when the call succeeded, or when Mobile Worker reported that
        /// the item does not exist. Any other failure keeps the row.
        /// </summary>
        protected void DeleteFromHistory(string id, ExecuteResult<object> result, RegistryHistoryTypes registryHistoryType)
        {
            //The read-only error code is not an actual error, and will just delete item from the history registry.
            if (result.Success || result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
            {
                _historyReg.DeleteRegistryHistoryItem(id, (int)registryHistoryType);
            }
        }

        /// <summary>
        /// Success turns false only when at least one result has SkipExecution set, but every
        /// message is collected either way. For example, results "A" and "B" give the message
        /// "A;B;".
        /// </summary>
        protected ExecuteResult<T> Validate<T>(Func<IEnumerable<ValidationResult>> validate)
        {
            var result = new ExecuteResult<T>()
            {
                Message = "",
                Success = true
            };

            var validationResult = validate();
            if (validationResult.Any())
            {
                result.Success = !validationResult.Any(t => t.SkipExecution);

                //Builds up a validation error string.
                foreach (var vr in validationResult)
                {
                    result.Message += vr.Message + ";";
                }
            }

            return result;
        }

        public ExecuteResult<T> GetSuccessExecuteResult<T>(T data)
        {
            return new ExecuteResult<T>()
            {
                Success = true,
                Data = data,
                FatalError = false
            };
        }

        /// <summary>
        /// Null counts as DateTime.MinValue and gives false, and a value equal to the cutoff also
        /// gives false. Only dates strictly after the cutoff count as a sync that is not the first
        /// one.
        /// </summary>
        public bool IsNotInitialStart(DateTime? lastModify)
        {
            return (lastModify ?? DateTime.MinValue) > _limitDT;
        }

        /// <summary>
        /// Clamps to the cutoff, so null or any earlier date returns _limitDT, and later dates are
        /// returned unchanged.
        /// </summary>
        public DateTime GetNormalizedLastModifyDate(DateTime? lastModify)
        {
            DateTime value = lastModify ?? DateTime.MinValue;

            if (value < _limitDT)
                return _limitDT;

            return value;
        }
    }
}
