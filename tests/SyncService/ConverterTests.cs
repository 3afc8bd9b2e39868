/*
 * Checks the converters between ERP (Uni) models and MW models, one direction at a time. Each
 * converter is built with company number 77 from SvcEnv and the company id string "5". Upward
 * conversions give external ids of the form number:key, and the delete conversions rebuild that id
 * from a one-column DataRow. The product-registration converter works downward. It resolves MW ids
 * through registry-history rows, a field-mapper template and settings, all of which the test
 * writes to the ERP database first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Fennotor.Common.Utils;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.Global.Enum;
using Fennotor.Sync.MWW.ModelConverter;
using MobileWorkerFieldMapper;
using MWIntegration.Model;
using MWIntegration.Model.Enums;
using Xunit;
using Map = MobileWorkerFieldMapper.Model;

namespace BackEnd.Tests.SyncService
{
    public class ConverterTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh environment, and Dispose removes its databases and store folder.
        /// </summary>
        readonly SvcEnv _env = new SvcEnv();

        public void Dispose() => _env.Dispose();

        /// <summary>
        /// Makes a DataRow with a single untyped column holding the string, which is the input
        /// shape the ConvertForDelete methods take.
        /// </summary>
        static DataRow Row(string column, string value)
        {
            var table = new DataTable();
            table.Columns.Add(column);
            return table.Rows.Add(value);
        }

        [Fact]
        public void EmployeeToUser()
        {
            // With false as the last argument, the user name comes from the email. Built with
            // true, as at the end of this test, the converter forms the user name as company id,
            // dash and employee number, which gives 5-11.
            var converter = new UniEmployeeToMWUserConverter(SvcEnv.Co, "5", false);
            var user = converter.Convert(new UniEmployeeModel { EmployeeNumber = 10, Name = "Ola Jon Nordmann", MailAdr = "ola@x.no", SelgerNr = 3,
                MobilePhone = "+47 99 99 99 99", Telephone = "ring meg", PID = "12a", BirthDate = new DateTime(1980, 5, 1) });

            // EmployeeNumber 10 fills both UserKey and EmployeeNumber, SelgerNr 3 makes the user a
            // supervisor, and an active employee comes out as New.
            Assert.Equal(("10", "10", "ola@x.no", true, UserStatusEnum.New), (user.UserKey, user.EmployeeNumber, user.EmployeeEmail, user.IsSupervisor.Value, user.Status));
            // The last word of Name becomes the last name and the words before it the first name.
            // The non-numeric Telephone and the PID containing a letter both come out null.
            Assert.Equal(("Ola Jon", "Nordmann", "+47 99 99 99 99", null, null), (user.FirstName, user.LastName, user.WorkMobilePhoneNumber, user.HomePhoneNumber, user.EmployeePIN));
            // The birth date is handed to MW as a UTC DateTime.
            Assert.Equal(DateTimeKind.Utc, user.DateOfBirth.Value.Kind);
            // NotActive maps to the Inactive status.
            Assert.Equal(UserStatusEnum.Inactive, converter.Convert(new UniEmployeeModel { Name = "Kari", NotActive = true, RegHistoryId = 1 }).Status);
            Assert.Equal("ola@x.no", user.UserName);
            Assert.Equal("5-11", new UniEmployeeToMWUserConverter(SvcEnv.Co, "5", true).Convert(new UniEmployeeModel { EmployeeNumber = 11, Name = "Kari Nordmann" }).UserName);
        }

        [Fact]
        public void OrderNoteUpAndDown()
        {
            var converter = new UniOrderNoteToMWOrderNoteConverter(SvcEnv.Co, "5", "4");
            var dato = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Local);

            // A blank title becomes a dash, ID 3 becomes external id 77:3, and the local Dato is
            // sent as a UTC timestamp.
            var up = converter.Convert(new UniOrderNoteModel { ID = 3, Title = " ", Message = "Husk nøkkel", Dato = dato });
            Assert.Equal(("77:3", "-", "Husk nøkkel", dato.ToUniversalTime()), (up.OrderNoteExtId, up.Title, up.Note, up.ModifyTimestamp.Value.UtcDateTime));

            // Downward, the part after the colon gives ID 3, FK_Type names the order-number
            // column, a 250-character title is cut to 200, and the timestamp comes back as the
            // local Dato.
            var down = converter.Convert(new OrderNoteModel { OrderNoteExtId = "77:3", Title = new string('t', 250), Note = "n", ModifyTimestamp = new DateTimeOffset(dato) });
            Assert.Equal(("ordre.ordrenr", 3, 200, "n", dato), (down.FK_Type, down.ID.Value, down.Title.Length, down.Message, down.Dato.Value));

            // ConvertForDelete needs only the ID column to rebuild 77:3.
            Assert.Equal("77:3", converter.ConvertForDelete(Row("ID", "3")).OrderNoteExtId);
        }

        [Fact]
        public void OrderLineUp()
        {
            var converter = new UniOrderProductToMWOrderProductConverter(SvcEnv.Co, "5", 2, 4);
            // TrackingID 501 gives external id 77:501, varenavn1 and Varetekst become name and
            // description, and Antall and enhet carry over as amount and unit.
            var line = converter.Convert(new UniOrderProductModel { TrackingID = 501, varenavn1 = "Kabel", Varetekst = "10 m", Antall = 2.5, enhet = "m" });

            // Order lines going up are always marked exported and active.
            Assert.Equal(("77:501", "Kabel", "10 m", 2.5, "m", true, true), (line.ProductExtId, line.Name, line.Description, line.Amount.Value, line.Unit, line.IsExported.Value, line.IsActive.Value));
            Assert.Equal("77:501", converter.ConvertForDelete(Row("TrackingID", "501")).ProductExtId);
        }

        [Fact]
        public void ProductRegistrationDownToOrderLine()
        {
            // Registry-history rows map MW order 30, product type 40 and location 50 to ERP keys
            // 1001, V1 and 2. The converted line shows these keys as order number, product number
            // and warehouse.
            _env.Mapped(8, "1001", 30);
            _env.Mapped(6, "V1", 40);
            _env.Mapped(5, "2", 50);
            // Order 1001 already has two lines: one with no itemnr and one with itemnr 3. With
            // LinkImportedOrderProductToFirstItem set, the imported line is expected to take
            // itemnr 3.
            _env.Sql("INSERT INTO c..VARELNORDRE (Ordrenr, Varenr, itemnr, anbudtype) VALUES (1001, 'V0', NULL, 1), (1001, 'V0', '3', 1)");
            // The mapper template sends MW field 11 to dimension_x, so the field value "1.5" ends
            // up there as a float.
            var map = new List<Map.MapFieldModel> { new Map.MapFieldModel { DestinationField = new Map.FieldModel { FieldName = "11" }, SourceField = new Map.FieldModel { FieldName = "dimension_x" } } };
            _env.Sql("INSERT INTO t..MobileWorkerFieldMapperTemplateDetails (MobileWorkerFieldMapperTemplateId, Template) VALUES (1, @1)", SerializeUtils.ToXmlString(map));
            // ProductNameAndDescription joins ProductType and Description with " - ". The
            // delivery-date setting makes leveringsdato the date part of AuditCreateDate.
            _env.Settings.OrderLineTextSource = OrderLineTextSource.ProductNameAndDescription;
            _env.Settings.LinkImportedOrderProductToFirstItem = true;
            _env.Settings.EnableOnImportSetOrderProductDeliveryDate = true;
            var converter = new MWProductRegistrationToUniOrderProductConverter(_env.Db.Client, _env.Settings, SvcEnv.Co, new Mapper(_env.Db.Client, _env.Client), _env.Client);

            var line = converter.Convert(new ProductRegistrationModel { OrderId = 30, ProductTypeId = 40, LocationId = 50, ProductType = "Kabel", Description = "10 m",
                AuditCreateDate = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc), Fields = new List<FieldModel> { new FieldModel { FieldId = 11, Value = "1.5" } } });

            // Besides the mapped keys, the line gets rabatt 100.
            Assert.Equal((1001, "V1", "Kabel - 10 m", 2, "3", 100, 1.5f), (line.ordrenr.Value, line.varenr, line.varetekst, line.lager.Value, line.itemnr, line.rabatt.Value, line.dimension_x.Value));
            Assert.Equal(new DateTime(2024, 3, 1), line.leveringsdato);

            // With no registry-history rows for order 31 or product type 41, the keys fall back to
            // the part after the colon of OrderExtId and ProductTypeExtId. Without a LocationId,
            // the warehouse stays null.
            var unmapped = converter.Convert(new ProductRegistrationModel { OrderId = 31, OrderExtId = "77:1002", ProductTypeId = 41, ProductTypeExtId = "77:V2", Description = "d", Fields = new List<FieldModel>() });
            Assert.Equal((1002, "V2", null), (unmapped.ordrenr.Value, unmapped.varenr, unmapped.lager));
        }
    }
}
