/*
 * Uploads order product lines to the Mobile Worker public API v2 as ProductRegistration records.
 * DoSync first checks three connection settings. It then loads changed lines through
 * OrderProductRepository and, for each line, resolves the Mobile Worker ids of storage, order and
 * product through RegistryHistoryHelpLib before posting a new line or patching a known one. Each
 * handled line leaves one SyncRecordResult, and successful uploads are written back to registry
 * history with the returned id and audit date. A failing line only marks its own result; the whole
 * run reports Error only when the handler is switched off or an exception escapes the loop.
 */
using System;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.MWW.Data.Repositories;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using MWIntegration.Model;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.Global;
using Fennotor.Sync.MWW.Global.Enum;
using MobileWorker.Api.Client;

namespace Fennotor.Sync.MWW.Upload
{
    class MWWOrderProductRegistrationUploadHandler : MWSyncCommonHandler
    {
        public override int Type { get { return (int)RegistryTypes.MMWOrderProductRegistrationUpload; } }

        /// <summary>
        /// Name identifies the handler; DisplayName is reused as the Description and as the label
        /// of every progress report.
        /// </summary>
        public MWWOrderProductRegistrationUploadHandler(ISyncManager syncManager) :
            base(syncManager)
        {
            Name = "MWWOrderProductRegistrationUploadHandler";
            DisplayName = "Ordrelinjer v2 - Opplasting";
            Description = DisplayName;
        }

        /// <summary>
        /// Returns the per-line results and the new LastChange watermark. The raw args.LastChange
        /// is the fetch point, and its normalized form is the fallback watermark.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            // SyncManager must be an MWWSyncManager: the as cast yields null otherwise, and the
            // next line would then throw outside any try block.
            MWWSyncManager mwwSyncManager = SyncManager as MWWSyncManager;

            OrderProductRepository repository = new OrderProductRepository(mwwSyncManager.Connection, mwwSyncManager.UniConnectionInfo);
            // Shares the manager's connection, integration client and company number; every id
            // lookup, flag and history write in the loop goes through this helper.
            RegistryHistoryHelpLib registryHistoryHelpLib = new RegistryHistoryHelpLib(mwwSyncManager.Connection, mwwSyncManager.integrationClient, mwwSyncManager.SyncConnectionInfo, mwwSyncManager.MobileWorker_CompanyNumber);
           
            // Normalized once up front. This is the value returned when the handler is off, when
            // nothing is fetched or when an exception escapes, so in those cases the watermark
            // does not move.
            DateTime lastCompletedValue = repository.GetNormalizedLastModifyDate(args.LastChange);

            string comment = string.Empty;
            bool skipSyncDueToNotActive = false;

            // All three must hold: product registering on, upload of order products on, and the
            // source set to ProductRegistrationV2. If any one is missing, the handler is disabled.
            if(!mwwSyncManager.SyncConnectionInfo.ProductsRegisteringActivated
                || !mwwSyncManager.SyncConnectionInfo.UploadOrderProductsToMobileWorker 
                || mwwSyncManager.SyncConnectionInfo.OrderProductMobileWorkerSource != OrderProductMobileWorkerSourceEnum.ProductRegistrationV2)
            {
                skipSyncDueToNotActive = true;
                comment = "Handler ikke aktivert!";
            }

            List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

            if (skipSyncDueToNotActive)
            {
                OnMessage(comment, MSLogType.Informative);
                // A disabled handler reports Error, not OK, and returns no record results.
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = comment, RecordResults = recordResults, LastChange = lastCompletedValue };
            }


            try
            {
                List<object> ids = new List<object>();
                // With no included IDs, DefaultIfEmpty gives a list holding only -1 instead of an
                // empty list. Cast throws if an entry is not a SyncFailedRecord, and the outer
                // catch turns that into an Error result.
                ids = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => (object)x.ID).DefaultIfEmpty(-1).ToList();

                 List<UniOrderProductModel> list = repository.GetSyncData(args.LastChange, ids);

                // An empty fetch ends the run as OK with the normalized watermark.
                if (list.Count <= 0)
                {
                    return new SyncRegisterResult() { Status = SyncHandlerStatus.OK, StatusDescription = "", RecordResults = recordResults, LastChange = lastCompletedValue };
                }

                int count = 0;
                int max = list.Count;

                foreach (UniOrderProductModel uniOrderProduct in list)
                {

                    count++;
                    // Progress counts every fetched line, including those skipped below.
                    OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, max, DisplayName)));

                    // A line whose download is at or after its last edit gets no record result at
                    // all; if either timestamp is null the check is skipped. For example, a line
                    // downloaded at 10:05 local time and edited at 10:00 is skipped, while one
                    // edited at 10:10 is uploaded.
                    if(uniOrderProduct.DownloadedAt != null && uniOrderProduct.LastEdit != null)
                    {
                        if (uniOrderProduct.DownloadedAt.Value.LocalDateTime >= uniOrderProduct.LastEdit.Value)
                        {
                            //Skip downloaded records
                            continue;
                        }
                    }

                    int      trackingId = uniOrderProduct.TrackingID;
                    int        orderNum = uniOrderProduct.Ordrenr; 
                    string productTypeId = uniOrderProduct.Varenr;

                    SyncRecordResult recordResult = new SyncRecordResult();
                    ProductRegistrationModel apiModel = new ProductRegistrationModel();
                    // PK is set before any check, so every result, failures included, is keyed by
                    // the tracking id.
                    recordResult.PK = trackingId;

                    // Every continue inside this try still runs the finally, so each line that
                    // reaches this point adds exactly one result. The lock refresh after the block
                    // is skipped for those lines.
                    try
                    {


                        List<string> groupsToUpload = mwwSyncManager.SyncConnectionInfo.UploadProductsFromProductGroups;
                        // Group filtering applies only when exportAllProducts is off and at least
                        // one group is listed. Matching uses exact, case-sensitive string
                        // equality, and a line with no Varegruppe is always filtered out.
                        if(!mwwSyncManager.SyncConnectionInfo.exportAllProducts && groupsToUpload != null && groupsToUpload.Count > 0 )
                        {
                            if(String.IsNullOrEmpty(uniOrderProduct.Varegruppe) || !groupsToUpload.Exists(validGroup => validGroup == uniOrderProduct.Varegruppe))
                            {
                                string message = $"INFO: Varelinje med TrackingId {trackingId} under ordrenummer {uniOrderProduct.Ordrenr} hoppet over.\r\nInnstilling for å kun eksportere varer under valgte varegrupper er aktiv. Vare {uniOrderProduct.Varenr} - '{uniOrderProduct.varenavn1}' tilhører ikke en av de valgte varegruppe og blir derfor ikke lastet opp.";
                                OnMessage(message, MSLogType.Informative);
                                // A filtered line counts as OK, not as an error.
                                recordResult.Status = SyncHandlerStatus.OK;
                                recordResult.StatusDescription = message;
                                continue;
                            }
                        }






                        // The line's own StorageId takes precedence; only when it is null is the
                        // configured default converted with StringToInt.
                        int? storageId = uniOrderProduct.StorageId ?? HelpFunctions.StringToInt(mwwSyncManager.SyncConnectionInfo.DefaultStorageForOrderProduct);
                        // A null or negative storage id leaves LocationId unset, and the upload
                        // goes ahead without a location.
                        if (storageId != null && storageId >= 0)
                        {

                            int? locationId = registryHistoryHelpLib.FindMwIdFromUniId(storageId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Storage);

                            if (locationId == null)
                            {
                                string errorText = string.Empty;
                                // Storage 0 is not flagged for resync, and its message points to a
                                // full storage resync instead. Any other id is flagged with
                                // FlagRecordForSync, and the returned text is appended to the
                                // error.
                                if (storageId == 0)
                                {
                                    errorText = $"FEIL: Kunne ikke finne eller parse lager 0 sin MWid for varelinje med TrackingId {trackingId} " +
                                        $"som ligger på Ordrenummer {uniOrderProduct.Ordrenr}. For å få mappet lager 0 sin MWId anbefales det å resynkronisere lager registeret i sin helhet gjennom Resynkroniser -> Opplasting - Lager";
                                }
                                else
                                {
                                    string errorMessage = registryHistoryHelpLib.FlagRecordForSync(storageId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Storage);

                                    errorText = string.Format("FEIL: Kunne ikke finne eller parse lager {0} sin MwId for varelinje med TrackingId {1} som ligger på Ordrenummer {2}: {3}", storageId, trackingId, uniOrderProduct.Ordrenr, errorMessage);
                                }

                                OnMessage(errorText);
                                recordResult.StatusDescription = errorText;
                                recordResult.Status = SyncHandlerStatus.Error;
                                continue;
                            }

                            apiModel.LocationId = locationId;
                        }


                        // 1. orderID
                        int? orderId = registryHistoryHelpLib.FindMwIdFromUniId(orderNum.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Order);
                        // A missing order mapping flags the order for sync and skips the line as
                        // an error; the product lookup below follows the same pattern.
                        if (orderId == null)
                        {
                            string errorMessage = registryHistoryHelpLib.FlagRecordForSync(orderNum.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Order);

                            string errorText = string.Format("FEIL: Kunne ikke finne eller parse ordre {0} sin MwId for varelinje med TrackingId {1}: {2}", orderNum, trackingId, errorMessage);

                            OnMessage(errorText);
                            recordResult.StatusDescription = errorText;
                            recordResult.Status = SyncHandlerStatus.Error;
                            continue;
                        }

                        apiModel.OrderId = orderId.Value;

                        // 2. ProductType i MW
                        int? productTypeIdMW = registryHistoryHelpLib.FindMwIdFromUniId(productTypeId, string.Empty, (int)Global.Common.RegistryHistoryTypes.Product);
                        if (productTypeIdMW == null)
                        {
                            string errorMessage = registryHistoryHelpLib.FlagRecordForSync(productTypeId, string.Empty, (int)Global.Common.RegistryHistoryTypes.Product);
                            string errorText = string.Format("FEIL: Kunne ikke finne eller parse varenr {0} sin MwId for varelinje med TrackingId {1} som ligger på Ordrenummer {2}: {3}", productTypeId, trackingId, orderNum, errorMessage);

                            OnMessage(errorText);
                            recordResult.StatusDescription = errorText;
                            recordResult.Status = SyncHandlerStatus.Error;
                            continue;
                        }

                        apiModel.ProductTypeId = productTypeIdMW;
                        // MakeExtId builds the external id from the tracking id and the company
                        // number.
                        apiModel.ProductRegistrationExtId = HelpFunctions.MakeExtId(trackingId, mwwSyncManager.MobileWorker_CompanyNumber);
                        apiModel.Description = uniOrderProduct.Varetekst;
                        apiModel.Quantity = uniOrderProduct.Antall;
                        apiModel.Unit = uniOrderProduct.enhet;
                        apiModel.IsExported = true;

                        // A line with no registry history row is posted as new; an existing row
                        // means a Patch of the known id.
                        bool isNew = uniOrderProduct.RegHistoryId == null;
                        int? mwId = uniOrderProduct.MwId;

                        // A new client is built for each line. The environment is Sit when
                        // CompanyMwwGUID contains api-sit (case-sensitive), otherwise Production.
                        MwPublicApiClient client = new MwPublicApiClient(new MwConnectionInfo()
                            {
                                ApiKey = mwwSyncManager.SyncConnectionInfo.ApiKey,
                                Environment = mwwSyncManager.SyncConnectionInfo.CompanyMwwGUID.Contains("api-sit") ? MwEnvironment.Sit : MwEnvironment.Production
                            
                            });

                        // This placeholder is always replaced by the Post or Patch result below.
                        ApiResult<ProductRegistrationModel> result = new ApiResult<ProductRegistrationModel>(); 

                        if (!isNew)
                        {
                            if (mwId == null || mwId == 0) // ble utslettet i MW?
                            {
                                // MapMwId looks up the registration by tracking id under the
                                // OrderProductRegistration type. An error here ends the line with
                                // only the result text and no log message.
                                RegistryHistoryHelpLib.MappingResult mapping = registryHistoryHelpLib.MapMwId(trackingId.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.OrderProductRegistration);
                                if (mapping.IsError)
                                {
                                    recordResult.Status = SyncHandlerStatus.Error;
                                    recordResult.StatusDescription = mapping.ErrorMessage;
                                    continue;
                                }
                                else if (mapping.IsNoDataReturned)
                                {
                                    // When no data comes back, the OrderProduct registry history
                                    // row for the tracking id is deleted and the line is reported
                                    // as an error.
                                    registryHistoryHelpLib.DeleteRegistryHistoryItem(trackingId.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderProduct);

                                    string errorMessage = String.Format("FEIL: {0} - {1} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.", trackingId, uniOrderProduct.Varetekst);

                                    OnMessage(errorMessage);
                                    recordResult.Status = SyncHandlerStatus.Error;
                                    recordResult.StatusDescription = errorMessage;
                                    continue;
                                }
                                else
                                {
                                    // A found mapping replaces the missing id, and the Patch below
                                    // uses it.
                                    mwId = mapping.MwId;
                                }
                            }

                            apiModel.ProductRegistrationId = mwId.Value;
                            // The id is sent both in the route and in the body.
                            result = client.Patch<ProductRegistrationModel, ProductRegistrationModel>("v2", $"ProductRegistration/{mwId}", apiModel);
                        }
                        else // Insert
                        {
                            result = client.Post<ProductRegistrationModel, ProductRegistrationModel>("v2", "ProductRegistration", apiModel);
                        }
                      

                        if (result.IsOk)
                        {
                            // Only an explicit false triggers the extra call; null leaves the
                            // registration as it is. The result of the follow-up Post is not
                            // checked.
                            if(result.Data.IsSynchronized != null && !(bool)result.Data.IsSynchronized)
                            {
                                // Gjør et api kall for å sikre at registreringer har blitt opprettet i MW sitt system med sitt MwId.
                                client.Post<ProductRegistrationModel, object>("v2", "ProductRegistration/MarkAsSynchronized", new { productRegistrationId = result.Data.ProductRegistrationId });
                            }

                            recordResult.Status = SyncHandlerStatus.OK;
                            OnMessage($"Vare ln ordre med Tracking Id {trackingId} for Ordrenr {orderNum} lastet opp ok", MSLogType.Informative);
                            // For both Post and Patch, history is written under the OrderProduct
                            // type with the id and audit date returned by the API.
                            registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(uniOrderProduct.TrackingID.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderProduct, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, result.Data.ProductRegistrationId, result.Data.AuditModifyDate);
                        }
                        else
                        {

                            // The null-conditional chain yields bool?, so == true is needed. A
                            // missing MwException or Errors list falls through to the general
                            // failure branch.
                            if (result.MwException?.Errors?.Any(x => x.ErrorCode == ApiErrorCodes.NO_REG_HISTORY_FOUND || x.ErrorCode == ApiErrorCodes.WRONG_COMPANY) == true) // No registery history found
                            {
                                string message = $"Opplasting av ordrelinje {uniOrderProduct.TrackingID} som tilhører ordrenr {orderNum} med Varenr {productTypeId} feilet på grun av Register historie mangler. Prøver igjen ved neste synk";
                                OnMessage(message);
                                recordResult.Status = SyncHandlerStatus.Error;
                                recordResult.StatusDescription = message;
                                // Unlike the success path, history is updated here with no options
                                // and with null id and date.
                                registryHistoryHelpLib.UpdateOrInsertRegistryHistoryItem(trackingId.ToString(), (int)Global.Common.RegistryHistoryTypes.OrderProduct, "1", "", UpdateRegistryHistoryOptions.None, null, null);
                            }
                            else
                            {
                                string message = string.Format("Vare ln ordre {0} som tilhører Ordrenr {1} med Varenr {2} feilet opplastingen: {3}", trackingId, orderNum, productTypeId, result.ErrorMessage);
                                // BuildErrorMessageFromRequest adds details from the MwException
                                // to the text. This branch leaves registry history untouched.
                                message = HelpFunctions.BuildErrorMessageFromRequest(message, result.MwException);

                                recordResult.Status = SyncHandlerStatus.Error;
                                recordResult.StatusDescription = message;
                                OnMessage(message, MSLogType.Critical);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception in one line becomes that line's error result, and the loop
                        // moves on to the next line.
                        string message = $"FEIL: En generell feil oppstord under opplasting av varelinje {trackingId} som tilhører orderenummer {orderNum} med varenummer {productTypeId}. Årsak: {ex}";
                        OnMessage(message, MSLogType.Critical);
                        recordResult.Status = SyncHandlerStatus.Error;
                        recordResult.StatusDescription = message;
                    }
                    finally
                    {
                        recordResults.Add(recordResult);
                    }

                    // Reached only by lines that ran to the end of the try, so GetLock is called
                    // when such a line's count is divisible by 10. A failing call is logged and
                    // the run continues.
                    if (count % 10 == 0) // hvert 10. gang
                    {
                        try
                        {
                            mwwSyncManager.SettingProvider.GetLock();
                        }
                        catch (Exception ex)
                        {
                            OnMessage(ex.Message, MSLogType.Critical);
                        }
                    }
                }

                // The watermark becomes the latest LastEdit among all fetched lines, including
                // skipped, filtered and failed ones; a null LastEdit counts as the current value,
                // and the watermark never moves backwards. For example, a current value of 08:00
                // with edits at 09:00 and null gives 09:00.
                DateTime time = list.Max(x => x.LastEdit ?? lastCompletedValue);
                lastCompletedValue = time > lastCompletedValue ? time : lastCompletedValue;                

                return new SyncRegisterResult() { Status = SyncHandlerStatus.OK, StatusDescription = "", RecordResults = recordResults, LastChange = lastCompletedValue };
            }
            catch (Exception excp)
            {
                OnMessage(excp.ToString(), MSLogType.Critical);
                // An exception that escapes the loop returns the results gathered so far with the
                // watermark not advanced.
                return new SyncRegisterResult() { Status = SyncHandlerStatus.Error, StatusDescription = excp.Message.ToString(), RecordResults = recordResults, LastChange = lastCompletedValue };
            }
        }
    }
}
