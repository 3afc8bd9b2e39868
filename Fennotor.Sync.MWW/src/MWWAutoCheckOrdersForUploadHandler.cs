/*
 * Once per run, when a start date is configured in dd.MM.yyyy form, creates Mobile Worker order
 * headers in t..mw_OrdreHead. A header is created for each order dated on or after that date that
 * has a dim1 above zero and no header yet. It then sets LastEdit to now on the dimension or
 * contract row referenced by those orders' dim1. Everything runs as one SQL batch that returns how
 * many headers were inserted. The result is Ok with LastChange set to now even when the date is
 * empty or unparsable, in which case nothing runs; failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using MWIntegration.Model;
using MWIntegrationClient;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.MWW
{
    class MWWAutoCheckOrdersForUploadHandler : MWSyncCommonHandler
    {
        public override int Type => (int)RegistryTypes.MWWAutoCheckOrdersForUploadToMW;

        public MWWAutoCheckOrdersForUploadHandler(ISyncManager syncManager) : base(syncManager)
        {
            this.Name = nameof(MWWAutoCheckOrdersForUploadHandler);
            this.DisplayName = "Ordre eksport etter valgt dato - Opplasting";
            this.Description = this.DisplayName;
        }

        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var syncManager = this.SyncManager as MWWSyncManager;

            if (!string.IsNullOrEmpty(syncManager.SyncConnectionInfo.autoCheckOrderToUploadToMWFromDate))
            {
                try
                {
                    // Parsing requires a two-digit day, two-digit month and four-digit year
                    // separated by dots; any other text skips the handler silently.
                    if (DateTime.TryParseExact(syncManager.SyncConnectionInfo.autoCheckOrderToUploadToMWFromDate, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime result))
                    {
                        this.OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, this.DisplayName)));

                        // Fetch all uploadable orders after chosen date and insert into MW table t..mw_OrdreHead.
                        // Id can't be found in mw_OrdreHead Table.
                        // Order Date must be >= then chosen date.
                        // Dimensjoner must be > 0.

                        string UpdateColumnToForceOrderToBeReuploaded_QueryString;
                        string OrderResponsible = "0";

                        // Without the contracting module an order's dim1 is matched against a
                        // type-1 Dimensjon row, and otherwise against an OrderContract ID, so the
                        // LastEdit update targets one table or the other.
                        if (syncManager.SyncConnectionInfo.ClientNotUseContractingModule)
                        {
                            UpdateColumnToForceOrderToBeReuploaded_QueryString = $@"
UPDATE y..Dimensjon
SET LastEdit = GETDATE()
WHERE DimType = 1
AND DimTall IN (SELECT DISTINCT dim1 FROM c..ORDRE as o1 WHERE o1.Ordrenr IN (SELECT OrderNo FROM @OrderNoTable));
";
                        }
                        else
                        {
                            UpdateColumnToForceOrderToBeReuploaded_QueryString = $@"
UPDATE c..OrderContract
SET LastEdit = GETDATE()
WHERE ID IN (SELECT DISTINCT dim1 FROM c..ORDRE as o1 WHERE o1.Ordrenr IN (SELECT OrderNo FROM @OrderNoTable));
";
                        }

                        // A null setting counts as enabled. The supervisor then becomes the
                        // employee number of the order's first seller, or 0 when no seller row
                        // matches, instead of the constant 0.
                        if (syncManager.SyncConnectionInfo.EnableSetOrderResponsibleFromSeller.GetValueOrDefault(true))
                        {
                            OrderResponsible = $"ISNULL((SELECT TOP 1 Ansatt_nr FROM c..Selger AS s1 WHERE s1.Nr = o.Selgernr1), 0)"; // SELGER NR 1
                        }

                        // The OUTPUT clause captures only the order numbers inserted in this
                        // batch, so the following UPDATE and the final COUNT cover only this run's
                        // inserts. The NOT IN filter prevents duplicate headers. Export is -1, and
                        // ExportOrderLines is -1 or 0 depending on the products-by-default
                        // setting.
                        var queryString = $@"
DECLARE @OrderNoTable TABLE (OrderNo int);

INSERT INTO t..mw_OrdreHead (Ordrenr, Export, ExportOrderLines, Name, Description, DeliveryDate, SupervisorId)
OUTPUT inserted.Ordrenr INTO  @OrderNoTable
SELECT ordrenr
, -1
, {(syncManager.SyncConnectionInfo.UploadOrderProductsToMobileWorkerByDefaultOn ? -1 : 0)}
, ISNULL(kommentarer, '') AS kommentarer
, ISNULL(jobbBeskrivelse, '') AS jobbBeskrivelse
, LeveringsDato
, {OrderResponsible} AS OrderResponsible
FROM c..ORDRE AS o
WHERE Ordredato >= @1
AND dim1 > 0
AND ordrenr NOT IN (SELECT Ordrenr FROM t..mw_OrdreHead);

{UpdateColumnToForceOrderToBeReuploaded_QueryString}

SELECT COUNT(OrderNo) FROM @OrderNoTable;
";

                        // The parsed date goes along with the batch, which refers to it as @1; the
                        // batch's last SELECT supplies the count.
                        var rowsAffected = syncManager.Connection.GetSQL<int>(queryString, result);
                        if (rowsAffected > 0)
                        {
                            this.OnMessage($"Opprettelse av header for {rowsAffected} ordrer var vellyket og er markert for eksportering!");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error is only logged, and the handler still reports Ok below.
                    this.OnMessage("FEIL: Et problem har oppstått ved automatisk opprettelse av Mobile Worker ordreheadere:\n" + ex.Message, MSLogType.Error);
                }
            }

            return new SyncRegisterResult() { Status = SyncHandlerStatus.Ok, StatusDescription = "", RecordResults = new List<SyncRecordResult>(), LastChange = DateTime.Now };
        }
    }
}
