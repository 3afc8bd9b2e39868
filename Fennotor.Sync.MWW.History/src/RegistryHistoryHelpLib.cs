/*
 * Keeps a registry history table that links local records, keyed by IdRef, optional IdRef2 and
 * TypeRef, to MobileWorker ids and sync timestamps, and resolves those ids either from that table
 * or from the MobileWorker public API. The upsert methods build one SQL batch that looks the row
 * up by key, then either inserts it with the next free ID or updates it in place; the delete
 * methods only set Deleted = 1. MapMwId and MapMwIdFromKey choose an endpoint through
 * fetchEndpointInfoFromType, ask the API for one item and wrap the outcome in MappingResult.
 * FlagRecordForSync uses the same endpoint data to stamp a timestamp column on the local source
 * row. The upsert and delete methods clear the shared ErrorMessage at the start of each call and
 * set it on failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Helpers;
using MWIntegrationClient;
using RestSharp.Extensions;

namespace Fennotor.Sync.MWW.History
{
    public class RegistryHistoryHelpLib
    {
        /// <summary>
        /// Only the two upsert methods use this constant; the delete and lookup queries write the
        /// same table name inline, so a rename has to touch both places.
        /// </summary>
        private const string HistoryTableName = "t..MobileWorkerRegistryHistory";

        public IUniClientConnection Connection { get; set; }
        /// <summary>
        /// Holds the exception message from the last upsert or delete that failed. The Map, Find
        /// and Flag methods neither clear nor set it.
        /// </summary>
        public string ErrorMessage = "";

        private readonly MobileWorker.Api.Client.MwPublicApiClient _mwClient;
        private readonly MWWSyncConnectionInfo _mwSyncConnectionInfo;
        private readonly string _companyNumber;

        /// <summary>
        /// Builds its own API client from the sync connection info. CompanyMwwGUID is passed to new
        /// Uri, which throws unless it is an absolute URI.
        /// </summary>
        public RegistryHistoryHelpLib(IUniClientConnection connection, MWIntegrationClient.MWClient mwClient, MWWSyncConnectionInfo mwSyncConnectionInfo, string companyNumber)
        {
            var mwConnectionInfo = new MobileWorker.Api.Client.MwConnectionInfo
            {
                ApiKey = mwSyncConnectionInfo.ApiKey,
                Environment = new MobileWorker.Api.Client.MwEnvironment(new Uri(mwSyncConnectionInfo.CompanyMwwGUID))
            };

            ErrorMessage = "";
            Connection = connection;
            _mwClient = new MobileWorker.Api.Client.MwPublicApiClient(mwConnectionInfo);
            _mwSyncConnectionInfo = mwSyncConnectionInfo;
            _companyNumber = companyNumber;
        }

        /// <summary>
        /// Returns the row count reported by Connection.Execute, or -1 after an exception is
        /// caught. The strings are trimmed before the try block, so a null argument throws to the
        /// caller instead of setting ErrorMessage.
        /// </summary>
        public int UpdateOrInsertRegistryHistoryItem(string inIdRef, int inRegistryHistoryTypeRef, string inStatus, string inStatusDescription = "", UpdateRegistryHistoryOptions options = UpdateRegistryHistoryOptions.None, int? mwId = null, DateTimeOffset? optionalDate = null)
        {
            ErrorMessage = "";

            var idRef = inIdRef.Trim();
            var typeRef = inRegistryHistoryTypeRef;
            var status = inStatus.Trim();
            var statusDescription = inStatusDescription.Trim();

            
            try
            {
                // These values are raw SQL fragments spliced into the batch, not bound parameters,
                // so GETUTCDATE() runs on the server. LastEdit and Deleted = 0 are written on
                // every call, which means an upsert also revives a soft-deleted row.
                var values = new Dictionary<string, object> {{"LastEdit", "GETUTCDATE()"}, {"Deleted", "0"}};

                // With options None (0), neither timestamp column is added, and an existing row
                // keeps its old DownloadedAt and UploadedAt.
                if ((options & UpdateRegistryHistoryOptions.SetDownloadedAt) == UpdateRegistryHistoryOptions.SetDownloadedAt)
                {
                    values.Add("DownloadedAt", "GETUTCDATE()");
                }

                if ((options & UpdateRegistryHistoryOptions.SetUploadedAt) == UpdateRegistryHistoryOptions.SetUploadedAt)
                {
                    if (optionalDate != null)
                    {
                        // The round-trip "o" format keeps the offset and fractional seconds, and
                        // it is wrapped in quotes so that SQL reads it as a string literal.
                        values.Add("UploadedAt", "'" + optionalDate.Value.ToString("o") + "'");
                    }
                    else
                    {
                        values.Add("UploadedAt", "GETUTCDATE()");
                    }
                }

                if (mwId != null)
                {
                    // An mwId of 0 is handled like null: the MWId column is left out, so an update
                    // keeps the stored MWId.
                    if (mwId != 0)
                    {
                        values.Add("MWId", mwId.ToString());
                    }
                }

                // The INSERT branch joins values.Keys and values.Values separately, and their
                // order matches. Example: with SetDownloadedAt and mwId 42, the columns are
                // LastEdit,Deleted,DownloadedAt,MWId and the values are
                // GETUTCDATE(),0,GETUTCDATE(),42. The UPDATE branch gets LastEdit =
                // GETUTCDATE(),Deleted = 0,... from these pairs instead.
                var updateValues = new List<string>();

                foreach (var kvp in values)
                {
                    updateValues.Add($"{kvp.Key} = {kvp.Value}");
                }

                // @1 to @4 are bound by position to the arguments of Execute below. A new ID is
                // MAX(ID) + 1, so the first row in an empty table gets 1.
                var update = $@"
DECLARE @ID INT;
SET @ID = (SELECT TOP 1 ID FROM {HistoryTableName} WHERE IDRef = @1 AND TypeRef = @2);

IF @ID IS NULL
BEGIN
    SET @ID = (SELECT ISNULL(MAX(ID), 0) + 1 FROM {HistoryTableName});

    INSERT INTO {HistoryTableName} (ID, IDRef, TypeRef, Status, StatusDescription, {String.Join(",", values.Keys)})
    VALUES (@ID, @1, @2, @3, @4, {String.Join(",", values.Values)});
END
ELSE
BEGIN
    UPDATE {HistoryTableName}
    SET IDref = @1, TypeRef = @2, Status = @3, StatusDescription = @4, {String.Join(",", updateValues)}
    WHERE ID = @ID;
END
";
                
                // The argument order must match @1 to @4: idRef, typeRef, status,
                // statusDescription.
                var affectedRows = Connection.Execute(update, idRef, typeRef, status, statusDescription);

                return affectedRows;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            return -1;
        }

        /// <summary>
        /// This is a soft delete: it sets Deleted = 1 on every row that matches IdRef and TypeRef.
        /// It returns the affected count as text, "0" with no error message when nothing matched,
        /// and "-1" after an exception.
        /// </summary>
        public string DeleteRegistryHistoryItem(string inIdRef, int inRegistryHistoryTypeRef)
        {
            ErrorMessage = "";

            var idRef = inIdRef.Trim();
            var typeRef = inRegistryHistoryTypeRef;

            try
            {
                const string sqlDelete = @"UPDATE t..MobileWorkerRegistryHistory SET Deleted = 1 WHERE IDRef = @1 AND TypeRef = @2;";

                var result = Connection.Execute(sqlDelete, idRef, typeRef);

                if (result < 0)
                {
                    ErrorMessage = "Delete operation failed.";
                }

                return result.ToString();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            return "-1";
        }

        public int UpdateOrInsertRegistryHistoryItem2(string inIdRef, string inIdRef2, int inRegistryHistoryTypeRef, string inStatus, string inStatusDescription = "", UpdateRegistryHistoryOptions options = UpdateRegistryHistoryOptions.None, int? mwId = null, DateTimeOffset? optionalDate = null)
        {
            ErrorMessage = "";

            var idRef = inIdRef.Trim();
            var idRef2 = inIdRef2.Trim();
            var typeRef = inRegistryHistoryTypeRef;
            var status = inStatus.Trim();
            var statusDescription = inStatusDescription.Trim();

            var affectedRows = 0;

            try
            {
                var values = new Dictionary<string, object> {{"LastEdit", "GETUTCDATE()"}, {"Deleted", "0"}};

                if ((options & UpdateRegistryHistoryOptions.SetDownloadedAt) == UpdateRegistryHistoryOptions.SetDownloadedAt)
                {
                    values.Add("DownloadedAt", "GETUTCDATE()");
                }

                if ((options & UpdateRegistryHistoryOptions.SetUploadedAt) == UpdateRegistryHistoryOptions.SetUploadedAt)
                {
                    if (optionalDate != null)
                    {
                        values.Add("UploadedAt", "'" + optionalDate.Value.ToString("o") + "'");
                    }
                    else
                    {
                        values.Add("UploadedAt", "GETUTCDATE()");
                    }
                }

                if (mwId != null)
                {
                    if (mwId != 0)
                    {
                        values.Add("MWId", mwId.ToString());
                    }
                }

                var updateValues = new List<string>();

                foreach (var kvp in values)
                {
                    updateValues.Add($"{kvp.Key} = {kvp.Value}");
                }
                
                // A row is reused only when IdRef, IdRef2 and TypeRef all match. The same IdRef
                // with a different IdRef2 gets its own new ID.
                var update = $@"
DECLARE @ID INT;
SET @ID = (SELECT TOP 1 ID FROM {HistoryTableName} WHERE IDRef = @1 AND IDRef2 = @2 AND TypeRef = @3);

IF @ID IS NULL
BEGIN
    SET @ID = (SELECT ISNULL(MAX(ID), 0) + 1 FROM {HistoryTableName})
    INSERT INTO {HistoryTableName} (ID, IDRef, IDRef2, TypeRef, Status, StatusDescription, {String.Join(",", values.Keys)})
    VALUES (@ID, @1, @2, @3, @4, @5, {String.Join(",", values.Values)});
END
ELSE
BEGIN
    UPDATE {HistoryTableName}
    SET IDref = @1, IDRef2 = @2, TypeRef = @3, Status = @4, StatusDescription = @5, {String.Join(",", updateValues)}
    WHERE ID = @ID;
END
";


                // The bind order idRef, idRef2, typeRef, status, statusDescription maps to @1 to
                // @5 in the batch above.
                affectedRows = Connection.Execute(update, idRef, idRef2, typeRef, status, statusDescription);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;

                affectedRows = -1;
            }

            return affectedRows;
        }

        public string DeleteRegistryHistoryItem2(string inIdRef, string inIdRef2, int inRegistryHistoryTypeRef)
        {
            ErrorMessage = "";

            var idRef = inIdRef.Trim();
            var typeRef = inRegistryHistoryTypeRef;

            try
            {
                const string sqlDeleteIdRef = @"UPDATE t..MobileWorkerRegistryHistory SET Deleted = 1 WHERE IDRef = @1 AND TypeRef = @2 AND IdRef2 = @3;";

                var result = Connection.Execute(sqlDeleteIdRef, idRef, typeRef, inIdRef2);

                if (result < 0)
                {
                    ErrorMessage = "Delete operation failed.";
                }

                return result.ToString();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }

            return "-1";
        }

        /// <summary>
        /// Maps each TypeRef to the API endpoint, its external-id field, the id field read from the
        /// response, its key field (null where none is listed), and the local table and id column
        /// that FlagRecordForSync uses. The HourType entry is never read through
        /// fetchEndpointInfoFromType, because that method returns before the lookup for HourType.
        /// </summary>
        private static readonly Dictionary<int, EndpointInfo> EndpointByTypeRef = new Dictionary<int, EndpointInfo>
        {
            {(int)RegistryHistoryTypes.HourType, new EndpointInfo("AdditionalHourTypes", "AdditionalHourTypeExtId", "additionalHourTypeId", "AdditionalHourTypeKey", "t..Activities", "ActivityId")},
            {(int)RegistryHistoryTypes.Employee, new EndpointInfo("Users", "UserExtId", "userId", "UserKey", "c..tl_Employee", "EmployeeNumber")},
            {(int)RegistryHistoryTypes.Storage, new EndpointInfo("Locations", "LocationExtId", "locationId", "LocationKey", "c..Lager", "ID")},
            {(int)RegistryHistoryTypes.Product, new EndpointInfo("ProductTypes", "ProductTypeExtId", "productTypeId", "ProductTypeNumber", "c..VARER", "Varenr")},
            {(int)RegistryHistoryTypes.Order, new EndpointInfo("Orders", "OrderExtId", "orderId", "OrderKey", "c..ORDRE", "Ordrenr")},
            {(int)RegistryHistoryTypes.OrderProduct, new EndpointInfo("Products", "ProductExtId", "productId", "ProductNumber", "c..VARELNORDRE", "TrackingId")},
            {(int)RegistryHistoryTypes.Hour, new EndpointInfo("Tasks", "TaskExtId", "taskId", null, "ty..TransMain", "Id")},
            {(int)RegistryHistoryTypes.Customer, new EndpointInfo("Customers", "CustomerExtId", "customerId", "CustomerKey", "c..DEBITOR", "Kontonr")},
            {(int)RegistryHistoryTypes.Project, new EndpointInfo("Projects", "ProjectExtId", "projectId", "ProjectKey", "c..OrderContract", "Id")},
            {(int)RegistryHistoryTypes.Position, new EndpointInfo("Positions", "PositionExtId", "positionId", null, "c..tl_EmployeeTitles", "Id")},
            {(int)RegistryHistoryTypes.DimensionTypeAsTag, new EndpointInfo("TagGroups", "TagGroupExtId", "tagGroupId", null, "y..DimensjonsType", "Id")},
            {(int)RegistryHistoryTypes.Dimension, new EndpointInfo("Tags", "TagExtId", "tagId", null, "y..Dimensjon", "DimTall")},
            {(int)RegistryHistoryTypes.DepartmentToUserGroup, new EndpointInfo("UserGroups", "UserGroupExtId", "userGroupId", null, "y..Dimensjon", "ID")},
            {(int)RegistryHistoryTypes.CostCenterGroupAsDimension, new EndpointInfo("CostCenterGroups", "CostCenterGroupExtId", "costCenterGroupId", null, "y..Dimensjon", "DimTall")},
            {(int)RegistryHistoryTypes.CostCenterAsDimension, new EndpointInfo("CostCenters", "CostCenterExtId", "costCenterId", "CostCenterKey", "y..Dimensjon", "DimTall")},
            {(int)RegistryHistoryTypes.DepartamentAsDimension, new EndpointInfo("Departments", "DepartmentExtId", "departmentId", "DepartmentKey", "y..Dimensjon", "DimTall")},
            {(int)RegistryHistoryTypes.OrderProductRegistration, new EndpointInfo("ProductRegistration", "ProductRegistrationExtId", "productRegistrationId", null, "c..VARELNORDRE", "TrackingId")},
            {(int)RegistryHistoryTypes.OrderNote, new EndpointInfo("OrderNotes", "OrderNoteExtId", "orderNoteId", null, "c..Notes", "Id")}
        };

        /// <summary>
        /// An immutable bundle of the names needed to query one MobileWorker endpoint and to find
        /// the matching local row.
        /// </summary>
        private class EndpointInfo
        {
            public string EndpointName { get; }
            public string ExtIdName { get; }
            public string IdName { get; }
            /// <summary>
            /// Null for the types listed without a key field, and MapMwIdFromKey inserts it
            /// straight into its filter.
            /// </summary>
            public string KeyName { get; }
            public string UniTableName { get; }
            public string UniIdName { get; }

            public EndpointInfo(string endpointName, string extIdName, string idName, string keyName, string uniTableName, string uniIdName)
            {
                EndpointName = endpointName;
                ExtIdName = extIdName;
                IdName = idName;
                KeyName = keyName;
                UniTableName = uniTableName;
                UniIdName = uniIdName;
            }
        }

        /// <summary>
        /// Chosen for an HourType whose numeric id is in TimeartsAsHourStatusesList.
        /// </summary>
        private static readonly EndpointInfo HourTypeEndpointInfo = new EndpointInfo(
            "HourTypes",
            "HourTypeExtId",
            "hourTypeId",
            "HourTypeKey",
            "t..Activities",
            "ActivityId");

        /// <summary>
        /// Chosen for an HourType whose id is in TimeartAsExpenseTypeList but not in the
        /// hour-status list.
        /// </summary>
        private static readonly EndpointInfo ExpenseTypeEndpointInfo = new EndpointInfo(
            "ExpenseTypes",
            "ExpenseTypeExtId",
            "expenseTypeId",
            "ExpenseTypeKey",
            "t..Activities",
            "ActivityId");

        /// <summary>
        /// The fallback for an HourType found in neither list, including an id that does not parse
        /// as an int.
        /// </summary>
        private static readonly EndpointInfo AdditionalHourTypeEndpointInfo = new EndpointInfo(
            "AdditionalHourTypes",
            "AdditionalHourTypeExtId",
            "additionalHourTypeId",
            "AdditionalHourTypeKey",
            "t..Activities",
            "ActivityId");

        /// <summary>
        /// Carries one of three outcomes. MwId is -1 unless the lookup succeeded, and ErrorMessage
        /// is set only for Error. A default(MappingResult) has _resultType 0, so all three Is*
        /// properties are false for it.
        /// </summary>
        public struct MappingResult
        {
            private enum MappingResultType
            {
                RetrievedSuccessfully = 1,
                NoDataReturned = 2,
                Error = 3
            }

            private readonly MappingResultType _resultType;
            public int MwId { get; }
            public bool IsRetrievedSuccessfully => _resultType == MappingResultType.RetrievedSuccessfully;
            public bool IsNoDataReturned => _resultType == MappingResultType.NoDataReturned;
            public bool IsError => _resultType == MappingResultType.Error;
            public string ErrorMessage { get; }

            private MappingResult(MappingResultType resultType, int mwId, string errorMessage)
            {
                _resultType = resultType;
                MwId = mwId;
                ErrorMessage = errorMessage;
            }

            public static MappingResult RetrievedSuccessfully(int mwId) => new MappingResult(MappingResultType.RetrievedSuccessfully, mwId, null);
            public static MappingResult NoDataReturned() => new MappingResult(MappingResultType.NoDataReturned, -1, null);
            public static MappingResult Error(string errorMessage) => new MappingResult(MappingResultType.Error, -1, errorMessage);
        }

        /// <summary>
        /// Builds the external id from idRef and the company number, queries the endpoint for at
        /// most one item with that id, and reads its numeric id field. API failure gives Error, an
        /// empty list gives NoDataReturned, and a parsed int gives RetrievedSuccessfully.
        /// </summary>
        public MappingResult MapMwId(string idRef, string idRef2 = "", int typeRef = 0)
        {
            // A typeRef missing from EndpointByTypeRef throws KeyNotFoundException here, outside
            // the try block, so the exception reaches the caller instead of becoming
            // MappingResult.Error.
            var ep = fetchEndpointInfoFromType(typeRef, idRef);
            var endpointName = ep.EndpointName;
            var extIdName = ep.ExtIdName;
            var idName = ep.IdName;
            
            var extId = HelpFunctions.MakeExtId(idRef, _companyNumber);

            // Dimension types and dimensions use composite source ids. Example: for Dimension with
            // idRef "5" and idRef2 "3", the value passed to MakeExtId is "dimtype3dim5".
            if (typeRef == (int)RegistryHistoryTypes.DimensionTypeAsTag)
            {
                extId = HelpFunctions.MakeExtId("dimtype" + idRef, _companyNumber);
            }
            else if (typeRef == (int)RegistryHistoryTypes.Dimension)
            {
                extId = HelpFunctions.MakeExtId("dimtype" + idRef2 + "dim" + idRef, _companyNumber);
            }

            // The external id is URL-encoded before it is placed inside the quoted filter value.
            var q = OQuery
                .From(endpointName)
                .Where("m => m." + extIdName + " eq '" + extId.UrlEncode() + "'")
                .Take(1);

            var queryMwId = _mwClient.Get<List<object>>("v2", q.ToString());

            if (!queryMwId.IsOk)
            {
                return MappingResult.Error(HelpFunctions.BuildErrorMessageFromRequest(@"FEIL: " + ep.EndpointName + ": " + idRef + " - Spørring mot MW APIet feilet. " + queryMwId.ErrorMessage, queryMwId.MwException));
            }

            int mwId;
            try
            {
                // An item that is not a Dictionary<string, object>, or that lacks the id field,
                // throws in the lines below, and the catch returns it as a generic Error.
                if (queryMwId.Data.Count == 0)
                {
                    return MappingResult.NoDataReturned();
                }
                else
                {
                    (queryMwId.Data.FirstOrDefault<object>() as Dictionary<string, object>).TryGetValue(idName, out var mwIdObject);
                    // Going through ToString lets both numeric values and numeric strings parse;
                    // for example, 123 becomes "123" and then 123. A value outside the int range
                    // fails and returns Error.
                    var success = Int32.TryParse(mwIdObject.ToString(), out mwId);
                    if (!success)
                    {
                        return MappingResult.Error(string.Format(@"FEIL: Kunne ikke parse ID for {0} {1} var {2}", ep.EndpointName, idRef, success));
                    }
                }
            }
            catch (Exception e)
            {
                return MappingResult.Error(string.Format(@"FEIL: En generisk feil har oppstått for {0} {1}: {2}", ep.EndpointName, idRef, e));
            }

            return MappingResult.RetrievedSuccessfully(mwId);
        }

        /// <summary>
        /// Follows the same flow as MapMwId but filters on the endpoint's KeyName with the raw
        /// keyId, with no external-id building. For HourType, keyId also picks the endpoint,
        /// through the same int parse.
        /// </summary>
        public MappingResult MapMwIdFromKey(string keyId, int typeRef)
        {
            var ep = fetchEndpointInfoFromType(typeRef, keyId);

            var q = OQuery
                .From(ep.EndpointName)
                .Where("m => m." + ep.KeyName + " eq '" + keyId.UrlEncode() + "'")
                .Take(1);

            var queryMwId = _mwClient.Get<List<object>>("v2", q.ToString());

            if (!queryMwId.IsOk)
            {
                return MappingResult.Error(HelpFunctions.BuildErrorMessageFromRequest("FEIL: " + ep.EndpointName + ": " + keyId + " - Spørring mot MW APIet feilet. " + queryMwId.ErrorMessage + ".", queryMwId.MwException));
            }

            int mwId;
            try
            {
                if (queryMwId.Data.Count == 0)
                {
                    return MappingResult.NoDataReturned();
                }
                else
                {
                    (queryMwId.Data.FirstOrDefault<object>() as Dictionary<string, object>).TryGetValue(ep.IdName, out var mwIdObject);
                    var success = Int32.TryParse(mwIdObject.ToString(), out mwId);
                    if (!success)
                    {
                        return MappingResult.Error(string.Format(@"FEIL: Kunne ikke parse Key ID for {0} {1} var {2}", ep.EndpointName, keyId, success));
                    }
                }
            }
            catch (Exception e)
            {
                return MappingResult.Error(string.Format(@"FEIL: En generisk feil har oppstått for {0} {1}: {2}", ep.EndpointName, keyId, e));
            }

            return MappingResult.RetrievedSuccessfully(mwId);
        }

        /// <summary>
        /// For HourType, the hour-status list is checked before the expense list, so an id present
        /// in both resolves to HourTypes. Every other typeRef goes through the dictionary indexer,
        /// which throws KeyNotFoundException when the type is absent.
        /// </summary>
        private EndpointInfo fetchEndpointInfoFromType(int typeRef, string id)
        {
            if (typeRef == (int)RegistryHistoryTypes.HourType)
            {
                // A failed parse leaves keyIdRef at 0, and 0 is still compared against both lists.
                int.TryParse(id, out var keyIdRef);
                if (_mwSyncConnectionInfo.TimeartsAsHourStatusesList.Exists(x => x.Equals(keyIdRef)))
                {
                    return HourTypeEndpointInfo;
                }

                if (_mwSyncConnectionInfo.TimeartAsExpenseTypeList.Exists(x => x.Equals(keyIdRef)))
                {
                    return ExpenseTypeEndpointInfo;
                }

                return AdditionalHourTypeEndpointInfo;
            }

            return EndpointByTypeRef[typeRef];
        }

        /// <summary>
        /// Reads MwId from the history table without filtering on Deleted, so soft-deleted rows
        /// still match. idRef is used as given, while the upserts store trimmed values.
        /// </summary>
        public int? FindMwIdFromUniId(string idRef, string idRef2 = "", int typeRef = 0)
        {
            var whereClause = @"
WHERE TypeRef = @1
AND IdRef = @2
";

            // idRef2 is always passed as the third argument, but @3 appears in the query only when
            // idRef2 is not blank, so a blank idRef2 matches any IdRef2.
            if (!string.IsNullOrWhiteSpace(idRef2))
            {
                whereClause += @"AND IdRef2 = @3";
            }

            var mwId = Connection.GetSQL<int?>(@"
SELECT TOP 1 MwId FROM t..MobileWorkerRegistryHistory
" + whereClause + @"
", typeRef, idRef, idRef2);

            return mwId;
        }

        /// <summary>
        /// The reverse of FindMwIdFromUniId: it returns the IdRef stored for an MwId, with TypeRef
        /// defaulting to Order. Soft-deleted rows are included, and IdRef2 narrows the match only
        /// when it is not blank.
        /// </summary>
        public string FindUniIdFromMwId(int mwId, string idRef2 = "", int typeRef = (int)RegistryHistoryTypes.Order)
        {
            var whereClause = @"
WHERE TypeRef = @1
AND MwId = @2
";

            if (!string.IsNullOrWhiteSpace(idRef2))
            {
                whereClause += @"AND IdRef2 = @3";
            }

            var uniId = Connection.GetSQL<string>(@"
SELECT TOP 1 IdRef FROM t..MobileWorkerRegistryHistory
" + whereClause + @"
", typeRef, mwId, idRef2);

            return uniId;
        }

        /// <summary>
        /// Stamps the current time into a timestamp column of the local source row. The column is
        /// LastEdit, or Sist_Oppdatert for customers, and the table and id column come from the
        /// endpoint map. The return value is a status text, not a count.
        /// </summary>
        public string FlagRecordForSync(string uniId, string dimType = "", int typeRef = 0)
        {
            var ep = fetchEndpointInfoFromType(typeRef, uniId);

            const string noMwField = "LastEdit";

            var mwField = noMwField;
            var tableName = ep.UniTableName;
            var tableId = ep.UniIdName;
            var optionalDimType = string.Empty;

            // A non-numeric uniId leaves intId at 0, and 0 is what gets bound for every type
            // except Product.
            int.TryParse(uniId, out var intId);

            if (typeRef == (int)RegistryHistoryTypes.Customer)
            {
                mwField = "Sist_Oppdatert";
            }

            // Projects without the contracting module are stored as dimensions, so the row is
            // looked up in y..Dimensjon by Dimtall, with DimType forced to "1".
            if (typeRef == (int)RegistryHistoryTypes.Project && _mwSyncConnectionInfo.ClientNotUseContractingModule)
            {
                tableName = "y..Dimensjon";
                tableId = "Dimtall";
                dimType = "1";
            }

            // The DimType filter applies only to the y..Dimensjon table. Example: for Dimension
            // with dimType "2", the clause becomes WHERE DimTall = @1 AND DimType = @2.
            if (!String.IsNullOrEmpty(dimType) && tableName == "y..Dimensjon")
            {
                optionalDimType = "AND DimType = @2";
            }

            var uniSql = @"
UPDATE " + tableName + @"
SET " + mwField + @" = GETDATE()
WHERE " + tableId + @" = @1
" + optionalDimType + @"
";
            var result = 0;

            var retVal = String.Empty;

            try
            {
                // Product ids are bound as the original string, and all other ids as the parsed
                // int. dimType is always passed, even when the query has no @2.
                result = ((typeRef == (int)RegistryHistoryTypes.Product) ? Connection.Execute(uniSql, uniId, dimType) : Connection.Execute(uniSql, intId, dimType));
            }
            catch (Exception e)
            {
                result = -1;
                retVal = "Følgende feil oppstod under operasjonen: " + e;
            }

            // The -1 set by the catch keeps the exception text. If Execute returns -1 without
            // throwing, retVal stays empty. A count of 0 means no row matched the id.
            if (result != -1)
            {
                if (result == 0)
                {
                    retVal = "Kunne ikke flagge " + uniId + " i tabell " + tableName + " da id ikke kunne finnes. Verifiser at data eksisterer eller bytt til en annen id.";
                }
                else
                {
                    retVal = uniId + " i tabell " + tableName + " er flagget for neste synkronisering. Vennligst prøv å kjøre synken på nytt.";
                }
            }

            return retVal;
        }
    }
}
