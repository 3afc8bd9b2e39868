/*
 * Pulls approved, not yet exported hour tasks from the MW API and turns each task event into a row
 * in t..Import_TransMain, then marks the task exported on MW. DoSync runs a one-time
 * reconciliation, then collects tasks in pages of 500 plus previously failed task ids. For each
 * task it resolves order and employee and fills dimension fields from tags, cost center and
 * department. It then qualifies the task's events and saves each event in its own transaction.
 * Tasks are selected by their export flag rather than by date, so the LastChange returned is the
 * clamped input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Fennotor.Connections.Uni;
using MWIntegration.Model;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Utils.Caching;
using System.Data;
using Fennotor.Import;
using System.Data.SqlClient;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Global;
using Fennotor.Sync.MWW.Global.Model;
using MWIntegrationClient;

namespace Fennotor.Sync.MWW
{
    // Task is a mobileWorker hour record. Info: we only export hours to uni that are APPROVED
    internal class MWWHoursDownloadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Department lookups for ExtractDepartamentAsHourDimensionData. The cache is rebuilt at
        /// the start of each DoSync, so department data lasts for one run only.
        /// </summary>
        private Cache<int, DepartmentModel> _departments;

        public override int Type
        { get { return (int)RegistryTypes.MWWHoursDownload; } }

        public MWWHoursDownloadSyncHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            Name = "MWWHoursDownloadSyncHandler";
            DisplayName = "Timer - Nedlasting";
            Description = DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            MWWSyncManager sm = SyncManager as MWWSyncManager;
            MWClient client = sm.integrationClient;

            #region Cache Departments
            // The loader fetches one department by id and throws when the call fails or returns
            // nothing. ExtractDepartamentAsHourDimensionData expects such failures as
            // CacheFetchException and turns them into a failed task.
            _departments = new QCache<int, DepartmentModel>("Department", (key) =>
            {
                ExecuteResult<List<DepartmentModel>> departmentResult = client.GET<List<DepartmentModel>>(OQuery.From("Departments").Where($"m => m.DepartmentId eq {key}").ToString());

                if (!departmentResult.Success || (departmentResult.Data == null) || (departmentResult.Data.Count < 1))
                {
                    throw new Exception($"Failed retrieve Departament. DepartamentId {key}. {departmentResult.Message}");
                }

                return departmentResult.Data.First();
            });
            #endregion
            //
            SyncHandlerStatus status = SyncHandlerStatus.OK;
            string description = "Status description";
            List<SyncRecordResult> results = new List<SyncRecordResult>();
            DateTime defaultLastChange = new DateTime(1999, 1, 1);
            // A null or earlier LastChange is clamped to 1 Jan 1999. thisKnownLastChanged is not
            // advanced later, so the value returned equals the clamped input.
            DateTime lastChange = args.LastChange ?? defaultLastChange;
            DateTime thisKnownLastChanged;
            int processCounter;
            //
            if (lastChange < defaultLastChange)
            {
                lastChange = defaultLastChange;
            }
            thisKnownLastChanged = lastChange;
            processCounter = 0;

            //0 startsiden, 100 = total antall.
            OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName))); 

            try
            {
                // hvis vi har importert hours før, sjekk at alle er eksportert til mobileworker, spesielt for de tilfellene at vi ikke fikk eksportert eksisterende hours i ny import/eksport metode.
                CheckHoursDownloadedFromMW(sm);
                //
                List<TaskModel> hoursList = new List<TaskModel>();
                bool terminateHoursDownloadLoop = false;
                
                int pageNumber = 0;
                while (!terminateHoursDownloadLoop)
                {
                    // Page n skips 500 × n tasks, e.g. page 2 starts at the 1001st. No task is
                    // marked exported until after this loop, so the filtered set does not shrink
                    // while it is being paged.
                    ExecuteResult<List<TaskModel>> hoursResult = client.GET<List<TaskModel>>(OQuery.From("Tasks").Where("m => m.IsExported eq false and m.IsApproved eq true").Skip(500 * pageNumber).Take(500).ToString());

                    // A failed page ends paging but keeps tasks from earlier pages. The run's
                    // status is not changed to Error.
                    if (!hoursResult.Success)
                    {
                        OnMessage("Failed download hours. Error: " + hoursResult.Message, MSLogType.Error);
                        break;
                    }

                    //legg til liste
                    if (hoursResult.Success && hoursResult.Data != null)
                    {
                        hoursResult.Data.ForEach(t => hoursList.Add(t));

                        // A short page ends paging. A successful page with null Data adds nothing
                        // and moves on to the next page.
                        if (hoursResult.Data.Count < 500)
                        {
                            break;
                        }
                    }

                    pageNumber++;

                    // Caps paging at 500 pages, which is at most 250,000 tasks per run.
                    if (pageNumber >= 500)
                    {
                        terminateHoursDownloadLoop = true; // noe er veldig feil, mest sannsynlig feil ved sjekken i tidligere punkt eller bare at disse tasksene forblir på mw. +100 000 timerader skal det jo ikke gå på en dag.
                    }
                }

                // noen av hours som vi har problemer med overføring skal vi overføre på nytt hver gang, de tar ikke hensyn til lastChange fordi å importen til uni feiler i tre dagen men nedlastingen til uni lykkes i helgen som kommer (uke 45 - da jeg skriver). og etterpå lastChange er end an hourtask.LastChanged
                if (args.IncludeIDs.Count > 0)
                {
                    foreach (SyncFailedRecord failedItem in args.IncludeIDs)
                    {
                        int failId = 0;
                        if (int.TryParse(failedItem.ID.ToString(), out failId) && !hoursList.Where(t => t.TaskId == failId).Any()) // det er ikke fler
                        {
                            ExecuteResult<List<TaskModel>> hoursResult = client.GET<List<TaskModel>>(OQuery.From("Tasks").Let("failId", failId).Where("item => item.TaskId eq $failId").ToString());

                            if (!hoursResult.Success)
                            {
                                OnMessage("Failed download hours by TaskId. Error: " + hoursResult.Message, MSLogType.Error);
                            }

                            if (hoursResult.Success && hoursResult.Data != null)
                            {
                                hoursResult.Data.ForEach(t => hoursList.Add(t));
                            }
                        }
                    }
                }

                if (hoursList != null && hoursList.Count > 0)
                {
                    #region convenient variables and data structures
                    // These dictionaries are reused across tasks. Each Extract helper clears its
                    // own dictionary first, and fields is cleared per event.
                    Dictionary<string, object> fields = new Dictionary<string, object>();
                    Dictionary<string, object> dictionaryToFillUpTags = new Dictionary<string, object>();
                    Dictionary<string, int> dictionaryToFillUpTagAsDim = new Dictionary<string, int>();
                    Dictionary<string, int> dictionaryToFillUpDepartament = new Dictionary<string, int>();
                    // Both ids are 0 when the setting is null or deactivated. The cost center and
                    // department extraction only act on ids above 0.
                    int dimensionTypeIdForCostCenterAsDimension = GetCostCenterAsDimensionTypeIdFromSyncSettings(sm);
                    int dimensionTypeIdForDepartmentAsDimension = GetDepartamentAsDimensionTypeIdFromSyncSettings(sm);
                    #endregion

                    foreach (TaskModel task in hoursList)
                    {
                        processCounter++;

                        #region hopp over Task hvis det finnes feil
                        int orderId;
                        RegistryHistoryHelpLib regHistService = new RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);
                        // The order comes from registry history first and otherwise from the id
                        // part of the order's ExtId. OrderId must have a value, or the exception
                        // ends the whole run in the outer catch.
                        if (!int.TryParse(regHistService.FindUniIdFromMwId(task.OrderId.Value, String.Empty, (int)Global.Common.RegistryHistoryTypes.Order), out orderId))
                        {
                            if (!int.TryParse(Helpers.HelpFunctions.ExtractIdFromExtId(task.OrderExtId), out orderId))
                            {
                                // The PK is the TaskId, the same id the failed-record fetch above
                                // parses from IncludeIDs.
                                results.Add(new SyncRecordResult { PK = task.TaskId, Status = SyncHandlerStatus.Error, StatusDescription = "Missing order nr" });
                                OnMessage($"Skipping download hour record {task.TaskId} as order is not imported yet. Will try next time.", MSLogType.Info);
                                continue;
                            }
                        }
                        //
                        int employeeId;
                        // The employee is resolved the same way as the order: registry history by
                        // UserId first, then the ExtId.
                        if (!int.TryParse(regHistService.FindUniIdFromMwId(task.UserId, String.Empty, (int)Global.Common.RegistryHistoryTypes.Employee), out employeeId))
                        {
                            if (!int.TryParse(Helpers.HelpFunctions.ExtractIdFromExtId(task.UserExtId), out employeeId))
                            {
                                results.Add(new SyncRecordResult { PK = task.TaskId, Status = SyncHandlerStatus.Error, StatusDescription = "Missing employee nr" });
                                OnMessage("Timer " + task.TaskId.ToString() + " - '" + task.Description + "' nedlasting feilet: ikke funnet ansatt.", MSLogType.Info);
                                continue;
                            }
                        }
                        //
                        ProccesResult proTagRes = ExtractFromTags(task.Tags, dictionaryToFillUpTags, client);
                        if (proTagRes.IsSuccess)
                        {
                            // do nothing
                        }
                        else
                        {
                            results.Add(new SyncRecordResult { PK = task.TaskId, Status = SyncHandlerStatus.Error, StatusDescription = "Retrieve Tag info failed!" });
                            OnMessage("Timer " + task.TaskId.ToString() + " - '" + task.Description + "' nedlasting feilet: " + proTagRes.Message, MSLogType.Error);
                            continue; // skip this hour
                        }
                        //
                        ProccesResult proCostRes = ExtractCostCenterAsHourDimensionData(task.CostCenterId, dimensionTypeIdForCostCenterAsDimension, dictionaryToFillUpTagAsDim, client, regHistService, sm);
                        if (proCostRes.IsSuccess)
                        {
                            // do nothing
                        }
                        else
                        {
                            results.Add(new SyncRecordResult { PK = task.TaskId, Status = SyncHandlerStatus.Error, StatusDescription = "Retrieve CostCenter info failed!" });
                            OnMessage("Timer " + task.TaskId.ToString() + " - '" + task.Description + "' nedlasting feilet: " + proCostRes.Message);
                            continue; // skip this hour
                        }
                        //
                        ProccesResult proDepRes = ExtractDepartamentAsHourDimensionData(task.DepartamentId, dimensionTypeIdForDepartmentAsDimension, dictionaryToFillUpDepartament, client, regHistService);
                        if (proDepRes.IsSuccess)
                        {
                            // do nothing
                        }
                        else
                        {
                            results.Add(new SyncRecordResult { PK = task.TaskId, Status = SyncHandlerStatus.Error, StatusDescription = "Retrieve Departament info failed!" });
                            OnMessage("Timer " + task.TaskId.ToString() + " - '" + task.Description + "' nedlasting feilet: " + proDepRes.Message, MSLogType.Error);
                            continue; // skip this hour
                        }
                        #endregion

                        // reset in iteration
                        List<ExtendedTaskEvent> qualifiedTaskEvents = new List<ExtendedTaskEvent>();

                        int unimportableTaskEventCount = 0;
                        // First pass: resolve and classify every event before anything is saved,
                        // because RecalcInvoiceableHours needs all of a task's events at once.
                        foreach (TaskEventModel te in task.TaskEvents) // antall timelinjer, med qty, hr, (alle per dag)
                        {
                            string hourTypeRef = string.Empty;
                            // The hour type comes from registry history, or from the id part of
                            // the event's ExtId when that lookup is blank.
                            string hTypeRef = regHistService.FindUniIdFromMwId(te.TaskEventTypeId, String.Empty, (int)Global.Common.RegistryHistoryTypes.HourType);
                            string hTypeExtRef = Helpers.HelpFunctions.ExtractIdFromExtId(te.TaskEventTypeExtId);
                            hourTypeRef = string.IsNullOrWhiteSpace(hTypeRef) ? hTypeExtRef : hTypeRef;
                            if (string.IsNullOrWhiteSpace(hourTypeRef))
                            {
                                // The condition reduces to IsWorkHours or (not IsHours and not
                                // IsEvent). For example, an event with IsHours set and IsWorkHours
                                // clear is dropped silently. An event that meets the condition is
                                // dropped and counted, which later skips the whole task.
                                if ((!te.IsHours || te.IsWorkHours) && (!te.IsEvent || te.IsWorkHours)) // Work-hours, skulle automatisk opprett artikkelen i MW-WEB shopen
                                {
                                    OnMessage($"Timelinje {task.TaskId} - '{task.Description}' nedlasting for import hoppet over. Årsak: Kan ikke finne timeartreferanse. Mulig timearten har blitt opprettet i Mobile Worker.", MSLogType.Info);
                                    unimportableTaskEventCount++;
                                }
                                continue;
                            }

                            bool machineNeeded = false;
                            if (te.IsEvent)
                            {
                                // An event is a machine event when its hour type reference is the
                                // Varenr of an article with ArticleType 3.
                                machineNeeded = sm.Connection.GetSQL<object>("SELECT 1 WHERE EXISTS(SELECT * FROM c..VARER WHERE ISNULL(ArticleType,-1) = 3 and Varenr = @1);", hourTypeRef) != null;
                            }

                            int hourActivityRef;
                            // A reference that does not parse, such as a non-numeric article
                            // number, leaves hourActivityRef at 0.
                            int.TryParse(hourTypeRef, out hourActivityRef);

                            bool isInvoiceHour = sm.Connection.GetSQL<short>("SELECT ISNULL(ToInvoice, 0) FROM t..Activities WHERE ActivityID = @1;", hourActivityRef) != 0;

                            ExtendedTaskEvent etaskEvent = new ExtendedTaskEvent()
                            {
                                TaskEvent = te,
                                HourActivityRef = hourActivityRef,
                                IsMachine = machineNeeded,
                                Amount = te.Quantity ?? 0,
                                IsInvoiceHour = isInvoiceHour,
                                MachineArticleRef = machineNeeded ? hourTypeRef : string.Empty
                            };

                            qualifiedTaskEvents.Add(etaskEvent);
                        }

                        // The whole task is skipped without a SyncRecordResult and without being
                        // marked exported, so it comes back in the next paged query.
                        if (unimportableTaskEventCount > 0)
                        {
                            OnMessage($"FEIL: {unimportableTaskEventCount} antall feil funnet i Task {task.TaskId}, hopper over tasken.");
                            continue;
                        }

                        // check use maskin
                        if (sm.SyncConnectionInfo.RecalcInvoiceHoursBasedOnMachine == true && sm.SyncConnectionInfo.UseMaskin == true)
                        {
                            // Sets NewInvoiceAmount on invoiceable hour events, reducing them by
                            // the task's machine hours.
                            RecalcInvoiceableHours(qualifiedTaskEvents);
                        }

                        foreach (var etaskEvent in qualifiedTaskEvents)
                        {
                            TaskEventModel te = etaskEvent.TaskEvent;
                            int hourActivityRef = etaskEvent.HourActivityRef;

                            // An event already in Import_TransMain under the same agent and
                            // ImportExternalID is not saved again. This matters when a task whose
                            // export marking failed is downloaded a second time.
                            if (sm.Connection.GetSQL<object>("SELECT 1 WHERE EXISTS(SELECT * FROM t..Import_TransMain WHERE ImportAgentRef=@1 AND ISNULL(ImportExternalID,0) = @2);", Global.Constants.MobileWorkerIntegrationImportAgent, te.TaskEventId) != null)
                            {
                                OnMessage("Timer " + te.TaskEventId.ToString() + " - '" + te.Description + "' nedlasting for import hoppet.", MSLogType.Info);
                                continue; // skip: already imported
                            }

                            #region klargjør felter for import og lagre
                            fields.Clear();

                            // add fields
                            fields.Add("EditDate", DateTime.Now); // default value. Automatisk: Locale settings not good. Must be format "YYYYMMDD HH:MM:SS" 
                            fields.Add("Status", 0); //automatisk: 0-ledig,1-ferdig,2-korrektur,3-overført,4-utskrift
                            fields.Add("ImportExternalID", te.TaskEventId); // mobileworker Task Event Id. MW
                            // Event times fall back to the task's times and are converted to this
                            // machine's local time zone. Date is the local date of the start.
                            fields.Add("Date", TimeZone.CurrentTimeZone.ToLocalTime((te.Start ?? task.Start).Value).Date);
                            fields.Add("FromTime", TimeZone.CurrentTimeZone.ToLocalTime((te.Start ?? task.Start).Value));
                            fields.Add("ToTime", TimeZone.CurrentTimeZone.ToLocalTime((te.End ?? task.End).Value));
                            fields.Add("Amount", te.Quantity);
                            fields.Add("OrderRef", orderId);
                            fields.Add("EmployeeRef", employeeId);
                            string descrUsed = string.IsNullOrEmpty(te.Description) ? task.Description : te.Description;
                            if (!string.IsNullOrEmpty(descrUsed))
                            {
                                fields.Add("ExtRemark", descrUsed);

                                // ExtRemark always gets the description, while Remark only gets it
                                // when it is at most 254 characters.
                                if (descrUsed.Length <= 254) //± 254
                                {
                                    fields.Add("Remark", descrUsed);
                                }
                            }

                            // For machine events under UseMaskin, the import flags are read from
                            // the standard activity; otherwise they come from the event's own
                            // activity. A NULL invoice-price flag reads as -1 and so counts as
                            // set, while a NULL salary-rate flag counts as not set.
                            if ((te.Rate ?? 0) > 0)
                            {
                                int uniActivityReference = 0;
                                if (sm.SyncConnectionInfo.UseMaskin && etaskEvent.IsMachine)
                                {
                                    int.TryParse(sm.SyncConnectionInfo.StandardTimeartID, out uniActivityReference);
                                }
                                else
                                {
                                    uniActivityReference = hourActivityRef;
                                }

                                bool importToInvoicePrice = sm.Connection.GetSQL<short>("SELECT ISNULL(MW_ImportRateToInvoicePrice, -1) FROM t..Activities WHERE ActivityId = @1", uniActivityReference) != 0;
                                bool importToRateToSalaryRate = sm.Connection.GetSQL<short>("SELECT ISNULL(MW_ImportRateToSalaryRate, 0) FROM t..Activities WHERE ActivityId = @1", uniActivityReference) != 0;

                                if (importToInvoicePrice) { fields.Add("InvoicePrice", te.Rate); }
                                if (importToRateToSalaryRate) { fields.Add("SalaryRate", te.Rate); }
                            }

                            if (sm.SyncConnectionInfo.LinkImportedHourRecordToFirstOrderItem)
                            {
                                // Picks the first order line that has an item number and an
                                // anbudtype above 0. No ItemNo is written when no such line
                                // exists.
                                string firstItemNo = sm.Connection.GetSQL<string>(" select top 1 itemnr as it from c..VARELNORDRE where itemnr is not null and isnull(anbudtype,0) > 0 and OrdreNr = @1 ", orderId);
                                if (!string.IsNullOrEmpty(firstItemNo))
                                {
                                    fields.Add("ItemNo", firstItemNo);
                                }
                            }

                            // maskin eller time art
                            if (sm.SyncConnectionInfo.UseMaskin)
                            {
                                // Machine events store the machine article and the standard
                                // activity id. Other events keep their own activity and, after
                                // RecalcInvoiceableHours, their reduced InvoiceAmount.
                                if (etaskEvent.IsMachine)
                                {
                                    fields.Add("ArticleRef", etaskEvent.MachineArticleRef);
                                    fields.Add("HourActivityRef", sm.SyncConnectionInfo.StandardTimeartID);
                                }
                                else
                                {
                                    fields.Add("HourActivityRef", hourActivityRef);

                                    if (etaskEvent.NewInvoiceAmount.HasValue)
                                    {
                                        fields.Add("InvoiceAmount", etaskEvent.NewInvoiceAmount);
                                    }
                                }
                            }
                            else
                            {
                                fields.Add("HourActivityRef", hourActivityRef);
                            }
                            // maskin eller time art

                            // set Tag info
                            foreach (KeyValuePair<string, object> item in dictionaryToFillUpTags)
                            {
                                fields[item.Key] = item.Value;
                            }

                            // insert kostsenter som timedimensjon og avdeling
                            foreach (KeyValuePair<string, int> item in dictionaryToFillUpTagAsDim)
                            {
                                fields[item.Key] = item.Value;
                            }

                            // insert avdeling som timedimensjon
                            foreach (KeyValuePair<string, int> item in dictionaryToFillUpDepartament)
                            {
                                fields[item.Key] = item.Value;
                            }

                            // Each event has its own transaction. A failed save adds an Error
                            // result but does not stop the other events or the export marking
                            // below.
                            if (SaveHourRow(fields, sm))
                            {
                                OnMessage("Timer " + te.TaskEventId.ToString() + " - '" + te.Description + "' nedlasting ok.");
                            }
                            else
                            {
                                OnMessage("Timer " + te.TaskEventId.ToString() + " - '" + te.Description + "' nedlasting failet. Failed save to import_TransMain", MSLogType.Error);
                                results.Add(new SyncRecordResult { PK = task.TaskId, Status = SyncHandlerStatus.Error, StatusDescription = "Failed save to import_TransMain" });
                            }
                            #endregion
                        }

                        // sett exported på MW
                        ExecuteResult<object> exportResult = client.POST($"tasks/SetAsExported/{task.TaskId}", new TaskModel() { TaskExtId = Helpers.HelpFunctions.MakeExtId(task.TaskId, sm.MobileWorker_CompanyNumber) });
                        if (!exportResult.Success)
                        {
                            OnMessage($"Set TaskExtId and IsExported failed! {exportResult.Message}", MSLogType.Error);
                        }

                        // 0 startsiden, 100 = total antall.
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, processCounter, hoursList.Count, DisplayName)));
                    }
                }
            }
            catch (Exception ex)
            {
                status = SyncHandlerStatus.Error;
                description = ex.Message.ToString();
                OnMessage(ex.ToString(), MSLogType.Error);
                sm.DisableAllHandlersinThisSession = true;
            }

            // LastChange is the clamped input. An exception does not change it, but it does set
            // status to Error.
            return new SyncRegisterResult
            {
                Status = status,
                StatusDescription = description,
                RecordResults = results,
                LastChange = thisKnownLastChanged
            };
        }

        /// <summary>
        /// Fetches each tag and maps a tag group ExtId id "dimtypeN" to field "DimN". For example,
        /// tag ExtId id "dimtype3dim120" gives Dim3 = "120". The first tag per group wins, tags
        /// from other groups are ignored, and one failed fetch fails the whole task.
        /// </summary>
        private ProccesResult ExtractFromTags(List<TaskTagModel> taskTags, Dictionary<string, object> tagDictionary, MWClient client)
        {
            tagDictionary.Clear();

            // populate fields with tags
            foreach (var tTag in taskTags)
            {
                OQuery tagQueryCmd = OQuery.From($"Tags/{tTag.TagId}");
                ExecuteResult<TagModel> tagResult = client.GET<TagModel>(tagQueryCmd.ToString());
                if (!tagResult.Success || tagResult.Data == null)
                {
                    return new ProccesResult { IsSuccess = false, Message = $"Failed retrieve Tag info with TagId {tTag.TagId}. {(String.IsNullOrEmpty(tagResult.Message) ? "Returned data object is null" : tagResult.Message)}" };
                }

                TagModel tag = tagResult.Data;
                switch (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagGroupExtId))
                {
                    case "dimtype2":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim2"))
                        {
                            tagDictionary.Add("Dim2", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype2dim", ""));
                        }
                        break;
                    case "dimtype3":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim3"))
                        {
                            tagDictionary.Add("Dim3", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype3dim", ""));
                        }
                        break;
                    case "dimtype4":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim4"))
                        {
                            tagDictionary.Add("Dim4", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype4dim", ""));
                        }
                        break;
                    case "dimtype5":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim5"))
                        {
                            tagDictionary.Add("Dim5", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype5dim", ""));
                        }
                        break;
                    case "dimtype6":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim6"))
                        {
                            tagDictionary.Add("Dim6", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype6dim", ""));
                        }
                        break;
                    case "dimtype7":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim7"))
                        {
                            tagDictionary.Add("Dim7", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype7dim", ""));
                        }
                        break;
                    case "dimtype8":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim8"))
                        {
                            tagDictionary.Add("Dim8", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype8dim", ""));
                        }
                        break;
                    case "dimtype9":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim9"))
                        {
                            tagDictionary.Add("Dim9", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype9dim", ""));
                        }
                        break;
                    case "dimtype10":
                        if (!String.IsNullOrEmpty(tag.TagExtId) && !tagDictionary.ContainsKey("Dim10"))
                        {
                            tagDictionary.Add("Dim10", (Helpers.HelpFunctions.ExtractIdFromExtId(tag.TagExtId)).Replace("dimtype10dim", ""));
                        }
                        break;
                }
            }

            return new ProccesResult() { IsSuccess = true };
        }

        /// <summary>
        /// Acts only when the task has a cost center id and the setting names a dimension type.
        /// With a fixed MW group, an empty result is accepted and adds nothing; without one, it is
        /// a failure. The Uni value comes from registry history, keyed by MW id and the dimension
        /// type, or else from the cost center's ExtId. An unresolved value fails the task.
        /// </summary>
        private ProccesResult ExtractCostCenterAsHourDimensionData(int? costCenterId, int confDimensionTypeId, Dictionary<string, int> dimensionDictionary, MWClient client, RegistryHistoryHelpLib registryHistory, MWWSyncManager sm)
        {
            dimensionDictionary.Clear();

            // sjekk konfigurasjon og kostsenter end it exists..
            DimensionAsCostCenterIntegrationSettingModel dimCost = sm.SyncConnectionInfo.DimensionAsCostCenter;
            if (costCenterId.GetValueOrDefault(0) > 0 && confDimensionTypeId > 0)
            {
                OQuery costQuery = OQuery.From("CostCenters").Where($"m => m.CostCenterId eq {costCenterId.Value}");
                if (dimCost.FixedMWCostCenterGroup)
                {
                    // Adds a GroupId condition to the query, so cost centers outside the
                    // configured group return no rows.
                    costQuery.Where($"m => m.GroupId eq {dimCost.MobileWorkerCostCenterGroupId}");
                }
                ExecuteResult<List<CostCenterModel>> costResult = client.GET<List<CostCenterModel>>(costQuery.ToString());
                if (!costResult.Success || costResult.Data == null || (costResult.Data.Count < 1 && !dimCost.FixedMWCostCenterGroup))
                {
                    return new ProccesResult { IsSuccess = false, Message = "Failed retrieve CostCenter. CostCenterId " + costCenterId.Value.ToString() + ". " + ((String.IsNullOrEmpty(costResult.Message)) ? "Returned data object is null" : costResult.Message) };
                }

                if (costResult.Data.Count < 1) return new ProccesResult() { IsSuccess = true };
                string dimType = $"Dim{confDimensionTypeId}";
                var c = costResult.Data.First();

                int dimValue = 0;
                string idFromRegistry = registryHistory.FindUniIdFromMwId(costCenterId.Value, confDimensionTypeId.ToString(), (int)Global.Common.RegistryHistoryTypes.CostCenterAsDimension);
                string idFromExt = Helpers.HelpFunctions.ExtractIdFromExtId(c.CostCenterExtId);
                if (int.TryParse(idFromRegistry, out dimValue) || int.TryParse(idFromExt, out dimValue))
                {
                    dimensionDictionary.Add(dimType, dimValue);
                }
                else
                {
                    return new ProccesResult() { IsSuccess = false, Message = $"Feil: Kunne ikke finne Uni Kostsenter ID - {c.Name} fra register historie {idFromRegistry} eller extId {idFromExt}. MWId = {costCenterId}. Vennligst synkroniser kostsenteret på nytt." };
                }
            }

            return new ProccesResult() { IsSuccess = true };
        }

        /// <summary>
        /// Follows the same pattern as the cost center lookup, but reads departments through
        /// _departments and never fails on an unmapped id.
        /// </summary>
        private ProccesResult ExtractDepartamentAsHourDimensionData(int? departamentId, int confDimensionTypeId, Dictionary<string, int> dimensionAsDepartmentDictionary, MWClient client, RegistryHistoryHelpLib registryHistory)
        {
            dimensionAsDepartmentDictionary.Clear();

            // the departament must exist:
            if (departamentId.GetValueOrDefault(0) > 0 && confDimensionTypeId > 0)
            {
                DepartmentModel dep;
                try { dep = _departments.Get(departamentId.Value); }
                catch (CacheFetchException ex) { return new ProccesResult { IsSuccess = false, Message = ex.Message + " " + ex.InnerException?.Message }; }

                string dimType = $"Dim{confDimensionTypeId}";
                int dimValue = 0;
                string idFromRegistry = registryHistory.FindUniIdFromMwId(dep.DepartmentId.Value, String.Empty, (int)Global.Common.RegistryHistoryTypes.DepartamentAsDimension);
                string idFromExt = Helpers.HelpFunctions.ExtractIdFromExtId(dep.DepartmentExtId);

                if (int.TryParse(idFromRegistry, out dimValue) || int.TryParse(idFromExt, out dimValue))
                {
                    dimensionAsDepartmentDictionary.Add(dimType, dimValue);
                }
            }
            return new ProccesResult() { IsSuccess = true };
        }

        private void CheckHoursDownloadedFromMW(MWWSyncManager sm)
        {
            // The early return above skips the work on later runs once the marker row exists.
            if (sm.Connection.GetSQL<int>("select count(0) from t..MSSettings where SKey = 'MobileWorker_TasksOnWebCompared'") > 0) return; //it can only run once at the time sync is active

            MWClient client = sm.integrationClient;
            // Marks every task event ever imported under agent 1100 as exported on MW. It posts
            // one call per event and logs progress for each one.
            List<int> hoursToBeCheckIfTaken = sm.Connection.GetList<int>("select ImportExternalID it from t..Import_TransMain where ImportAgentRef=1100 ").ToList(); // imported hours in Uni
            int hoursToBeCheckIfTakenCount = hoursToBeCheckIfTaken.Count();
            //
            int processCounter = 0;
            int errorCounter = 0;
            int errorLimit = 20;
            foreach (int taskeventIdToCompare in hoursToBeCheckIfTaken)
            {
                var exportCompareResult = client.POST($"tasks/SetAsExportedByTaskEventId/{taskeventIdToCompare}", new TaskModel() { TaskExtId = sm.MobileWorker_CompanyNumber });
                String progressUpdate = String.Format("Item {0} of total: {1}. Process {2}. Task event id {3} ", ++processCounter, hoursToBeCheckIfTakenCount, (exportCompareResult.Success) ? "OK" : "Failed! " + exportCompareResult.Message, taskeventIdToCompare);
                // Every 100 items, SettingProvider.GetLock is called again. Its failures are only
                // logged.
                if (processCounter % 100 == 0)
                {
                    try
                    {
                        sm.SettingProvider.GetLock();
                    }
                    catch (Exception ex)
                    {
                        OnMessage(ex.Message);
                    }
                }
                OnMessage(progressUpdate);
                //
                if (!exportCompareResult.Success)
                {
                    // Each failure waits 2 seconds before the next item. The 21st failure throws,
                    // and since the marker is not written, the next run starts the whole list
                    // again.
                    errorCounter++;
                    if (errorCounter > errorLimit)
                    {
                        throw new Exception($"CheckHoursDownloadedFromMW failed: {exportCompareResult.Message}");
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }
                }
            }

            // done
            sm.Connection.Execute("insert into t..MSSettings (SKey,SValue,TimeStamp,Enabled) values ('MobileWorker_TasksOnWebCompared','1',getdate(),1) ");
        }

        /// <summary>
        /// Inserts a bare Import_TransMain row with agent, user and RegDate, reads its identity,
        /// and then fills the remaining columns through SaveOneTransMainRow. Any failure, including
        /// a default of -1 when no id comes back, rolls back both statements.
        /// </summary>
        private bool SaveHourRow(Dictionary<string, object> importfields, MWWSyncManager sm)
        {
            sm.Connection.BeginTransaction();
            try
            {
                // Opprett og oppdater sekvens
                int ImportTransMainRecID = sm.Connection.GetSQLDefault<int>(
      "DECLARE @XID INT; INSERT INTO t..Import_TransMain(ImportAgentRef,AdmUserRef,RegDate) VALUES (@1,@2,GETDATE()); SET @XID = SCOPE_IDENTITY(); SELECT @XID it ", -1, Global.Constants.MobileWorkerIntegrationImportAgent, sm.Connection.UniUserID);
                if (ImportTransMainRecID > 0)
                {
                    if (SaveOneTransMainRow(ImportTransMainRecID, importfields) <= 0)
                    {
                        sm.Connection.RollbackTransaction();
                        OnMessage("Failed insert record to t..Import_TransMain!");
                        return false;
                    }

                    sm.Connection.CommitTransaction();
                    return true;
                }
                else
                {
                    sm.Connection.RollbackTransaction();
                    OnMessage("Failed insert ID to t..Import_TransMain!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnMessage(ex.Message);
                sm.Connection.RollbackTransaction();
                return false;
            }
        }

        private int SaveOneTransMainRow(int ImportTransMainID, IDictionary<String, Object> fields)
        {
            string Importtable = "t..Import_TransMain";
            string ImportKeyFieldname = "ID";
            MWWSyncManager sm = SyncManager as MWWSyncManager;
            int lastId = -1;
            if (fields == null || fields.Count <= 0) return 0;
            if (ImportTransMainID <= 0) return 0;
            lastId = ImportTransMainID;


            Dictionary<string, Object> fieldExpressions = new Dictionary<string, Object>();
            List<String> updateFields = new List<String>();
            foreach (KeyValuePair<string, object> pair in fields)
            {
                String precommand = "@_F" + pair.Key;
                updateFields.Add(pair.Key + " = " + precommand);
                fieldExpressions.Add(precommand, pair.Value);
            }

            StringBuilder S = new StringBuilder();
            S.AppendLine("UPDATE {0} SET {2} WHERE {1} = @ID");

            string sql = String.Format(S.ToString(), Importtable, ImportKeyFieldname, string.Join(", ", updateFields));
            using (SqlCommand cmd = sm.Connection.GetCommand(sql, CommandType.Text))
            {
                cmd.Parameters.AddWithValue("@ID", lastId);
                foreach (KeyValuePair<string, Object> pair in fieldExpressions)
                {
                    cmd.Parameters.AddWithValue(pair.Key, pair.Value ?? DBNull.Value);
                }
                int rows = cmd.ExecuteNonQuery();
                if (rows > 0)
                {
                    return lastId;
                }
            }

            return -1; // no rows added
        }

        /// <summary>
        /// Returns 0 when the setting is missing or deactivated, which turns off cost center
        /// extraction.
        /// </summary>
        private int GetCostCenterAsDimensionTypeIdFromSyncSettings(MWWSyncManager sm)
        {
            int dimensionTypeId = 0;

            if (sm.SyncConnectionInfo.DimensionAsCostCenter != null && !sm.SyncConnectionInfo.DimensionAsCostCenter.Deactivated)
            {
                dimensionTypeId = sm.SyncConnectionInfo.DimensionAsCostCenter.DimensionTypeId;
            }

            return dimensionTypeId;
        }

        /// <summary>
        /// Returns 0 when the setting is missing or deactivated, which turns off department
        /// extraction.
        /// </summary>
        private int GetDepartamentAsDimensionTypeIdFromSyncSettings(MWWSyncManager sm)
        {
            int dimensionTypeId = 0;

            if (sm.SyncConnectionInfo.DimensionAsDepartament != null && !sm.SyncConnectionInfo.DimensionAsDepartament.Deactivated)
            {
                dimensionTypeId = sm.SyncConnectionInfo.DimensionAsDepartament.DimensionTypeId;
            }

            return dimensionTypeId;
        }

        // based on the following rule:
        // Lever fra Maskin først. Nest eldste timer importeres først.
        // * Klipp raden om mengden er større enn resterende maskinetid
        // * La det bli som det er (ImportInvoiceAmount = 0 - 'den beholder all sin informasjon i .ImportInvoiceAmount sitt felt')
        // src example: can only provide six machine hours: maskintimer = 6, timer: 5,7,8,9,12
        private void RecalcInvoiceableHours(List<ExtendedTaskEvent> extendedTaskEvents)
        {
            // The machine hours budget is the sum of the amounts of every machine event in the
            // task.
            double machineHourDiff = extendedTaskEvents.Where(ete => ete.IsMachine).Sum(ete => ete.Amount);
            List<ExtendedTaskEvent> invoiceHours = extendedTaskEvents.Where(ete => ete.IsInvoiceHour && ete.TaskEvent.IsHours && !ete.TaskEvent.IsExpense && !ete.IsMachine).ToList();

            // Hours are consumed in list order. In the example above: 5 becomes 0 leaving 1, 7
            // becomes 6 leaving 0, and 8, 9 and 12 keep a null NewInvoiceAmount, so no
            // InvoiceAmount field is written for them.
            foreach (var invoicable in invoiceHours)
            {
                if (machineHourDiff <= 0)
                {
                    return;
                }

                double usedAmount = Math.Min(invoicable.Amount, machineHourDiff);
                invoicable.NewInvoiceAmount = invoicable.Amount - usedAmount;

                machineHourDiff -= usedAmount;
            }
        }

        /// <summary>
        /// Per-event data worked out in the first pass and read by the save loop. A null
        /// NewInvoiceAmount means no recalculation took place.
        /// </summary>
        private class ExtendedTaskEvent
        {
            public TaskEventModel TaskEvent { get; set; }
            public int HourActivityRef { get; set; }
            public bool IsMachine { get; set; }
            public double Amount { get; set; }
            public bool IsInvoiceHour { get; set; }
            public double? NewInvoiceAmount { get; set; }
            public string MachineArticleRef { get; set; }
        }
    }
}
