/*
 * Downloads new and changed Mobile Worker projects and queues each one as an order contract import
 * into Uni Økonomi. DoSync first reads the newest project ModifyDate, which becomes the next
 * watermark. It then pages through projects changed since the last run and adds any requested IDs
 * that are still missing. It skips projects whose recorded sync time is already at or past their
 * ModifyDate, resolves customer and caseworker numbers, and adds each remaining project to one
 * shared ImportDataItem, reporting a result per project.
 */
using Fennotor.Common.Utils.MSLog;
using Fennotor.Import;
using Fennotor.Import.Data;
using Fennotor.Import.Data.Model;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Services;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync.MWW.Helpers;
using Serilog;

namespace Fennotor.Sync.MWW
{
    internal class MWWProjectsDownloadSyncHandler : MWSyncCommonHandler
    {
        /// <summary>
        /// Registry type that identifies this handler to the sync manager.
        /// </summary>
        public override int Type => (int)RegistryTypes.MWWProjectsDownload;
        /// <summary>
        /// Taken from the MWWSyncManager in the constructor and used only to build the record sync
        /// info service.
        /// </summary>
        private readonly Fennotor.Connections.Uni.IUniConnectionInfo _uniConnectionInfo;
        private readonly Fennotor.Sync.MWW.Services.RecordSyncInfoService _recordSyncInfoService;


        /// <summary>
        /// Created anew on each DoSync run, so it always uses that run's connection and integration
        /// client.
        /// </summary>
        private RegistryHistoryHelpLib _registryHistory;

        public MWWProjectsDownloadSyncHandler(ISyncManager syncManager) : base(syncManager)
        {
            Name = "MWWProjectsDownloadSyncHandler";
            DisplayName = "Prosjekt - Nedlasting";
            Description = DisplayName;

            // The sync manager must be an MWWSyncManager; with any other type the cast gives null
            // and this line throws.
            _uniConnectionInfo = (SyncManager as MWWSyncManager).UniConnectionInfo;
            _recordSyncInfoService = new Services.RecordSyncInfoService(_uniConnectionInfo);
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {

            var sm = (SyncManager as MWWSyncManager);

            SyncHandlerStatus syncHandlerStatus = SyncHandlerStatus.Succeeded;
            string statusDescription = "Status description";
            var syncRecordResult = new List<SyncRecordResult>();
            DateTime lastChange;
            DateTimeOffset outMaxModifiedDate;
            // Without a stored last change, a fixed early date is used so the first run fetches
            // every project.
            lastChange = args.LastChange ?? new DateTime(1999, 1, 1);
            // Starts at the old watermark, so any exit that never reads the server maximum leaves
            // the registered last change where it was.
            outMaxModifiedDate = lastChange;

            // A disabled handler reports Failed and returns the unchanged last change, so nothing
            // is skipped once it is enabled.
            if (!sm.SyncConnectionInfo.EnableDownloadProjectNewAndUpdatesFromMW)
            {
                statusDescription = $"Handler ikke aktivert!";
                OnMessage(statusDescription, MSLogType.DisplayError);

                return new SyncRegisterResult
                {
                    Status = SyncHandlerStatus.Failed,
                    StatusDescription = statusDescription,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = lastChange
                };
            }
            try
            {
                OnMessage($"{DisplayName} fra " + lastChange.ToString("yyyy/MM/dd HH:mm:ss.fff"), MSLogType.DisplayError);

                MWClient client = sm.integrationClient;
                List<ProjectModel> ProjectsList = new List<ProjectModel>();

                // Reads only the single most recently modified project; its ModifyDate becomes the
                // last change stored after this run.
                ExecuteResult<List<ProjectModel>> maxResult = client.GET<List<ProjectModel>>(OQuery
                               .From("Projects")
                               .OrderbyDesc("ModifyDate")
                               .Take(1).ToString());

                if (maxResult.Success)
                {
                    List<ProjectModel> data = maxResult.Data;
                    if (data != null && data.Count > 0)
                    {
                        outMaxModifiedDate = data.Max(t => t.ModifyDate).Value;
                    }
                    else
                    {
                        outMaxModifiedDate = lastChange;
                    }
                    // Pages of 500 projects ordered by ProjectId; the loop ends on a short page,
                    // on a failed request, or after 500 pages (250,000 projects).
                    bool finished = false;
                    int i = 0;
                    while (!finished)
                    {
                        // The filter is a strict "greater than" against the old watermark
                        // converted to UTC, so projects stamped exactly at that time are not
                        // fetched again.
                        var projectsResult = client.GET<List<ProjectModel>>(OQuery
                               .From("Projects")
                               .Let("modifyDate", lastChange.ToUniversalTime())
                               .Where("item => item.ModifyDate > $modifyDate")
                               .OrderbyDesc("ProjectId")
                               .Skip(500 * i)
                               .Take(500).ToString());

                        if (!projectsResult.Success)
                        {
                            OnMessage($"Failed download projects by modify date. Error: {projectsResult.Message}", MSLogType.Error);
                            // A failed page resets the watermark so the next run requests the same
                            // window again.
                            outMaxModifiedDate = lastChange;
                            syncHandlerStatus = SyncHandlerStatus.Failed;
                            statusDescription = projectsResult.Message;
                            break;
                        }

                        if (projectsResult.Success && projectsResult.Data != null)
                        {
                            projectsResult.Data.ForEach(t => ProjectsList.Add(t));
                            if (projectsResult.Data.Count < 500)
                            {
                                break;
                            }
                        }
                        i++;
                        // A page with null data does not break out, so only this cap ends the loop
                        // in that case.
                        if (i >= 500)
                        {
                            finished = true;
                        }

                    }
                    // IncludeIDs holds records to retry; each one whose ID parses as an integer
                    // and is not already in the list is fetched by ProjectId.
                    if (args.IncludeIDs.Count > 0)
                    {
                        foreach (var failedRecord in args.IncludeIDs)
                        {
                            int failId = 0;
                            if (Int32.TryParse(failedRecord.ID.ToString(), out failId))
                            {
                                // If the failed contract is not in list - download it
                                if (!ProjectsList.Where(t => t.ProjectId == failId).Any())
                                {
                                    var failedProjectsResult = client.GET<List<ProjectModel>>(OQuery
                                           .From("Projects")
                                           .Let("failId", failId)
                                           .Where("item => item.ProjectId eq $failId")
                                           .ToString());

                                    // A failed lookup is only logged and does not change the
                                    // handler status.
                                    if (!failedProjectsResult.Success)
                                    {
                                        OnMessage($"Failed download projects by ProjectId. Error: {failedProjectsResult.Message}", MSLogType.Error);
                                    }

                                    if (failedProjectsResult.Success && failedProjectsResult.Data != null)
                                    {
                                        failedProjectsResult.Data.ForEach(t => ProjectsList.Add(t));
                                    }
                                }
                            }
                        }

                    }

                }
                else
                {
                    // With the maximum query failed, no projects are loaded, so the loop below is
                    // skipped and the old watermark is kept.
                    syncHandlerStatus = SyncHandlerStatus.Failed;
                    statusDescription = maxResult.Message;
                }

                if (ProjectsList != null && ProjectsList.Count > 0)
                {
                    int cntDisp = 0;
                    int cntTot = ProjectsList.Count;
                    // Sorting after the merge places retried projects among the paged ones in
                    // descending ProjectId order.
                    ProjectsList = ProjectsList.OrderByDescending(t => t.ProjectId).ToList();
                    List<int> ids = new List<int>();
                    // Get list over known syncid to the uni projects
                    foreach (var project in ProjectsList)
                    {
                        int uoProjNumber;
                        // The Uni project number comes from ProjectKey, or else from the number
                        // taken out of ProjectExtId; projects with neither are left out of the
                        // lookup.
                        if (Int32.TryParse(project.ProjectKey, out uoProjNumber) ||
                            Int32.TryParse(HelpFunctions.ExtractIdFromExtId(project.ProjectExtId), out uoProjNumber))
                        {
                            ids.Add(uoProjNumber);
                        }
                    }
                    // One call loads the sync info for every known Uni project, and the loop below
                    // checks against it.
                    var projInfo = _recordSyncInfoService.FetchRecordSyncInfos(ids, RegistryHistoryTypes.Project);

                    // ImportDataItem to UniEconomy (Oppdrag)
                    var importDataItem = new ImportDataItem()
                    {
                        Connection = sm.Connection,
                        Import_SourceRef = sm.ImportSourceRef,
                        ImportAgentRef = Global.Constants.MobileWorkerIntegrationImportAgent,
                        Import_HandlerRef = (int)Global.ImportHandlersEnum.ImportOrderContract,
                    };

                    // Used below to map a Mobile Worker customer id to its Uni customer number.
                    _registryHistory = new RegistryHistoryHelpLib(sm.Connection, sm.integrationClient, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);
                    foreach (var project in ProjectsList)
                    {
                        Log.Debug("PROJECT {@Project}", project);
                        cntDisp++;
                        bool bRes = true;
                        OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, cntDisp, cntTot, DisplayName)));
                        int UOProjectNr = 0;
                        string strError = "";
                        bool newProject = false;
                        OrderContractModel objProject = new OrderContractModel();

                        // Uses the same parsing as the id collection above; if neither value
                        // parses, the project is treated as new and has no id.
                        if (Int32.TryParse(project.ProjectKey, out UOProjectNr) ||
                            Int32.TryParse(HelpFunctions.ExtractIdFromExtId(project.ProjectExtId), out UOProjectNr))
                        {
                            objProject.id = UOProjectNr;
                        }
                        else
                        {
                            newProject = true;
                        }

                        // Only projects already known in Uni are checked; a project is skipped,
                        // with no record result, when its last download or upload is at or after
                        // its ModifyDate.
                        if (UOProjectNr != 0 || !newProject)
                        {
                            //Sjekk projektInfo!!!
                            if (projInfo.Any(x =>
                                x.Id == UOProjectNr &&
                                (x.DownloadedAt >= project.ModifyDate ||
                                 x.UploadedAt >= project.ModifyDate)))
                            {
                                continue;
                            }
                        }

                        // Each result starts as Failed with the Mobile Worker ProjectId as key and
                        // is switched to Succeeded only when the import item is accepted.
                        SyncRecordResult recordResult = new SyncRecordResult();
                        recordResult.PK = project.ProjectId;
                        recordResult.Status = SyncHandlerStatus.Failed;
                        recordResult.StatusDescription = "Failed!";

                        // Tilknyttet firma er hentet fra eksisterende prosjekt.
                        if (!sm.SyncConnectionInfo.ClientNotUseContractingModule && project.CustomerId != null)
                        {
                            int customerNr;
                            // The customer is taken from the registry history mapping first, then
                            // from the number in CustomerExtId.
                            if (Int32.TryParse(_registryHistory.FindUniIdFromMwId((int)project.CustomerId, "", (int)RegistryHistoryTypes.Customer), out customerNr) ||
                                Int32.TryParse(HelpFunctions.ExtractIdFromExtId(project.CustomerExtId), out customerNr))
                            {
                                objProject.maincustomerno = customerNr;
                                if (!newProject)
                                {
                                    // For an existing project, the customer stored on the Uni
                                    // order contract is compared with the incoming one. If they
                                    // differ and the stored one is positive, the project is not
                                    // imported and must be aligned by hand.
                                    int? currProjMaincustomerno = sm.Connection.GetSQL<int?>(string.Format("select top 1 maincustomerno from c..OrderContract where ID = {0}", objProject.id));
                                    if (currProjMaincustomerno != null)
                                    { 
                                        if (objProject.maincustomerno != null)
                                        {
                                            if (currProjMaincustomerno != objProject.maincustomerno && currProjMaincustomerno > 0)
                                            {
                                                // Compare customer existing project & mobile worker 
                                                bRes = false;
                                                strError = "Detected project customer change, please compare customer on Uni Økonomi and Mobile Worker and set them equal manually!";
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (bRes)
                        {
                            // Removes the project number that was added to the name. With location
                            // "2" and id 42, "42 Roof" becomes "Roof"; otherwise " (42)" is
                            // removed, so "Roof (42)" becomes "Roof".
                            if (sm.SyncConnectionInfo.AddProjectNumberToProjectName && !newProject)
                            {
                                string prefix = "";
                                if (sm.SyncConnectionInfo.ProjectOrderNumLocation == "2")
                                    prefix = objProject.id + " " + prefix;  // prefix
                                else
                                    prefix = prefix + " (" + objProject.id + ")";  //suffix

                                objProject.name = project.Name.Replace(prefix, "");
                            }
                            else
                                objProject.name = project.Name;

                            objProject.description = project.Description;
                            // The start date is converted from universal to local time and set for
                            // every project, while the finish date is set only for new projects.
                            if (project.Start != null)
                                objProject.startdate = TimeZone.CurrentTimeZone.ToLocalTime((DateTime)project.Start);

                            if (newProject && project.End != null)
                                objProject.finishdate = TimeZone.CurrentTimeZone.ToLocalTime((DateTime)project.End);

                            // The supervisor's employee number from SupervisorExtId is looked up
                            // in the Selger table to find the seller number used as caseworker.
                            if (!sm.SyncConnectionInfo.ClientNotUseContractingModule &&
                                !string.IsNullOrEmpty(project.SupervisorExtId) &&
                                sm.SyncConnectionInfo.SyncProjectResponsible)
                            {
                                int supervisorNr;
                                if (Int32.TryParse(Fennotor.Sync.MWW.Helpers.HelpFunctions.ExtractIdFromExtId(project.SupervisorExtId), out supervisorNr))
                                    objProject.caseworker = sm.Connection.GetSQL<int?>("select Top 1 Nr from c..Selger where Ansatt_nr=" + supervisorNr + ";");
                            }

                            // The same ImportDataItem is reused for every project, so only
                            // Description and ExternalID are changed before each add.
                            importDataItem.Description = "Mobile Worker -> Uni project import.";
                            importDataItem.ExternalID = project.ProjectId.ToString();

                            // When the import data is rejected, the item's own error text becomes
                            // this record's error message.
                            if (!importDataItem.AddToImportData(objProject))
                            {
                                bRes = false;
                                strError = importDataItem.m_error;
                            }
                        }
                        if (bRes)
                        {
                            recordResult.Status = SyncHandlerStatus.Succeeded;
                            OnMessage($"Prosjekt UO: " + (UOProjectNr > 0 ? UOProjectNr.ToString() : "NEW!!!") + " MW: " + project.ProjectId.ToString() + " nedlastet for import ok", MSLogType.DisplayError);
                        }
                        else
                        {
                            recordResult.Status = SyncHandlerStatus.Failed;
                            OnMessage($"Prosjekt UO: " + (UOProjectNr > 0 ? UOProjectNr.ToString() : "NEW!!!") + " MW: " + project.ProjectId.ToString() + " nedlastet for import failet! ERROR: " + strError, MSLogType.Error);
                        }
                        // Every project that was not skipped adds one result, whether it succeeded
                        // or failed.
                        syncRecordResult.Add(recordResult);

                    }
                }

            }
            catch (Exception e)
            {
                syncHandlerStatus = SyncHandlerStatus.Failed;
                statusDescription = e.Message.ToString();
                OnMessage(e.ToString(), MSLogType.Error);
                // Any exception also stops the other handlers for the rest of this session.
                sm.DisableAllHandlersinThisSession = true;
                outMaxModifiedDate = lastChange;
                return new SyncRegisterResult
                {
                    Status = syncHandlerStatus,
                    StatusDescription = statusDescription,
                    RecordResults = syncRecordResult,
                    LastChange = outMaxModifiedDate.LocalDateTime // Vi må ikke oppdate Sync registert ved feil!!!!
                };
            }

            // The watermark moves ahead to the newest server ModifyDate in local time, even when
            // single records failed; those are picked up through IncludeIDs.
            return new SyncRegisterResult
            {
                Status = syncHandlerStatus,
                StatusDescription = statusDescription,
                RecordResults = syncRecordResult,
                LastChange = outMaxModifiedDate.LocalDateTime,
            };
        }
    }
}
