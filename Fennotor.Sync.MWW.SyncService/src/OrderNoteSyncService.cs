/*
 * Moves order notes in both directions between the local registry and the remote MW service
 * through the MWClient. Upload converts a local note and looks up the remote ids of the configured
 * employee and the parent order. It then validates the note and POSTs or PATCHes it. GetOrderNotes
 * and GetDeletedOrderNotes page through the remote OrderNotes endpoint by modify or delete date,
 * and ImportToBuffer turns each downloaded note into a local record appended to the shared
 * ImportDataItem. The converter and validator are built once in the constructor and reused by
 * every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Fennotor.Global;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.UniT.Data.OleDb;
using Fennotor.UniT.Data;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Common.Utils.DataRowExtensions;
using MWIntegrationClient;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.ModelConverter;
using Fennotor.Sync.MWW.ModelValidator;
using MWIntegration.Model;
using Fennotor.Import.Data;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW.SyncService
{
    public class OrderNoteSyncService : SyncServiceCommon
    {
        IUniClientConnection _connection;
        MWWSyncConnectionInfo _settings;
        MWClient _client;
        string _companyNumber;
        string _companyId;
        string _employeeNumber;

        UniOrderNoteToMWOrderNoteConverter _modelConverter;
        UniOrderNoteToMWOrderNoteValidator _modelValidator;

        ImportDataItem _importData;

        public OrderNoteSyncService(IUniClientConnection connection, MWWSyncConnectionInfo settings, MWClient client, string companyNumber, string companyId, ImportDataItem importData)
            : base(connection, client, settings, companyNumber)
        {
            _connection = connection;
            _settings = settings;
            _client = client;
            _companyId = companyId;
            _companyNumber = companyNumber;
            // The same employee number goes to the converter and to the remote user lookup in
            // Upload.
            _employeeNumber = settings.OrderNotesEmployee;

            _modelConverter = new UniOrderNoteToMWOrderNoteConverter(_companyNumber, _companyId, _employeeNumber);
            _modelValidator = new UniOrderNoteToMWOrderNoteValidator(_connection);

            _importData = importData;
        }

        public ExecuteResult<OrderNoteModel> Upload(UniOrderNoteModel uniOrderNote, int? mwId, RegistryHistoryHelpLib objRhhl)
        {
            // A note with no registry history entry has never been uploaded, so it is POSTed.
            // Otherwise it is PATCHed at mwId, which must then be set.
            bool isNew = uniOrderNote.RegHistoryId == null;

            OrderNoteModel orderNote = _modelConverter.Convert(uniOrderNote);

            ExecuteResult<OrderNoteModel> result = new ExecuteResult<OrderNoteModel>();

            // If the employee has no remote id, the employee is flagged for sync and the note
            // fails with the flag result in its message. Nothing is sent.
            int? EmployeeMwID = objRhhl.FindMwIdFromUniId(_employeeNumber, string.Empty, (int)RegistryHistoryTypes.Employee);
            if (EmployeeMwID == null)
            {
                var retval = objRhhl.FlagRecordForSync(_employeeNumber, string.Empty, (int)RegistryHistoryTypes.Employee);
                var errorMsg = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} sin MwId for Notat {1} - {2} som ligger i ordrenummer {3}: {4}", _employeeNumber, uniOrderNote.ID, orderNote.Title, uniOrderNote.OrderRef, retval);
                result.Success = false;
                result.Message = errorMsg;
                return result;
            }
            orderNote.UserId = EmployeeMwID.Value;

            // The parent order must already exist remotely. If not, it is flagged for sync and the
            // note fails the same way.
            int? orderMwID = objRhhl.FindMwIdFromUniId(uniOrderNote.OrderRef.ToString(), string.Empty, (int)RegistryHistoryTypes.Order);
            if (orderMwID == null)
            {
                var retval = objRhhl.FlagRecordForSync(uniOrderNote.OrderRef.ToString(), string.Empty, (int)RegistryHistoryTypes.Order);
                var errorMsg = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} sin MwId for Notat {1} - {2}: {3}", uniOrderNote.OrderRef, uniOrderNote.ID, orderNote.Title, retval);
                result.Success = false;
                result.Message = errorMsg;
                return result;
            }
            orderNote.OrderId = orderMwID;

            // Validation runs only after UserId and OrderId are filled, so it checks the complete
            // outgoing model.
            var validationResult = Validate<OrderNoteModel>(() => _modelValidator.Validate(orderNote));
            if (!validationResult.Success)
                return validationResult;

            if (isNew)
                result = _client.POST("OrderNotes", orderNote);
            else
                result = _client.PATCH($"OrderNotes/{mwId}", orderNote);

            return result;
        }

        public ExecuteResult<object> Delete(DataRow drItem)
        {
            // The DELETE result is passed on to DeleteFromHistory together with the row ID, so the
            // history step can see whether the remote delete succeeded.
            var model = _modelConverter.ConvertForDelete(drItem);
            var result = _client.DELETE("OrderNotes", model);

            DeleteFromHistory(drItem["ID"].ToString(), result, RegistryHistoryTypes.OrderNote);

            return result;
        }

        public ExecuteResult<List<OrderNoteModel>> GetOrderNotes(DateTime? lastModify, List<object> includeIDs)
        {
            // The date is normalized before it is converted to UTC for the filter.
            DateTime safeDateTime = GetNormalizedLastModifyDate(lastModify);

            List<OrderNoteModel> orderNotes = new List<OrderNoteModel>();

            // Each pass fetches one page of 500, skipping 500*i records, so i=2 skips 1000. At
            // most 501 pages (250,500 notes) are read.
            for (int i = 0; i <= 500; i++)
            {
                // This selects notes modified after the date that are not audit-deleted, plus
                // every note with no OrderNoteExtId whatever its date.
                var query = OQuery.From("OrderNotes")
                    .Let("modifyDate", safeDateTime.ToUniversalTime())
                    .Where("item => ((item.ModifyTimestamp > $modifyDate and item.AuditDeleteDate eq null) or item.OrderNoteExtId eq null)")
                    .OrderbyDesc("OrderNoteId")
                    .Skip(500 * i)
                    .Take(500);

                var queryString = query.ToString() + "&includeDeleted=false";

                var response = _client.GET<List<OrderNoteModel>>(queryString);
                // A failed or empty response is returned as is, and pages already collected are
                // discarded.
                if (!response.Success || response.Data.IsNull())
                    return response;

                response.Data.ForEach(t => orderNotes.Add(t));

                //If count < 500, the search is done, exit loop.
                if (response.Data.Count < 500)
                    break;
            }

            //=============================================================
            // Include previously failed records if any
            //=============================================================
            if (includeIDs.Count > 0)
            {
                //Get the previously failed records and add to the list
                foreach (SyncFailedRecord fr in includeIDs)
                {
                    // Failed records whose ID is not an integer are skipped, as are IDs already
                    // downloaded, so no note appears twice.
                    int failId = 0;
                    bool parsed = int.TryParse(fr.ID.ToString(), out failId);

                    if (parsed && !orderNotes.Any(t => t.OrderNoteId == failId))
                    {
                        var query = OQuery.From("OrderNotes")
                            .Where($"item => OrderNoteId eq {failId}");

                        var queryString = query.ToString() + "&includeDeleted=false";

                        var response = _client.GET<List<OrderNoteModel>>(queryString);
                        // Unlike the paging loop, a failure here throws instead of returning the
                        // response.
                        if (!response.Success)
                            throw new Exception("Failed download previously failed OrderNoteId. Error: " + response.Message);

                        if (response.Success && response.Data != null)
                            response.Data.ForEach(t => orderNotes.Add(t));
                    }
                }
            }
            // Retried notes were appended after the paged ones, so the list is sorted again to
            // keep descending OrderNoteId order.
            orderNotes = orderNotes.OrderByDescending(t => t.OrderNoteId).ToList();
            return GetSuccessExecuteResult(orderNotes);
        }

        public ExecuteResult<List<OrderNoteModel>> GetDeletedOrderNotes(DateTime? lastModify)
        {
            DateTime safeDateTime = GetNormalizedLastModifyDate(lastModify);
            
            List<OrderNoteModel> orderNotes = new List<OrderNoteModel>();

            for (int i = 0; i <= 500; i++)
            {
                // Deleted notes are returned only if their order has an OrderExtId, and the query
                // includes deleted records.
                var query = OQuery.From("OrderNotes")
                    .Let("modifyDate", safeDateTime.ToUniversalTime())
                    .Where("item => (item.AuditDeleteDate > $modifyDate)")
                    .Where("item => (item.OrderExtId ne null)")
                    .OrderbyDesc("OrderNoteId")
                    .Skip(500 * i)
                    .Take(500);

                var queryString = query.ToString() + "&includeDeleted=true";

                var response = _client.GET<List<OrderNoteModel>>(queryString);
                if (!response.Success || response.Data.IsNull())
                    return response;

                response.Data.ForEach(t => orderNotes.Add(t));

                //If count < 500, the search is done, exit loop.
                if (response.Data.Count < 500)
                    break;
            }

            orderNotes = orderNotes.OrderByDescending(t => t.OrderNoteId).ToList();
            return GetSuccessExecuteResult(orderNotes);
        }

        /// <summary>
        /// The result starts as success and is only switched to failure by the checks below or by
        /// an exception.
        /// </summary>
        public ExecuteResult<object> ImportToBuffer(OrderNoteModel item, RegistryHistoryHelpLib registryHistory)
        {
            ExecuteResult<object> result = new ExecuteResult<object>() { Success = true };

            Fennotor.Import.MWW.Model.OrderNoteModel convertedItem;

            try
            {
                convertedItem = _modelConverter.Convert(item);

                int intFK;
                // OrderId.Value throws when OrderId is null. The catch below turns that into a
                // failed result.
                string strFK = registryHistory.FindUniIdFromMwId(item.OrderId.Value, string.Empty, (int)RegistryHistoryTypes.Order);

                // If the registry has no numeric local id for the order, the id is taken from the
                // order's OrderExtId instead. The note fails only when both sources give no
                // integer.
                if (!int.TryParse(strFK, out intFK))
                {
                    if (!int.TryParse(HelpFunctions.ExtractIdFromExtId(item.OrderExtId), out intFK))
                    {
                        var errorMsg = $"FEIL: Nedlastning av notat {convertedItem.Title} som tilhører ordre MwId {item.OrderId} kunne ikke lastes ned da ingen mapping for ordren var funnet. Prøv igjen senere når orderen har blitt synkronisert";
                        result.Success = false;
                        result.Message = errorMsg;
                        return result;
                    }
                }

                // FK_ID links the local note to its local order and is set before validation.
                convertedItem.FK_ID = intFK;

                var validationResult = Validate<object>(() => _modelValidator.Validate(convertedItem));
                if (!validationResult.Success)
                    return validationResult;

                // ExternalID is state on the shared import item, so it is set on every call before
                // the record is added, tagging it with this note's remote id.
                _importData.ExternalID = item.OrderNoteId.ToString();

                if (!_importData.AddToImportData(convertedItem))
                {
                    result.Success = false;
                    // The import item reports its failure through m_error.
                    result.Message = _importData.m_error;
                }
            }
            catch (Exception ex)
            {
                // Any exception during conversion, lookup or import becomes a failed result
                // carrying the exception message.
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }
    }
}
