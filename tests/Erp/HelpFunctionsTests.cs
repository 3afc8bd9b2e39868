/*
 * Pins the string and date helpers used for MobileWorker ext ids and SQL dates. An ext id is a
 * company number, a colon and the ERP id. Dates have fixed text layouts, and a failed parse
 * returns a default DateTime and sets a static flag. API errors are folded into one block of text.
 */
using System;
using System.Collections.Generic;
using Fennotor.Sync.MWW.Helpers;
using MobileWorker.Api.Models;
using Xunit;

namespace BackEnd.Tests.Erp
{
    public class HelpFunctionsTests
    {
        [Theory]
        [InlineData("co1:12", "12", 12)]
        [InlineData("co1:dimtype2dim5", "dimtype2dim5", null)]
        [InlineData("12", "12", 12)]
        [InlineData("", "", null)]
        public void ExtIdsGiveBackTheErpId(string extId, string id, int? intId)
        {
            // The prefix up to the colon is dropped, and an id without a colon comes back
            // unchanged. The int form is null when the rest, such as "dimtype2dim5", is not a
            // number.
            Assert.Equal(id, extId.ExtractIdFromExtId());
            Assert.Equal(intId, HelpFunctions.ExtractIdAsInt(extId));
        }

        [Fact]
        public void MakeExtIdPrefixesTheCompanyNumber()
        {
            Assert.Equal("co1:12", 12.MakeExtId("co1"));
            Assert.Equal("co1:12", HelpFunctions.MakeExtId("12", "co1"));
            // A null id gives null rather than a bare prefix.
            Assert.Null(HelpFunctions.MakeExtId(null, "co1"));
        }

        [Fact]
        public void DateFormatsAreTheOnesTheSqlExpects()
        {
            var dt = new DateTime(2024, 3, 5, 14, 7, 9, 45);
            Assert.Equal("2024-03-05 14:07:09.045", HelpFunctions.DateTime2CustomStringFormat(dt));
            // The milliseconds are padded to three digits, so 45 becomes 045, and the
            // day-month-year form ends with a space.
            Assert.Equal("05.03.2024 ", HelpFunctions.DateTime2StringDMY(dt));
        }

        [Fact]
        public void ShortDateStringsSetTheParsingErrorFlag()
        {
            Assert.Equal(new DateTime(), HelpFunctions.DTString2DateTime("2024-03-05"));
            // The flags are static, so each one is read straight after its own call.
            Assert.True(HelpFunctions.DTString2DateTime_ParsingError);
            Assert.Equal(new DateTime(), HelpFunctions.DTString2DateTime2("2024-03-05 14:07:09"));
            Assert.True(HelpFunctions.DTString2DateTime2_ParsingError);
        }

        [Fact]
        public void ErrorMessageListsTheApiErrors()
        {
            var error = new ExceptionApiModel
            {
                ExceptionTag = "T1",
                Errors = new List<ErrorApiModel> { new ErrorApiModel { ErrorCode = 10029, MemberName = "OrderKey", Message = "in use" } }
            };

            // Each error adds a line of its code, member name and message joined by " - ". A null
            // model leaves the header alone.
            Assert.Equal("FEIL\nExceptionTag: T1.\n10029 - OrderKey - in use", HelpFunctions.BuildErrorMessageFromRequest("FEIL", error));
            Assert.Equal("FEIL", HelpFunctions.BuildErrorMessageFromRequest("FEIL", null));
        }
    }
}
