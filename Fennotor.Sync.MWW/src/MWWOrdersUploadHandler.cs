/*
 * Uploads orders from the Uni database to the Mobile Worker API, creating new ones or patching
 * existing ones, and keeps local mapping and reporting tables in line with the outcome. DoSync
 * builds a single SQL query, either incremental or full depending on the last-change watermark. It
 * reads every candidate order, then resolves each referenced supervisor, project, customer, user
 * group and department to a Mobile Worker id through RegistryHistoryHelpLib. It sends the order
 * with POST or PATCH through the shared integration client. Per-order outcomes are collected as
 * SyncRecordResult entries, and the newest LastEdit seen becomes the next watermark unless the
 * whole run fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Dapper;
using Fennotor.Interop.UniV3.UserConnections.ConnectionExtensions;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Sync.MWW.History;
using MWIntegrationClient;
using MWIntegration.Model;
using MWIntegration.Model.Models;
using System.Globalization;
using MWIntegration.Model.Enums;
using Fennotor.Sync.MWW.Helpers;
using System.Diagnostics;

namespace Fennotor.Sync.MWW
{
    /// <summary>
    /// Sync handler that runs as one registry type within the manager's session; it relies on the
    /// manager being an MWWSyncManager, whose connections, settings and client it uses throughout.
    /// </summary>
    class MWWOrdersUploadHandler : MWSyncCommonHandler
    {
        #region Statics

        /// <summary>
        /// Registry type id by which the sync manager identifies this handler.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWOrdersUpload;

        #endregion

        #region Constructors

        /// <summary>
        /// Only sets the display metadata; the description reuses the display name.
        /// </summary>
        public MWWOrdersUploadHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "MWWOrdersUploadHandler";
            this.DisplayName = "Ordre - Opplasting";
            this.Description = this.DisplayName;
        }

        #endregion

        #region Handler Overiddes

        /// <summary>
        /// Runs one upload pass and returns the overall status, a result per processed order, and
        /// the LastChange watermark the next pass starts from. Per-order failures are recorded and
        /// the loop moves on; only an exception outside the loop marks the whole pass as failed.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            DateTimeFormatInfo dateTimeFormat = new System.Globalization.DateTimeFormatInfo();
            dateTimeFormat.MonthDayPattern = "yyyy.MM.dd HH:mm:ss.fff";
            
            // Cast without a null check, so a manager of another type fails here before the try
            // block can catch it.
            var sm = this.SyncManager as MWWSyncManager;

            var status = SyncHandlerStatus.OK;
            var statusDescription = "Status description";
            var recRes = new List<SyncRecordResult>();

            // LastChange missing or older than this floor means a full pass instead of an
            // incremental one; the floor also keeps the SQL datetime parameter in range, e.g.
            // DateTime.MinValue becomes 1999-01-01.
            var MinimumRegSDT = new DateTime(1999, 1, 1);
            var LastRegSDT = args.LastChange ?? DateTime.MinValue;
            var BiggestDT = DateTime.Now;
            var LastRegBigger = true;
            if (LastRegSDT < MinimumRegSDT)
            {
                LastRegBigger = false;
                LastRegSDT = MinimumRegSDT;
            }
            // The watermark starts at the previous one, so a run with no orders returns LastChange
            // unchanged.
            BiggestDT = LastRegSDT;
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName)));

            // Ids of records that failed in earlier runs are re-selected even if unchanged.
            // DefaultIfEmpty(-1) makes sure the IN @FailedIds list always has at least one value.
            var FailedIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID as object).DefaultIfEmpty(-1).ToList();

            string projectStatuses = string.Empty;

            // Incremental pass: only orders edited after the watermark (compared as style-121
            // datetimes) or listed as failed. Full pass: no date filter, but only orders whose
            // contract or project dimension and the order itself are not ended.
            if (LastRegBigger)
            {
                projectStatuses = "AND (convert(datetime,o.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR o.Ordrenr IN @FailedIds)";
            }
            else
            {
                // The open-contract test depends on the table joined as oc, which is chosen by the
                // same flag in the query's {0} slot.
                if (sm.SyncConnectionInfo.ClientNotUseContractingModule)
                {
                    projectStatuses += " and isnull(oc.Ended,0) = 0";
                }
                else
                {
                    projectStatuses += " and ISNULL(oc.SystemStatus,0)<>111209";
                }

                projectStatuses += " and ISNULL(o.ms_avsluttet,0)=0";
            }

            // {0} joins the project as either a Dimensjon row (inner join, so orders without one
            // are dropped) or an OrderContract row (left join); {1}-{3} are the registry-history
            // type ids for order, project and employee; {4} is the filter built above. Selgernr1
            // is only the seller's employee number when that employee has a history row, otherwise
            // '0'. Rows need a project, a positive customer number, an export flag and an order
            // history row not marked deleted.
            var ordersSql = string.Format(@"set dateformat dmy;
select o.Ordrenr
, o.Kundenr
, RTRIM(o.Kommentarer) Kommentarer
, CASE WHEN ISNULL(rhe.ID,0) > 0 THEN ISNULL(s.Ansatt_nr,'0') ELSE '0' END Selgernr1
, o.Levering
, o.Fritekst
, o.jobbBeskrivelse
, ISNULL(o.Dim1,0) as ProjectID
, ISNULL(o.Dim2,0) as Dim2
, ISNULL(o.Dim3,0) as Dim3
, ISNULL(o.Dim4,0) as Dim4
, ISNULL(o.Dim5,0) as Dim5
, ISNULL(o.Dim6,0) as Dim6
, ISNULL(o.Dim7,0) as Dim7
, ISNULL(o.Dim8,0) as Dim8
, ISNULL(o.Dim9,0) as Dim9
, ISNULL(o.Dim10,0) as Dim10
, ISNULL(o.ms_avsluttet,0) as ms_avsluttet
--, ISNULL(oc.CaseWorker,0) as CaseWorker
, CONVERT(VARCHAR(23),o.LastEdit,121) as LastEdit
, ISNULL(ca.Address,'') as CustomerAddress
, ISNULL(ca.Address2,'') as CustomerAddress2
, ISNULL(ca.City,'')  as CustomerCity
, ISNULL(ca.Country,'')  as CustomerCountry
, ISNULL(ca.Postal_code,'') as CustomerPostalCode
, ISNULL(o.Kundenavn,'') as Kundenavn
, o.FinishedDate
, o.Leveringsdato
, o.Ordredato
, o.Status
, rh.ID RegHistoryId
, rh.MwId
, rh.DownloadedAt
, o.LastEdit LastEditDateTime
, rhp.ID ProjectRHId
, Department.ID DepartmentId
, oh.SupervisorId
, oh.Name
, oh.Description
, oh.DeliveryDate
, oh.Location
, oh.HourBudget AS HourBudget
, oh.NotificationThreshold AS NotificationThreshold
from c..ORDRE o
inner join t..mw_OrdreHead oh on o.Ordrenr = oh.Ordrenr
{0}
left join c..DEBITOR d on o.Kundenr=d.KontoNr
left join c..Selger s on o.Selgernr1 = s.Nr
left join c..C_Address as ca ON (d.nameid=ca.NameLink and ISNULL(ca.Delivery,0)<>0)
left join y..Dimensjon Department on Department.DimTall = o.Dim2 and Department.DimType = 2
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = o.Ordrenr AND rh.TypeRef = {1}
left join t..MobileWorkerRegistryHistory rhp on rhp.IDRef = o.Dim1 AND rhp.TypeRef = {2}
left join t..MobileWorkerRegistryHistory rhe on rhe.IDRef collate Danish_Norwegian_CI_AS = s.Ansatt_nr collate Danish_Norwegian_CI_AS AND rhe.TypeRef = {3}
where ISNULL(o.Dim1,0)<>0
    and oh.Export <> 0
    and o.Kundenr > 0
    AND ISNULL(rh.Deleted, 0) <> 1
    {4}
order by o.Ordrenr asc; ",
sm.SyncConnectionInfo.ClientNotUseContractingModule ? 
 "inner join y..Dimensjon oc on oc.DimTall = o.Dim1 and oc.DimType = 1" :
 "left join c..OrderContract oc on o.Dim1=oc.ID",
(int)Global.Common.RegistryHistoryTypes.Order,
(int)Global.Common.RegistryHistoryTypes.Project,
(int)Global.Common.RegistryHistoryTypes.Employee,
projectStatuses
);

            try
            {
                List<UniOrderModel> list = new List<UniOrderModel>();
                // The Uni connection is only kept open for the read; all API calls below run after
                // it is disposed.
                using (var connection = sm.UniConnectionInfo.OpenConnection())
                {
                    // LastRegisterCompleted is passed as a string because the SQL converts it back
                    // with style 121.
                    list = connection.Query<UniOrderModel>(ordersSql, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(LastRegSDT), FailedIds=FailedIds }).ToList();
                }

                if (list.Count > 0)
                {
                    // i counts every row, including skipped ones, so progress and the every-tenth
                    // lock refresh follow position in the list.
                    int i = 0;
                    var client = sm.integrationClient;
                    
                    // One helper instance serves all lookups, flags and history writes for this
                    // pass.
                    var objRhhl = new RegistryHistoryHelpLib(sm.Connection, client, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

                    foreach (UniOrderModel item in list)
                    {
                        i++;
                        // Skips orders whose last download from Mobile Worker is at or after the
                        // Uni edit. Skipped orders get no record result but still count toward the
                        // watermark at the end.
                        if (item.DownloadedAt.HasValue && item.LastEditDateTime.HasValue && item.DownloadedAt.Value.LocalDateTime >= item.LastEditDateTime.Value)
                        {
                            continue;
                        }

                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, i, list.Count, this.DisplayName)));

                        // Each record starts as an error, so any path that does not reach a
                        // success branch reports "Failed!" unless it sets its own text.
                        var recResItem = new SyncRecordResult();
                        recResItem.PK = item.Ordrenr.ToString();
                        recResItem.Status = SyncHandlerStatus.Error;
                        recResItem.StatusDescription = "Failed!";

                        try
                        {
                            var model = new OrderModel();
                            model.OrderKey = item.Ordrenr.ToString();
                            
                            // Name fallback chain: the tab name (when the setting is on and it is
                            // not blank), then Kommentarer, then Kundenavn, then a fixed
                            // placeholder. For example, a blank tab name, empty Kommentarer and
                            // Kundenavn "Acme" give "Acme".
                            model.Name = (sm.SyncConnectionInfo.SyncMWOrderNameWithUOOrderMWTabOrderName && !string.IsNullOrWhiteSpace(item.Name)) ? item.Name :  item.Kommentarer;
                            model.Name = string.IsNullOrEmpty(model.Name) ? item.Kundenavn : model.Name;
                            model.Name = string.IsNullOrEmpty(model.Name) ? "Missing! Ordre Kommentar er påkrevd!" : model.Name;

                            // With order 123 and name "Acme", setting "2" gives "123 Acme"; any
                            // other value gives "Acme (123)".
                            if (sm.SyncConnectionInfo.AddOrderNumberToOrderName)
                            {
                                if (sm.SyncConnectionInfo.ProjectOrderNumLocation == "2")
                                {
                                    model.Name = string.Format("{0} {1}", item.Ordrenr, model.Name);
                                }
                                else
                                {
                                    model.Name = string.Format("{0} ({1})", model.Name, item.Ordrenr);
                                }
                            }

                            // A supervisor without a Mobile Worker id is queued for employee sync
                            // and the whole order is skipped for this run. A supervisor who is
                            // found but not allowed is simply left off the order.
                            if (item.SupervisorId > 0)
                            {
                                int? supId = objRhhl.FindMwIdFromUniId(item.SupervisorId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee);
                                if (supId == null)
                                {
                                    string outt = objRhhl.FlagRecordForSync(item.SupervisorId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee);
                                    string text = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} sin MwId for Ordre {1} - {2}: {3}", item.SupervisorId, model.OrderKey, model.Name, outt); 
                                    OnMessage(text);
                                    recResItem.StatusDescription = text;
                                    recResItem.Status = SyncHandlerStatus.Error;
                                    recRes.Add(recResItem);
                                    continue;
                                }
                                // IsAllowSetSupervisor throws when the user query fails, which the
                                // per-order catch turns into an error result.
                                if (IsAllowSetSupervisor(client, supId.Value))
                                {
                                    model.SupervisorId = supId;
                                }
                                else
                                {
                                    OnMessage($"Order responsible {item.SupervisorId} was not set, as it is not active or not supervisor in Mobile Worker", Common.Utils.MSLog.MSLogType.Debug);
                                }
                            }

                            // Location is only assigned when non-empty, so an empty source leaves
                            // the model's Location unset.
                            var loc = sm.SyncConnectionInfo.SyncMWOrderLocationWithUOOrderMWTabLocation ? item.Location : item.Levering;
                            if (!string.IsNullOrEmpty(loc))
                            {
                                model.Location = loc;
                            }

                            model.Description = sm.SyncConnectionInfo.SyncMWOrderDescriptionWithUOOrderMWTabDescription ? item.Description : item.jobbBeskrivelse;

                            model.DeliveryDate = sm.SyncConnectionInfo.SyncMWOrderDeliveryDateWithUOOrderMWTabDeliveryDate ? item.DeliveryDate : item.Leveringsdato;
                            // Delivery and start dates are sent in UTC; null stays null.
                            model.DeliveryDate = (model.DeliveryDate == null ? null : new DateTime?(model.DeliveryDate.Value.ToUniversalTime()));
                            model.Start = item.Ordredato;
                            model.Start = (model.Start == null ? null : new DateTime?(model.Start.Value.ToUniversalTime()));

                            // Project and customer ids are mandatory: if either is unmapped, it is
                            // flagged for sync and the order waits for a later run.
                            int? projectId = objRhhl.FindMwIdFromUniId(item.ProjectID.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Project);
                            if (projectId == null)
                            {
                                string outt = objRhhl.FlagRecordForSync(item.ProjectID.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Project);
                                string text = string.Format("FEIL: Kunne ikke finne eller parse prosjekt {0} sin MwId for Ordre {1} - {2}: {3}", item.ProjectID, model.OrderKey, model.Name, outt);
                                OnMessage(text);
                                recResItem.StatusDescription = text;
                                recResItem.Status = SyncHandlerStatus.Error;
                                recRes.Add(recResItem);
                                continue;
                            }
                            model.ProjectId = projectId;

                            int? customerId = objRhhl.FindMwIdFromUniId(item.Kundenr.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Customer);
                            if (customerId == null)
                            {
                                string outt = objRhhl.FlagRecordForSync(item.Kundenr.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Customer);
                                string text = string.Format("FEIL: Kunne ikke finne eller parse kunde {0} sin MwId for Ordre {1} - {2}: {3}", item.Kundenr, model.OrderKey, model.Name, outt);
                                OnMessage(text);
                                recResItem.StatusDescription = text;
                                recResItem.Status = SyncHandlerStatus.Error;
                                recRes.Add(recResItem);
                                continue;
                            }
                            model.CustomerId = customerId;

                            // The department user group is only set for orders with no history
                            // row, i.e. on first creation; later updates leave the group
                            // untouched.
                            if (sm.SyncConnectionInfo.DepartmetToUserGroupActivated)
                            {
                                if (item.RegHistoryId == null && item.DepartmentId != null)
                                {
                                    int? departmentUserGroupId = objRhhl.FindMwIdFromUniId(item.DepartmentId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup);
                                    if (departmentUserGroupId == null)
                                    {
                                        string outt = objRhhl.FlagRecordForSync(item.DepartmentId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.DepartmentToUserGroup);
                                        string text = string.Format("FEIL: Kunne ikke finne eller parse avdeling {0} sin MwId for Ordre {1} - {2}: {3}", item.DepartmentId, model.OrderKey, model.Name, outt);
                                        OnMessage(text);
                                        recResItem.StatusDescription = text;
                                        recResItem.Status = SyncHandlerStatus.Error;
                                        recRes.Add(recResItem);
                                        continue;
                                    }
                                    model.UserGroupId = departmentUserGroupId;
                                }
                            }
                             
                            // A deactivated or missing dimension setting yields 0, which disables
                            // the department upload below.
                            int dimensionTypeAsOrderDepartamentId = sm.SyncConnectionInfo.DimensionAsDepartament != null && !sm.SyncConnectionInfo.DimensionAsDepartament.Deactivated ? sm.SyncConnectionInfo.DimensionAsDepartament.DimensionTypeId : 0;
                            if (sm.SyncConnectionInfo.UploadOrderDepartament && dimensionTypeAsOrderDepartamentId > 0)
                            {
                                int dimensionId = 0;

                                // Type 1 is the project dimension (Dim1, selected as ProjectID);
                                // 2-10 map to DimN. The SQL's ISNULL makes unset dimensions 0, so
                                // .Value has a value and 0 means no department. Any other type id
                                // leaves dimensionId at 0.
                                switch (dimensionTypeAsOrderDepartamentId)
                                {
                                    case 1:
                                        dimensionId = item.ProjectID;
                                        break;
                                    case 2:
                                        dimensionId = item.Dim2.Value;
                                        break;
                                    case 3:
                                        dimensionId = item.Dim3.Value;
                                        break;
                                    case 4:
                                        dimensionId = item.Dim4.Value;
                                        break;
                                    case 5:
                                        dimensionId = item.Dim5.Value;
                                        break;
                                    case 6:
                                        dimensionId = item.Dim6.Value;
                                        break;
                                    case 7:
                                        dimensionId = item.Dim7.Value;
                                        break;
                                    case 8:
                                        dimensionId = item.Dim8.Value;
                                        break;
                                    case 9:
                                        dimensionId = item.Dim9.Value;
                                        break;
                                    case 10:
                                        dimensionId = item.Dim10.Value;
                                        break;
                                    default:
                                        break;
                                }

                                if (dimensionId > 0)
                                {
                                    // The dimension type id is passed as the second key, because
                                    // the same dimension number can exist under several types.
                                    int? dimensionMwId = objRhhl.FindMwIdFromUniId(dimensionId.ToString(), dimensionTypeAsOrderDepartamentId.ToString(), (int)Global.Common.RegistryHistoryTypes.DepartamentAsDimension);

                                    if (dimensionMwId == null)
                                    {
                                        string outt = objRhhl.FlagRecordForSync(dimensionId.ToString(), dimensionTypeAsOrderDepartamentId.ToString(), (int)Global.Common.RegistryHistoryTypes.DepartamentAsDimension);
                                        string text = string.Format("FEIL: Kunne ikke finne eller parse DimensionsTypeId til MW Avdeling {0} sin MwId for Dimensjon {1} for Ordre {2} - {3}: {4}", dimensionId, dimensionTypeAsOrderDepartamentId, model.OrderKey, model.Name, outt);
                                        OnMessage(text);
                                        recResItem.StatusDescription = text;
                                        recResItem.Status = SyncHandlerStatus.Error;
                                        recRes.Add(recResItem);
                                        continue;
                                    }

                                    model.DepartmentId = dimensionMwId;
                                }
                            }
                            
                            // Zero and null budgets or thresholds are left out of the model rather
                            // than sent as 0.
                            if(item.HourBudget != null && item.HourBudget != 0)
                            {
                                model.Budget = item.HourBudget;
                            }

                            if(item.NotificationThreshold != null && item.NotificationThreshold != 0)
                            {
                                model.NotificationThreshold = item.NotificationThreshold;
                            }

                            int? orderMWID = item.MwId;

                            ExecuteResult<OrderModel> result;
                            // A history row means the order was uploaded before, so it is patched.
                            // With no row it is created.
                            if (item.RegHistoryId != null)
                            {
                                // A history row without a Mobile Worker id is resolved by mapping
                                // on the order key. If Mobile Worker has no such order, the row is
                                // deleted and the record counts as OK, so the next run takes the
                                // create path.
                                if (orderMWID == null || orderMWID == 0)
                                {
                                    var mapRes = objRhhl.MapMwId(model.OrderKey, string.Empty, (int)Global.Common.RegistryHistoryTypes.Order);

                                    if (mapRes.IsError)
                                    {
                                        OnMessage(mapRes.ErrorMessage);
                                        recResItem.StatusDescription = mapRes.ErrorMessage;
                                        recResItem.Status = SyncHandlerStatus.Error;
                                        recRes.Add(recResItem);
                                        continue;
                                    }
                                    else if (mapRes.IsNoDataReturned)
                                    {
                                        objRhhl.DeleteRegistryHistoryItem(model.OrderKey, (int)Global.Common.RegistryHistoryTypes.Order);
                                        string outt = $"FEIL: {model.OrderKey} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                        OnMessage(outt);
                                        recResItem.StatusDescription = outt;
                                        recResItem.Status = SyncHandlerStatus.OK;
                                        recRes.Add(recResItem);
                                        continue;
                                    }
                                    orderMWID = mapRes.MwId;
                                }
                                result = client.PATCH<OrderModel>($"Orders/{orderMWID}", model);
                                // When Mobile Worker rejects the Uni start date as later than its
                                // stored finish date, the patch is retried once without Start and
                                // End. The retry's result replaces the first one.
                                if (result.Success == false && result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ValidationMsgStartDateCannotBeGreaterThanFinish) == true)
                                {
                                    string outt = $"INFO: {model.OrderKey} - '{model.Name}' Uni Start dato er høyere en Mobile Worker Slutt dato og er blokkert fra opplastning.\r\nFor å synkronisere slutt og start dato, definer begge feltene i Uni, nullstill sluttdato funnet i Mobile Worker eller sett Uni Start dato til lavere dato en Slutt dato i Mobile Worker.\r\nPrøver å eksportere ordre på nytt uten Start og Slutt dato...";
                                    OnMessage(outt);
                                    model.Start = null;
                                    model.End = null;
                                    result = client.PATCH<OrderModel>($"Orders/{orderMWID}", model);
                                }
                            }
                            else
                            {

                                // res stays as constructed unless the POST fails with
                                // ExtIdAlreadyUsed, in which case the existing order is mapped by
                                // its key.
                                result = client.POST<OrderModel>("Orders", model);
                                RegistryHistoryHelpLib.MappingResult res = new RegistryHistoryHelpLib.MappingResult();
                                if (result.Success == false)
                                {
                                    if (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
                                    {
                                        OnMessage($"INFO: Prøvde å opprette {model.OrderKey} - {model.Name} men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");

                                        res = objRhhl.MapMwIdFromKey(model.OrderKey, (int)Global.Common.RegistryHistoryTypes.Order);

                                        if (res.IsError)
                                        {
                                            OnMessage(res.ErrorMessage);
                                            recResItem.StatusDescription = res.ErrorMessage;
                                            recResItem.Status = SyncHandlerStatus.Error;
                                            recRes.Add(recResItem);
                                            continue;
                                        }
                                        else if (res.IsNoDataReturned)
                                        {
                                            string outt = $"FEIL: {model.OrderKey} - {model.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                            OnMessage(outt);
                                            recResItem.StatusDescription = outt;
                                            recResItem.Status = SyncHandlerStatus.OK;
                                            recRes.Add(recResItem);
                                            continue;
                                        }
                                    }
                                }

                                // After a successful create or a key mapping, a second PATCH sets
                                // OrderExtId from the order number and company number.
                                if (result.Success || res.IsRetrievedSuccessfully)
                                {
                                    model.OrderExtId = HelpFunctions.MakeExtId(item.Ordrenr, sm.MobileWorker_CompanyNumber);
                                    if (result.Success)
                                    {
                                        orderMWID = result.Data.OrderId;
                                    }
                                    else
                                    {
                                        orderMWID = res.MwId;
                                    }

                                    var res2 = client.PATCH<OrderModel>($"Orders/{orderMWID}", model);
                                    // If the create succeeded but the ExtId patch failed, the POST
                                    // result is kept and the order still counts as uploaded. If
                                    // the patch succeeded, its result replaces the POST result.
                                    if (result.Success && !res2.Success)
                                    {
                                        OnMessage($"INFO: {model.OrderKey} - {model.Name} ble eksportert men feilet å sette ExtId for SyncPoint");
                                    }
                                    else if (res2.Success)
                                    {
                                        result = res2;
                                    }
                                }

                                // Runs on every create attempt, whatever its outcome, so the
                                // order's notes are touched as soon as creation is attempted.
                                TriggerRelatedOrderItems(item.Ordrenr, sm);
                            }

                            

                            // On success, three local updates follow in order: the order head is
                            // marked exported with a sync time, the reporting row gets the Mobile
                            // Worker id, status and responsible employee, and the history row
                            // records the upload with the returned id and modify date.
                            if (result.Success)
                            {
                                OnMessage(string.Format("Ordre \"{0} - {1}\" oppdatert.", item.Ordrenr, model.Name), Common.Utils.MSLog.MSLogType.Debug);
                                recResItem.Status = SyncHandlerStatus.OK;
                                recResItem.StatusDescription = "OK";

                                var regValues = new Dictionary<string, object>();
                                regValues.Add("Exported", -1);
                                regValues.Add("SyncDate", DateTime.Now);
                                sm.Connection.UpdateOrInsert("t..mw_OrdreHead", "OrdreNr", item.Ordrenr, regValues);

                                var regValuesReporting = new Dictionary<string, object>();
                                regValuesReporting.Add("MobileWorkerId", result.Data.OrderId);
                                regValuesReporting.Add("Status", result.Data.WorkStatus);
                                if (result.Data.SupervisorId.HasValue)
                                {
                                    // The reverse lookup returns a string. A parse failure leaves
                                    // UniId at 0, so ResponsibleEmpNo is omitted rather than
                                    // written as 0.
                                    int.TryParse(objRhhl.FindUniIdFromMwId(result.Data.SupervisorId.Value, string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee), out int UniId);
                                    if (UniId > 0)
                                    {
                                        regValuesReporting.Add("ResponsibleEmpNo", UniId);
                                    }
                                }

                                sm.Connection.UpdateOrInsert("t..Reporting_MW_Order", "UniOrderNo", item.Ordrenr, regValuesReporting);

                                objRhhl.UpdateOrInsertRegistryHistoryItem(item.Ordrenr.ToString(), (int)Global.Common.RegistryHistoryTypes.Order, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, result.Data.OrderId, result.Data.ModifyDate);

                                // Orders ended in Uni are closed in Mobile Worker after the
                                // upload; CloseOrderOnMobileWorker logs a failure instead of
                                // throwing.
                                if (item.ms_avsluttet)
                                {
                                    var order = result.Data;
                                    CloseOrderOnMobileWorker(client, order);
                                }
                            }
                            else
                            {
                                // Mobile Worker already has the item but no local history row
                                // exists. A row without ids is written so the next run takes the
                                // update path and maps the id. Status remains Error for this run.
                                if (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ItemAlreadyExists) == true)
                                {
                                    recResItem.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                    OnMessage($"Opplasting av ordre {item.Ordrenr} - {item.Name} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                    objRhhl.UpdateOrInsertRegistryHistoryItem(item.Ordrenr.ToString(), (int)Global.Common.RegistryHistoryTypes.Order, "1", "");
                                }
                                else if (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
                                {
                                    recResItem.StatusDescription = "Item is deleted on MobileWorker and is marked as deleted in Uni";
                                    OnMessage($"Opplasting av ordre {item.Ordrenr} - {model.Name} feilet på grun av orderen er slettet på MobileWorker. Da orderen er også merket som slettet i Uni blir den herved bli eksludert fra synkronisering.");
                                    objRhhl.DeleteRegistryHistoryItem(item.Ordrenr.ToString(), (int)Global.Common.RegistryHistoryTypes.Order);
                                }
                                else
                                {
                                    OnMessage($"Ordre \"{item.Ordrenr} - {item.Name}\" opplasting feilet: {result.Message}", Common.Utils.MSLog.MSLogType.Failure);
                                }
                            }
                        }
                        catch (Exception ex1)
                        {
                            var text = string.Format("FEIL: En generell feil oppstod under opplastning av ordre {0}: {1}",
                                item.Ordrenr, ex1);
                            OnMessage(text);
                            recResItem.StatusDescription = text;
                            recResItem.Status = SyncHandlerStatus.Error;
                        }

                        // Paths that exit through continue above add their own result and also
                        // skip the lock refresh below.
                        recRes.Add(recResItem);

                        // Every tenth row the settings lock is requested again; a failure is
                        // logged and does not stop the pass.
                        if (i % 10 == 0)
                        {
                            try
                            {
                                sm.SettingProvider.GetLock();
                            }
                            catch (Exception ex)
                            {
                                OnMessage(ex.Message, Common.Utils.MSLog.MSLogType.Failure);
                            }
                        }
                    }

                    // The new watermark is the latest LastEdit in the whole result set, including
                    // skipped and failed orders. Nulls count as the current watermark. For
                    // example, a watermark of 2020-01-01 and rows edited on 2020-03-05 and
                    // 2020-02-01 give 2020-03-05. Failed orders come back through FailedIds.
                    var ActualiDT = list.Max(x => x.LastEditDateTime.GetValueOrDefault(BiggestDT));
                    BiggestDT = ActualiDT > BiggestDT ? ActualiDT : BiggestDT;
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message.ToString();

                OnMessage(ex.ToString(), Common.Utils.MSLog.MSLogType.Failure);

                sm.DisableAllHandlersinThisSession = true;

                BiggestDT = LastRegSDT;
            }

            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recRes,
                LastChange = BiggestDT
            };
        }

        /// <summary>
        /// Returns true only when Mobile Worker has a user with this id who is both Active and a
        /// supervisor. A missing result or a missing user gives false; a failed request throws
        /// instead.
        /// </summary>
        private bool IsAllowSetSupervisor(MWClient client, int userId)
        {
            var query = OQuery.From("Users").Where($"item => item.UserId eq {userId}").Take(1);
            var u = client.GET<List<UserModel>>(query.ToString());

            if (u.Success == false)
            {
                throw new Exception($"IsUserActiveOnMobileWroker failed: {u.Message}");
            }

            if (u.Data == null)
            {
                return false;
            }

            var mwUser = u.Data.FirstOrDefault();

            if (mwUser != null)
            {
                // IsSupervisor is read with .Value, so an active user returned without that flag
                // throws.
                return mwUser.Status == UserStatusEnum.Active ? mwUser.IsSupervisor.Value : false;
            }

            return false;
        }

        /// <summary>
        /// Sends the close request only when the order is not already Closed. The body is an empty
        /// OrderModel because the order id is in the path; a failure is logged, not thrown.
        /// </summary>
        private void CloseOrderOnMobileWorker(MWClient client, OrderModel order)
        {
            if (order.WorkStatus != WorkStatusEnum.Closed)
            {
                var ret = client.POST($"CloseOrders/{order.OrderId}", new OrderModel());
                if (ret.Success == false)
                {
                    OnMessage("Close of order " + order.OrderKey + " failed! : " + ret.Message, Common.Utils.MSLog.MSLogType.Failure);
                }
            }
        }
    
        /// <summary>
        /// Sets FK_Type to its own value on the Notes rows linked to this order number. The rows
        /// count as updated without any data change, so any update trigger or change tracking on
        /// that table sees them as edited.
        /// </summary>
        private void TriggerRelatedOrderItems(int orderNr, MWWSyncManager sm)
        {
            // Opens its own Uni connection, because the connection used for the main query was
            // disposed before the loop began.
            using (var connection = sm.UniConnectionInfo.OpenConnection())
            {
                connection.Execute(@"UPDATE c..Notes SET FK_Type = FK_Type WHERE FK_ID = @Ordernr AND FK_Type = 'ordre.ordrenr'", new { Ordernr = orderNr });
            }
        }
        #endregion
    }
}
