/*
 * Uploads customers (DEBITOR rows) to Mobile Worker. DoSync reads customers edited after the
 * stored watermark or listed as failed retries, together with address, phones, e-mail, contact and
 * registry history. It skips customers whose download time is not older than their last edit. Each
 * remaining customer either patches an existing Mobile Worker customer or is created, falling back
 * to mapping an existing customer by key when the key is already taken. New or mapped customers
 * then receive an ExtId through a second PATCH. Outcomes go back into registry history and the
 * per-customer result list, and the watermark advances to the newest LastEdit read.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Dapper;
using MWIntegration.Model;
using MWIntegration.Model.Enums;
using MWIntegrationClient;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW
{
    class MWWCustomersUploadHandler : MWSyncCommonHandler
    {
        public override int Type => (int)RegistryTypes.MWWCustomersUpload;

        public MWWCustomersUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = nameof(MWWCustomersUploadHandler);
            this.DisplayName = "Kunder - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = this.SyncManager as MWWSyncManager;
            SyncHandlerStatus status = SyncHandlerStatus.Ok;
            string statusDescription = "Status description";
            List<SyncRecordResult> resultRecords = new List<SyncRecordResult>();
            DateTime oldestDateAllowed = new DateTime(1999, 1, 1, 0, 0, 0, 0);

            // A missing or pre-1999 watermark means a full load from the floor date, and only then
            // are inactive customers excluded. Incremental runs include inactive customers, so a
            // deactivation is uploaded with IsActive false. Example: a null LastChange becomes
            // DateTime.MinValue, fails the floor test, and sets FetchOnlySinceDeletedFlagWasAdded
            // to false.
            DateTime? LastChange = args.LastChange ?? DateTime.MinValue;
            DateTime BiggestDT = DateTime.Now;
            bool FetchOnlySinceDeletedFlagWasAdded = true;
            if (LastChange < oldestDateAllowed)
            {
                FetchOnlySinceDeletedFlagWasAdded = false;
                LastChange = oldestDateAllowed;
            }

            BiggestDT = LastChange.Value;
            int progressCounter = 0;

            // Reported once before the query, so the display updates even when no rows come back.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName)));

            // FailedID'd records (check if we are in a retry)
            List<object> IncludeIDsAsList = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).DefaultIfEmpty(-1).ToList();

            // Retries are matched on Kontonr, and the -1 default keeps the IN list non-empty.
            var updateIfStatement = "AND (convert(datetime,d.sist_oppdatert,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Kontonr IN @FailedIds)";
            if (!FetchOnlySinceDeletedFlagWasAdded)
            {
                updateIfStatement += " AND ISNULL(d.Ikke_Aktiv,0)=0";
            }

            // The left join to registry history leaves RegHistoryId and MWId null for customers
            // never uploaded, which selects the insert path below. Rows whose history is marked
            // Deleted are excluded. The two phone joins differ only in phonetype, one feeding
            // Phone and the other MobilePhone.
            var queryString = $@"
set dateformat dmy;
select d.Kontonr,
dna.Name,
d.MVANr,
d.Kommentar,
ISNULL(Ikke_Aktiv,0) Ikke_Aktiv,
daddr.Address,
daddr.Address2,
daddr.postal_code,
daddr.city,
land.Landkode Country_code,
dph.Phone,
dph2.Phone MobilePhone,
demail.mailadr,
cna.Name ContactName,
rh.ID RegHistoryId,
rh.MWId,
rh.downloadedAt AS DownloadedAt,
d.sist_oppdatert AS LastEdit,
d.OBS_Text,
ISNULL(CONVERT(int, d.KredittGrense), 0) AS CreditStatus
from c..DEBITOR d
inner join c..c_name dna ON d.NameId = dna.ID
left join c..c_address daddr ON daddr.namelink = d.NameId and daddr.delivery <> 0
left join c..c_Phone dph ON dph.NameLink = d.NameID and dph.standard <> 0 and dph.phonetype = 150101
LEFT JOIN c..c_Phone dph2 ON dph2.NameLink = d.NameId AND dph2.standard <> 0 AND dph2.phonetype = 150102
left join c..c_email demail ON demail.namelink = d.NameID and demail.standard <> 0
left join c..c_contacts c ON c.FK_ID = d.KontoNr and c.standard <> 0
left join c..c_Name cna ON cna.ID = c.Namelink
left join utool..Landkoder land on land.Landkode Collate Database_Default = daddr.Country_code Collate Database_Default
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = d.Kontonr AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.Customer}
WHERE 1=1
AND ISNULL(rh.Deleted, 0) <> 1
{updateIfStatement}
";

            try
            {
                List<UniCustomerModel> dataList = new List<UniCustomerModel>();
                using (DbConnection conn = syncManager.UniConnectionInfo.OpenConnection())
                {
                    dataList = conn.Query<UniCustomerModel>(queryString, new { LastRegisterCompleted = LastChange.Value.DateTime2CustomStringFormat(), FailedIds = IncludeIDsAsList }).ToList();
                }

                if (dataList.Count > 0)
                {
                    MWClient client = syncManager.integrationClient;
                    RegistryHistoryHelpLib registryHelpLib = new RegistryHistoryHelpLib(syncManager.Connection, client, syncManager.SyncConnectionInfo, syncManager.MobileWorker_CompanyNumber);

                    foreach (UniCustomerModel s in dataList)
                    {
                        progressCounter++;

                        // A customer whose download time, converted to local time, is at or after
                        // its LastEdit is skipped with no progress event and no result record,
                        // although its counter has already advanced.
                        if (s.DownloadedAt.HasValue &&
                            s.LastEdit.HasValue &&
                            s.DownloadedAt.Value.LocalDateTime >= s.LastEdit.Value)
                        {
                            // Customer is in sync, not changed.
                            continue;
                        }

                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, progressCounter, dataList.Count, DisplayName)));

                        SyncRecordResult resultRecord = new SyncRecordResult();
                        resultRecord.PK = s.Kontonr;
                        resultRecord.Status = SyncHandlerStatus.Error;
                        resultRecord.StatusDescription = "Failed!";

                        var uploadItem = new CustomerModel();
                        uploadItem.CustomerKey = $"{s.Kontonr}";
                        uploadItem.IsActive = !s.Ikke_Aktiv;
                        uploadItem.Name = s.Name;
                        uploadItem.OrganizationNumber = s.MVANr;
                        uploadItem.Notes = s.Obs_Text;
                        // A KredittGrense of -1 blocks the customer; any other value is OK,
                        // including a null limit, which the query turns into 0.
                        uploadItem.CreditStatus = s.CreditStatus == -1 ? CreditStatusEnum.Block : CreditStatusEnum.OK;
                        // Values that fail validation are sent as empty strings rather than left
                        // unset.
                        uploadItem.Phone = HelpFunctions.ValidatePhoneNumber(s.Phone) ? s.Phone : string.Empty;
                        uploadItem.MobilePhone = HelpFunctions.ValidatePhoneNumber(s.MobilePhone) ? s.MobilePhone : string.Empty;
                        uploadItem.Email = HelpFunctions.ValidateEmail(s.MailAdr) ? s.MailAdr : string.Empty;
                        uploadItem.City = s.City;
                        uploadItem.PostCode = s.Postal_Code;
                        uploadItem.Street = s.Address;
                        // When contact-person sync is disabled, ContactPerson stays unset on the
                        // upload model.
                        if (!syncManager.SyncConnectionInfo.DisableSyncOfCustomerContactPerson)
                        {
                            uploadItem.ContactPerson = s.ContactName;
                        }
                        // A blank country code leaves CountryCode unset.
                        if (!string.IsNullOrWhiteSpace(s.Country_Code))
                        {
                            uploadItem.CountryCode = string.IsNullOrWhiteSpace(s.Country_Code) ? string.Empty : s.Country_Code;
                        }

                        int? mwId = s.MwId;
                        int? regHistoryId = s.RegHistoryId;

                        ExecuteResult<CustomerModel> result;

                        // HAS entry in reg history
                        if (regHistoryId != null && (mwId == null || mwId == 0))
                        {
                            // If Mobile Worker no longer has the customer, the history row is
                            // deleted and the record counts as Ok. The next time the customer is
                            // selected, it has no history and takes the insert path.
                            var mappingResult = registryHelpLib.MapMwId(s.Kontonr.ToString(), typeRef: (int)Global.Common.RegistryHistoryTypes.Customer);
                            if (mappingResult.IsError)
                            {
                                this.OnMessage(mappingResult.ErrorMessage);
                                resultRecord.StatusDescription = mappingResult.ErrorMessage;
                                resultRecord.Status = SyncHandlerStatus.Error;
                                resultRecords.Add(resultRecord);
                                continue;
                            }

                            if (mappingResult.IsNoDataReturned)
                            {
                                registryHelpLib.DeleteRegistryHistoryItem(s.Kontonr.ToString(), (int)Global.Common.RegistryHistoryTypes.Customer);
                                var descr = $"FEIL: {uploadItem.CustomerKey} - {uploadItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                this.OnMessage(descr);
                                resultRecord.StatusDescription = descr;
                                resultRecord.Status = SyncHandlerStatus.Ok;
                                resultRecords.Add(resultRecord);
                                continue;
                            }

                            mwId = mappingResult.MwId;
                        }

                        // IS UPDATE
                        if (regHistoryId != null)
                        {
                            // HAS register history ID and MWid !!! Update in MW
                            result = client.PATCH<CustomerModel>($"Customers/{mwId}", uploadItem);
                        }

                        // Is insert OR restore data
                        else
                        {
                            // Insert new
                            result = client.POST<CustomerModel>("Customers", uploadItem);

                            // Stays at its default when the POST succeeds or fails for any reason
                            // other than ExtIdAlreadyUsed.
                            var restoreDataResult = new RegistryHistoryHelpLib.MappingResult();

                            if (!result.Success)
                            {
                                // ExtIdAlreadyUsed triggers a lookup by CustomerKey. A key whose
                                // data is gone ends the record as Ok without an upload.
                                var keyAlreadyTaken = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed);
                                if (keyAlreadyTaken == true)
                                {
                                    // restore
                                    this.OnMessage("INFO: Prøvde å opprette " + uploadItem.CustomerKey + " - " + uploadItem.Name + " men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
                                    restoreDataResult = registryHelpLib.MapMwIdFromKey(uploadItem.CustomerKey, (int)Global.Common.RegistryHistoryTypes.Customer);
                                    if (restoreDataResult.IsError)
                                    {
                                        this.OnMessage(restoreDataResult.ErrorMessage);
                                        resultRecord.StatusDescription = restoreDataResult.ErrorMessage;
                                        resultRecord.Status = SyncHandlerStatus.Error;
                                        resultRecords.Add(resultRecord);
                                        continue;
                                    }

                                    if (restoreDataResult.IsNoDataReturned)
                                    {
                                        var descr = "FEIL: " + uploadItem.CustomerKey + " - " + uploadItem.Name + " kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
                                        this.OnMessage(descr);
                                        resultRecord.StatusDescription = descr;
                                        resultRecord.Status = SyncHandlerStatus.Ok;
                                        resultRecords.Add(resultRecord);
                                        continue;
                                    }
                                }
                            }

                            // Both a fresh insert and a mapped existing customer get CustomerExtId
                            // from MakeExtId with the company number, sent by a second PATCH of
                            // the full model.
                            if (result.Success || restoreDataResult.IsRetrievedSuccessfully)
                            {
                                uploadItem.CustomerExtId = HelpFunctions.MakeExtId($"{s.Kontonr}", syncManager.MobileWorker_CompanyNumber);

                                if (result.Success)
                                {
                                    mwId = result.Data.CustomerId;
                                }
                                else
                                {
                                    mwId = restoreDataResult.MwId;
                                }

                                ExecuteResult<CustomerModel> resultExtIdUpdate = client.PATCH<CustomerModel>($"Customers/{mwId}", uploadItem);

                                // If the insert worked but the ExtId PATCH failed, the POST result
                                // is kept, so the customer still counts as uploaded. A successful
                                // PATCH replaces the POST result. On the mapping path a failed
                                // PATCH leaves the failed POST result, which is handled as an
                                // error below.
                                if (result.Success && !resultExtIdUpdate.Success)
                                {
                                    this.OnMessage("INFO: " + uploadItem.CustomerKey + " - " + uploadItem.Name + " ble eksportert men feilet å sette ExtId for SyncPoint");
                                }
                                else if (resultExtIdUpdate.Success)
                                {
                                    result = resultExtIdUpdate;
                                }
                            }
                        }

                        if (result.Success)
                        {
                            this.OnMessage($"Kunde {s.Kontonr} - {s.Name} oppdatert.", MSLogType.Info);

                            resultRecord.Status = SyncHandlerStatus.Ok;
                            resultRecord.StatusDescription = "OK";

                            // The MwId and ModifyDate stored in history come from whichever
                            // response result holds at this point.
                            registryHelpLib.UpdateOrInsertRegistryHistoryItem($"{s.Kontonr}", (int)Global.Common.RegistryHistoryTypes.Customer, "1", "", options: UpdateRegistryHistoryOptions.SetUploadedAt, mwId: result.Data.CustomerId, optionalDate: result.Data.ModifyDate);
                        }
                        else
                        {
                            // Only ItemAlreadyExists writes a history row without SetUploadedAt,
                            // and the record stays at its initial Error status.
                            var unableToUploadBecauseMissingItemsInRegisterHistory = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists);
                            if (unableToUploadBecauseMissingItemsInRegisterHistory == true)
                            {
                                resultRecord.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
                                this.OnMessage($"Opplasting av kunde {s.Kontonr} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
                                registryHelpLib.UpdateOrInsertRegistryHistoryItem($"{s.Kontonr}", (int)Global.Common.RegistryHistoryTypes.Customer, "1", "", options: UpdateRegistryHistoryOptions.None);
                            }
                            else
                            {
                                this.OnMessage($"Kunde {s.Kontonr} - {s.Name}  opplasting feilet: " + result.Message, MSLogType.Error);
                                // Fatal errors are ORed into the session flag, so later non-fatal
                                // responses cannot clear it.
                                syncManager.DisableAllHandlersinThisSession |= result.FatalError;
                            }
                        }

                        resultRecords.Add(resultRecord);

                        // Every tenth counted row renews the setting provider lock. The counter
                        // includes skipped customers, so if the tenth row was skipped, no renewal
                        // happens at that point. A failure to get the lock is logged and the loop
                        // continues.
                        if (progressCounter % 10 == 0)
                        {
                            try { syncManager.SettingProvider.GetLock(); } catch (Exception ex2) { this.OnMessage(ex2.Message, MSLogType.Error); }
                        }
                    }

                    // A null LastEdit counts as the current watermark, so it cannot lower the
                    // maximum, and skipped customers also take part. Example: watermark T and rows
                    // at T+2, null and T+5 give T+5.
                    var dtmax = dataList.Max(x => x.LastEdit ?? BiggestDT);
                    BiggestDT = dtmax > BiggestDT ? dtmax : BiggestDT;
                }
            }
            catch (Exception ex)
            {
                // Any exception returns Error with the incoming watermark unchanged and disables
                // all handlers in the session; result records gathered so far are still returned.
                status = SyncHandlerStatus.Error;
                statusDescription = ex.Message;
                this.OnMessage(ex.ToString(), MSLogType.Error);
                BiggestDT = (DateTime)LastChange;
                syncManager.DisableAllHandlersinThisSession = true;
            }

            return new SyncRegisterResult() { Status = status, StatusDescription = statusDescription, RecordResults = resultRecords, LastChange = BiggestDT };
        }
    }
}
