/*
 * Checks the validators that run on converted records before upload or buffering. Each validator
 * returns ValidationResult items, and a result with SkipExecution stops the record. Skips reports
 * whether any result stops it, and each test seeds only the ERP rows its validator queries.
 */
using System;
using System.Linq;
using Fennotor.Sync.MWW.ModelValidator;
using MWIntegration.Model;
using Xunit;
using ImportModel = Fennotor.Import.MWW.Model;

namespace BackEnd.Tests.SyncService
{
    public class ValidatorTests : IDisposable
    {
        readonly SvcEnv _env = new SvcEnv();

        public void Dispose() => _env.Dispose();

        static bool Skips(System.Collections.Generic.IEnumerable<Fennotor.Sync.MWW.Global.Common.ValidationResult> results) => results.Any(r => r.SkipExecution);

        [Fact]
        public void EmployeeNeedsFirstAndLastNameAndAnEmailOfItsOwnUnlessUploadedWithoutEmail()
        {
            // Names 1 and 2 each have a standard email, and one further standard address is shared
            // by both names.
            _env.Sql("INSERT INTO c..c_Name (ID, Name) VALUES (1, 'Ola Nordmann'), (2, 'Kari Nordmann')");
            _env.Sql("INSERT INTO c..C_Email (NameLink, Standard, MailAdr) VALUES (1, -1, 'ola@x.no'), (2, -1, 'felles@x.no'), (1, -1, 'felles@x.no')");
            _env.Sql("INSERT INTO c..tl_Employee (EmployeeNumber, NameID) VALUES (10, 1), (11, 2)");
            var validator = new UniEmployeeToMWUserValidator(_env.Db.Client, false);

            // A full name with an address that only name 1 has passes with no results at all.
            Assert.Empty(validator.Validate(new UserModel { FirstName = "Ola", LastName = "Nordmann", EmployeeEmail = "ola@x.no" }));
            // A missing last name stops the record.
            Assert.True(Skips(validator.Validate(new UserModel { FirstName = "Ola", EmployeeEmail = "ola@x.no" })));
            // The shared address gives exactly one stopping result, and its message names the
            // other employee as number, dash and name.
            var shared = Assert.Single(validator.Validate(new UserModel { FirstName = "Kari", LastName = "Nordmann", EmployeeEmail = "felles@x.no" }));
            Assert.True(shared.SkipExecution);
            Assert.Contains("11 - Kari Nordmann", shared.Message);
            // An empty email stops the record, unless the validator is built with true as its
            // second argument.
            Assert.True(Skips(validator.Validate(new UserModel { FirstName = "Per", LastName = "Hansen", EmployeeEmail = "" })));
            Assert.Empty(new UniEmployeeToMWUserValidator(_env.Db.Client, true).Validate(new UserModel { FirstName = "Per", LastName = "Hansen", EmployeeEmail = "" }));
        }

        [Fact]
        public void OrderNoteNeedsUserAndShortNoteUpAndOrderDown()
        {
            var validator = new UniOrderNoteToMWOrderNoteValidator(_env.Db.Client);

            // User 7 with a note of 2048 characters passes, while user 0 or a note of 2049
            // characters stops it.
            Assert.Empty(validator.Validate(new OrderNoteModel { UserId = 7, Note = new string('n', 2048) }));
            Assert.True(Skips(validator.Validate(new OrderNoteModel { UserId = 0, Note = "n" })));
            Assert.True(Skips(validator.Validate(new OrderNoteModel { UserId = 7, Note = new string('n', 2049) })));
            // Downward, an import note is stopped unless FK_ID is set.
            Assert.Empty(validator.Validate(new ImportModel.OrderNoteModel { FK_ID = 1001 }));
            Assert.True(Skips(validator.Validate(new ImportModel.OrderNoteModel())));
        }

        [Fact]
        public void OrderProductIsNeverStopped()
        {
            // Even an empty OrderProductModel gets no stopping result.
            Assert.False(Skips(new UniOrderProductToMWOrderProductValidator(_env.Db.Client).Validate(new OrderProductModel())));
        }

        [Fact]
        public void ProductRegistrationNeedsProductAndImportedOrderAndIsBufferedOnce()
        {
            _env.Sql("INSERT INTO c..VARER (Varenr) VALUES ('V1')");
            // A buffer row already exists with ExternalID 9 under agent 1100, source 3 and handler
            // 2008; the validator is built with source 3.
            _env.Sql("INSERT INTO t..Import_Data (ImportAgentRef, Import_SourceRef, Import_HandlerRef, ExternalID) VALUES (1100, 3, 2008, '9')");
            var validator = new MWProductRegistrationToUniOrderProductValidator(_env.Db.Client, _env.Settings, 3);
            // The 13-character enhet is shortened to 10 characters by Validate itself.
            var line = new ImportModel.OrderProductModel { varenr = "V1", ordrenr = 1001, enhet = "stykker123456" };

            // ToList forces the results to be enumerated, so the shortening has happened before
            // enhet is read.
            Assert.Empty(validator.Validate(line, 8).ToList());
            Assert.Equal("stykker123", line.enhet);
            // With 9 as the second argument, which matches the existing buffer row, the record
            // stops.
            Assert.True(Skips(validator.Validate(line, 9)));
            // Unknown product V2 stops the record, and so does a line without an order number.
            Assert.True(Skips(validator.Validate(new ImportModel.OrderProductModel { varenr = "V2", ordrenr = 1001 }, 8)));
            Assert.True(Skips(validator.Validate(new ImportModel.OrderProductModel { varenr = "V1" }, 8)));
        }
    }
}
