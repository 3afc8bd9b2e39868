/*
 * Uploads dimension types from the Uni database to Mobile Worker as tag groups and records the
 * resulting tag group id in registry history. DoSync stops early if the year-end check fails or no
 * dimension types are configured. Otherwise it queries configured dimension types (IDs 2 to 10)
 * that were edited since the last sync or are listed as failed. Each row is PATCHed to a known tag
 * group or POSTed as a new one. LastChange advances to the newest LastEdit seen and falls back to
 * its starting value on an exception.
 */
using Dapper;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.Global.Model;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Sync.MWW
{
	/// <summary>
	/// Ved opprettelse av nye dimensjonstyper i Uni må opprettes en tagGruppe med samme verdi i feltet Uni_Id i Mobile Worker
	/// Synken skal: Opprette og evt oppdatere taggrupper i Mobile Worker med data fra Uni (Dimensjonstype.ID er lik Uni_Id)
	/// Synken skal: Logge historikk som viser MW_Id(taggruppe i Mobile worker), sync_type(sett til 17), og ekstern Id (Dimensjontype.ID)
	/// </summary>
	class MWWDimensjonAsTagGroupUploadHandler : MWSyncCommonHandler
	{
		/// <summary>
		/// Pairs a configured dimension type id with a fixed target tag group id; a TagGroupId of 0
		/// means none is fixed, so the tag group is found through registry history or created.
		/// </summary>
		private class DimensionTypeItem
		{
			public int DimensionTypeId { get; private set; }
			public int TagGroupId { get; private set; }

			public DimensionTypeItem(int dimensionTypeId, int tagGroupId)
			{
				DimensionTypeId = dimensionTypeId;
				TagGroupId = tagGroupId;
			}
		}

		public override int Type => (int)RegistryTypes.DimensjonAsTagGroup;

		public MWWDimensjonAsTagGroupUploadHandler(ISyncManager syncManager) : base(syncManager)
		{
			Name = "MWWDimensjonAsTagGroupUploadHandler";
			DisplayName = "Dimensjonstype som etikett grupper - Opplasting";
			Description = DisplayName;
		}

		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{
			MWWSyncManager sm = SyncManager as MWWSyncManager;
			List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
			string errmsg = "";
			SyncHandlerStatus status = SyncHandlerStatus.OK;
			// Watermark returned as LastChange; it is reset to lastsync below and only moves
			// forward from there.
			DateTime BiggestDT = DateTime.Now;
			var minDT = new DateTime(1999, 1, 1, 0, 0, 0, 0);
			var lastsync = args.LastChange ?? DateTime.MinValue;
			bool disabled = false;
			List<DimensionTypeItem> dimensionTypes = null;

			// A missing or pre-1999 last change is clamped to 1999-01-01, so the SQL comparison
			// always gets a real date.
			if (lastsync <= minDT) lastsync = minDT;
			BiggestDT = lastsync;

			SystemHelpLib sh = new SystemHelpLib(SyncManager.Connection);

			// Any answer other than "OK" after trimming disables the handler for this run.
			string yearEndingAndCompletingRes = sh.CheckYearEndingAndCompleting();
			if (yearEndingAndCompletingRes.Trim() != "OK")
			{
				disabled = true;
				errmsg = "Handler har stoppet! Grunnet: " + yearEndingAndCompletingRes;
			}

			// If both checks fail, this message replaces the year-end one; a disabled run returns
			// Error with LastChange unchanged.
			dimensionTypes = GetDimensionsToUploadFromConfigList(sm);
			if (dimensionTypes.Count == 0)
			{
				disabled = true;
				errmsg = "Handler ikke aktivert!";
			}

			if (disabled)
			{
				OnMessage(errmsg, MSLogType.Information);
				return new SyncRegisterResult { Status = SyncHandlerStatus.Error, StatusDescription = errmsg, RecordResults = new List<SyncRecordResult>(), LastChange = lastsync };
			}

			// merge with failed
			var fails = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).ToList().DefaultIfEmpty(-1).ToList();

			// The OR lets records in the failed list be retried even when they have not been
			// edited since the last completed sync.
			var includeFailedAndLastCompletedSchedSyncDate = @"AND (convert(datetime,d.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Id IN @FailedIds)";
			// The left join keeps dimension types with no history row; their RegHistoryId is null,
			// which sends them down the POST path. ISNULL keeps those unjoined rows past the
			// Deleted filter.
			string query = $@" set dateformat dmy;
Select d.ID
    , d.Navn
    ,d.LastEdit
    ,rh.ID RegHistoryId
    , rh.MwId
from y..Dimensjonstype d
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = d.ID AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag}
where d.ID between 2 and 10
 AND ISNULL(rh.Deleted, 0) <> 1
{includeFailedAndLastCompletedSchedSyncDate}
AND d.ID IN @DimItems
ORDER BY d.ID
";

			// DefaultIfEmpty(-1) keeps the list non-empty, so the IN clause always has at least
			// one value.
			var submittedIds = dimensionTypes.Select(x => x.DimensionTypeId).ToList().DefaultIfEmpty(-1).ToList();

			try
			{
				List<UniDimensionAsTagGroupModel> newlyCreatedOrModifiedItems = new List<UniDimensionAsTagGroupModel>();

				using (var con = sm.UniConnectionInfo.OpenConnection())
				{
					// The date is passed as a formatted string because the query converts it with
					// style 121.
					newlyCreatedOrModifiedItems = con.Query<UniDimensionAsTagGroupModel>(query, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(lastsync), FailedIds = fails, DimItems = submittedIds }).ToList();
				}

				if (newlyCreatedOrModifiedItems.Count > 0)
				{
					MWClient client = sm.integrationClient;
					RegistryHistoryHelpLib helper = new RegistryHistoryHelpLib(sm.Connection, client, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

					ExecuteResult<TagGroupModel> result;

					int count = 0;
					int totalcount = newlyCreatedOrModifiedItems.Count;
					foreach (var uniDimension in newlyCreatedOrModifiedItems)
					{
						count++;
						OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, totalcount, DisplayName)));
						var recordResult = new SyncRecordResult();
						recordResult.PK = uniDimension.ID;
						// Records start as Error and only become OK on success or when the tag
						// group turns out to be deleted in Mobile Worker.
						recordResult.Status = SyncHandlerStatus.Error;

						TagGroupModel tagGroupItem = new TagGroupModel();
						tagGroupItem.Name = uniDimension.Navn;
						tagGroupItem.IsActive = true;
						// For dimension type 3 the external id is built from "dimtype3" and the
						// company number.
						tagGroupItem.TagGroupExtId = HelpFunctions.MakeExtId($"dimtype{uniDimension.ID}", sm.MobileWorker_CompanyNumber);

						// Looks up the configured tag group for this row, or 0 if none. With a
						// config of (4, 12), row 4 gives tgId 12 and a PATCH to TagGroups/12.
						int tgId = submittedIds.Where(t => t == uniDimension.ID).Select(a => dimensionTypes.FirstOrDefault(x => x.DimensionTypeId == a)?.TagGroupId ?? 0).FirstOrDefault();
						if (tgId > 0)
							tagGroupItem.TagGroupId = tgId;

						int? mwId = uniDimension.MwId;
						var itemText = $"Dimensjonstype som etikett grupper {uniDimension.ID} - \"{uniDimension.Navn}\"";

						// update in mobileworker
						if (uniDimension.RegHistoryId != null || tgId > 0)
						{
							// With no configured tag group, the MwId from history is used; when
							// that is null or 0 it is resolved through MapMwId.
							if(tgId == 0)
							{
								if (mwId == null || mwId == 0)
								{
									var getMapping = helper.MapMwId(uniDimension.ID.ToString(), String.Empty, (int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag);

									if (getMapping.IsError)
									{
										OnMessage(getMapping.ErrorMessage);
										recordResult.StatusDescription = getMapping.ErrorMessage;
										recordResult.Status = SyncHandlerStatus.Error;
										recordResults.Add(recordResult);
										continue;
									}

									// No data means the tag group is gone. The history row is
									// deleted and the record reported OK, so a later selection of
									// this dimension type takes the POST path.
									if (getMapping.IsNoDataReturned)
									{
										helper.DeleteRegistryHistoryItem(uniDimension.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag);
										var errMsg = $"FEIL: {uniDimension.ID} - {tagGroupItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
										OnMessage(errMsg);
										recordResult.StatusDescription = errMsg;
										recordResult.Status = SyncHandlerStatus.OK;
										recordResults.Add(recordResult);
										continue;
									}

									mwId = getMapping.MwId;
								}

								result = client.PATCH<TagGroupModel>($"TagGroups/{mwId}", tagGroupItem);
							}
							else
							{
								result = client.PATCH<TagGroupModel>($"TagGroups/{tgId}", tagGroupItem);
							}
						
						}
						// create new in mobileworker
						else
						{
							result = client.POST<TagGroupModel>("TagGroups", tagGroupItem);
						}

						// On success, history stores the returned TagGroupId and ModifyDate, so
						// later runs can PATCH this tag group.
						if (result.Success)
						{
							OnMessage($"{itemText} oppdatert.", MSLogType.Information);
							recordResult.Status = SyncHandlerStatus.OK;
							recordResult.StatusDescription = "OK";

							helper.UpdateOrInsertRegistryHistoryItem(uniDimension.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, result.Data.TagGroupId, result.Data.ModifyDate);
						}
						else
						{
							// This is null when there is no exception or error list, and true when
							// Mobile Worker reports the item or external id as already existing.
							var missingInRegistryHistory = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists || x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed);
							if (missingInRegistryHistory != null && (bool)missingInRegistryHistory)
							{
								recordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
								OnMessage($"Opplasting av dimensjon som etikett grupper {uniDimension.ID} - {uniDimension.Navn} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
								// A history row without an MwId is written, so the next run takes
								// the PATCH path and resolves the id through MapMwId. The record
								// itself stays Error.
								helper.UpdateOrInsertRegistryHistoryItem(uniDimension.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag, "1", "");
							}
							else
							{
								OnMessage($"{itemText} opplasting feilet: {result.Message}", MSLogType.Error);
								recordResult.StatusDescription = result.Message;
								// A fatal client error sets the session-wide disable flag; |=
								// means this loop never clears it.
								sm.DisableAllHandlersinThisSession |= result.FatalError;
							}
						}

						recordResults.Add(recordResult);
					}

					// Rows with a null LastEdit count as the current watermark. The watermark
					// advances even when some records failed.
					var newMax = newlyCreatedOrModifiedItems.Max(x => x.LastEdit ?? BiggestDT);
					BiggestDT = (newMax > BiggestDT) ? newMax : BiggestDT;
				}
			}
			catch (Exception e)
			{
				// Records processed before the exception are still returned, but the whole session
				// is disabled and LastChange falls back to its starting value.
				status = SyncHandlerStatus.Error;
				errmsg = e.Message.ToString();
				OnMessage(e.ToString(), MSLogType.Error);
				sm.DisableAllHandlersinThisSession = true;
				BiggestDT = lastsync;
			}

			return new SyncRegisterResult { Status = status, StatusDescription = errmsg, RecordResults = recordResults, LastChange = BiggestDT };
		}

		/// <summary>
		/// The dedicated upload list wins whenever it has entries, with deactivated entries
		/// skipped. If every entry is deactivated, the result is empty and there is no fallback to
		/// DimensionsList. That plain list is used only when the upload list is empty, and it gives
		/// tag group 0 to each entry.
		/// </summary>
		private List<DimensionTypeItem> GetDimensionsToUploadFromConfigList(MWWSyncManager sm)
		{
			var rList = new List<DimensionTypeItem>();

			if (sm.SyncConnectionInfo.DimensionAsTagGroupUploadList.Count > 0)
			{
				foreach (DimensionAsTagGroupIntegrationSettingModel di in sm.SyncConnectionInfo.DimensionAsTagGroupUploadList)
				{
					if (!di.Deactivated)
					{
						rList.Add(new DimensionTypeItem(di.DimensionTypeId, di.TagGroupId));
					}
				}
			}
			else if (sm.SyncConnectionInfo.DimensionsList.Count > 0)
			{
				foreach (int dt in sm.SyncConnectionInfo.DimensionsList)
				{
					rList.Add(new DimensionTypeItem(dt, 0));
				}
			}

			return rList;
		}
	}
}
