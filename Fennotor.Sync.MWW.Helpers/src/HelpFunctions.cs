/*
 * Static helpers used across the sync code for date formatting and fixed-position date parsing,
 * nullable number parsing, phone and e-mail checks, prefixed external ids, error text, string
 * trimming and quote doubling, XML round trips and list chunking. The methods are independent,
 * except that ExtractIdAsInt builds on ExtractIdFromExtId and the two XML methods agree on UTF-16
 * text. The two date parsers report failure through public static flags that every call
 * overwrites. Such a flag must therefore be read right after its call, and concurrent callers
 * share it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using MobileWorker.Api.Models;

namespace Fennotor.Sync.MWW.Helpers
{
    public static class HelpFunctions
    {
        /// <summary>
        /// The "m" standard format prints the MonthDayPattern. Replacing that pattern makes "m"
        /// emit the full custom layout: year-month-day hour:minute:second.millisecond.
        /// </summary>
        public static string DateTime2CustomStringFormat(DateTime dt)
        {
            DateTimeFormatInfo myDTFI = new DateTimeFormatInfo();
            myDTFI.MonthDayPattern = "yyyy-MM-dd HH:mm:ss.fff";

            return dt.ToString("m", myDTFI);
        }

        public static bool DTString2DateTime_ParsingError;

        public static DateTime DTString2DateTime(string inDTString)
        {
            // Padding to 19 characters keeps every Substring below in range for short input.
            // Missing parts become spaces, which int.Parse rejects, so a date-only string sets the
            // error flag. The separator positions 4, 7, 10, 13 and 16 are never checked, and a
            // null input throws here.
            string DTString = inDTString.PadRight(19); 

            DTString2DateTime_ParsingError = false;
            string Year = DTString.Substring(0, 4);
            string Month = DTString.Substring(5, 2);
            string Day = DTString.Substring(8, 2);
            string Hours = DTString.Substring(11, 2);
            string Min = DTString.Substring(14, 2);
            string Sec = DTString.Substring(17, 2);
            int MyYear = 0, MyMonth = 0, MyDay = 0, MyHours = 0, MyMin = 0, MySec = 0;

            bool ParsingErrors = false;

            try { MyDay = int.Parse(Day); }
            catch { MyDay = 0; ParsingErrors = true; }

            try { MyMonth = int.Parse(Month); }
            catch { MyMonth = 0; ParsingErrors = true; }

            try { MyYear = int.Parse(Year); }
            catch { MyYear = 0; ParsingErrors = true; }

            try { MyHours = int.Parse(Hours); }
            catch { MyHours = 0; ParsingErrors = true; }

            try { MyMin = int.Parse(Min); }
            catch { MyMin = 0; ParsingErrors = true; }

            try { MySec = int.Parse(Sec); }
            catch { MySec = 0; ParsingErrors = true; }


            // A zero month, day or year counts as a failure even though int.Parse succeeded, for
            // example a field of "00".
            if ((MyMonth == 0) || (MyDay == 0) || (MyYear == 0)) {ParsingErrors = true; }

            DateTime DT;
            if (ParsingErrors == false)
            {
                // Values that parse but form no calendar date, such as month 13 or day 31 in a
                // 30-day month, make the constructor throw. The catch turns that into the default
                // DateTime plus the error flag.
                try
                {
                    DT = new DateTime(MyYear,
                        MyMonth,
                        MyDay,
                        MyHours,
                        MyMin,
                        MySec,
                        0);
                }
                catch
                {
                    DT = new DateTime();
                    ParsingErrors = true;
                }
            }
            else
            {
                DT = new DateTime();
            }
            // Callers must check this flag rather than the returned value, because on failure the
            // value is DateTime.MinValue.
            DTString2DateTime_ParsingError = ParsingErrors;
            return DT;
        }

        public static bool DTString2DateTime2_ParsingError;

        public static DateTime DTString2DateTime2(string inDTString)
        {
            // Uses the same fixed positions as DTString2DateTime, plus milliseconds in characters
            // 20 to 22. Input without a three-digit millisecond part is padded with spaces and
            // fails.
            string DTString = inDTString.PadRight(23); 

            DTString2DateTime2_ParsingError = false;
            string Year = DTString.Substring(0, 4);
            string Month = DTString.Substring(5, 2);
            string Day = DTString.Substring(8, 2);
            string Hours = DTString.Substring(11, 2);
            string Min = DTString.Substring(14, 2);
            string Sec = DTString.Substring(17, 2);
            string milisec = DTString.Substring(20, 3);
            int MyYear = 0, MyMonth = 0, MyDay = 0, MyHours = 0, MyMin = 0, MySec = 0, Mymilisec = 0;

            bool ParsingErrors = false;

            try { MyDay = int.Parse(Day); }
            catch { MyDay = 0; ParsingErrors = true; }

            try { MyMonth = int.Parse(Month); }
            catch { MyMonth = 0; ParsingErrors = true; }

            try { MyYear = int.Parse(Year); }
            catch { MyYear = 0; ParsingErrors = true; }

            try { MyHours = int.Parse(Hours); }
            catch { MyHours = 0; ParsingErrors = true; }

            try { MyMin = int.Parse(Min); }
            catch { MyMin = 0; ParsingErrors = true; }

            try { MySec = int.Parse(Sec); }
            catch { MySec = 0; ParsingErrors = true; }

            try { Mymilisec = int.Parse(milisec); }
            catch { Mymilisec = 0; ParsingErrors = true; }


            if ((MyMonth == 0) || (MyDay == 0) || (MyYear == 0)) { ParsingErrors = true; }

            DateTime DT;
            if (ParsingErrors == false)
            {
                try
                {
                    DT = new DateTime(MyYear,
                        MyMonth,
                        MyDay,
                        MyHours,
                        MyMin,
                        MySec,
                            Mymilisec);
                }
                catch
                {
                    DT = new DateTime();
                    ParsingErrors = true;
                }
            }
            else
            {
                DT = new DateTime();
            }
            DTString2DateTime2_ParsingError = ParsingErrors;
            return DT;
        }
        
        /// <summary>
        /// Returns null for null, empty or non-integer text; parsing uses the current culture.
        /// </summary>
        public static int? StringToInt(string value)
        {
            if (String.IsNullOrEmpty(value))
            {
                return null;
            }

            int result;
            if (int.TryParse(value, out result))
            {
                return result;
            }

            return null;
        }

        public static bool ValidatePhoneNumber(string phoneNumber)
        {
            if (String.IsNullOrEmpty(phoneNumber))
            {
                return false;
            }

            // Accepts an optional plus, then either one to four digits in parentheses or one to
            // three digits, then 5 to 20 digits or spaces. For example, "+47 12345678" matches as
            // "+", "47" and " 12345678".
            var phoneRegex = new Regex(@"^\+?((\()\d{1,4}(\))|\d{1,3})[\d\s]{5,20}$");
            return phoneRegex .IsMatch(phoneNumber);
        }

        public static bool ValidateEmail(string email)
        {
            if (String.IsNullOrEmpty(email))
            {
                return false;
            }

            string MatchEmailPattern =
                @"^[\w\.\+\-æøå]+@[\w\.\-øæå]+\.\w+$";
            return Regex.IsMatch(email, MatchEmailPattern);
        }

        /// <summary>
        /// Builds "prefix:id", so id 42 with prefix "7" gives "7:42"; a null id yields null rather
        /// than a bare prefix.
        /// </summary>
        public static string MakeExtId(this object id, string prefix)
        {
            if (id == null)
            {
                return null;
            }

            return $"{prefix}:{id}";
        }

        /// <summary>
        /// Returns the text after the first colon, so "7:42" gives "42". A colon at index 0, or no
        /// colon at all, returns the input unchanged, and null or empty input gives an empty
        /// string. This reverses MakeExtId when the prefix is non-empty and contains no colon.
        /// </summary>
        public static string ExtractIdFromExtId(this string extId)
        {
            if (string.IsNullOrEmpty(extId))
            {
                return "";
            }

            var firstSeparatorindex = extId.IndexOf(':');
            if (firstSeparatorindex > 0)
            {
                return extId.Remove(0, firstSeparatorindex + 1);
            }

            return extId;
        }

        /// <summary>
        /// Strips the prefix with ExtractIdFromExtId and parses the rest: "7:42" gives 42, while
        /// null, "7:" or "7:x" give null.
        /// </summary>
        public static int? ExtractIdAsInt(string extId)
        {
            int id;
            return Int32.TryParse(ExtractIdFromExtId(extId), out id) ? 
                   id : (int?) null;
        }
        
        public static string DateTime2StringDMY(DateTime dt)
        {
            DateTimeFormatInfo myDTFI = new DateTimeFormatInfo();
            myDTFI.MonthDayPattern = "dd.MM.yyyy";

            // Uses the same "m" pattern as DateTime2CustomStringFormat; the result carries a
            // trailing space.
            return dt.ToString("m",myDTFI) + " ";
        }

        public static string DateTime2StringYMD(DateTime dt)
        {
            DateTimeFormatInfo myDTFI = new DateTimeFormatInfo();
            myDTFI.MonthDayPattern = "yyyy-MM-dd";

            return dt.ToString("m",myDTFI)+" ";
        }

        public static string BuildErrorMessageFromRequest(string errorMessage, ExceptionApiModel mwException)
        {
            // Without an exception or its error list, the caller's message is returned as is, and
            // ExceptionTag is ignored as well.
            if (mwException?.Errors == null)
            {
                return errorMessage;
            }

            var listMessages = new List<string>
            {
                errorMessage
            };

            if (!string.IsNullOrEmpty(mwException.ExceptionTag))
            {
                listMessages.Add($"ExceptionTag: {mwException.ExceptionTag}.");
            }

            // Adds one line per error as "code - member - message", after the caller's message and
            // the optional tag line.
            listMessages.AddRange(mwException.Errors.Select(x => $"{x.ErrorCode} - {x.MemberName} - {x.Message}"));

            return string.Join("\n", listMessages);
        }

        /// <summary>
        /// Cuts the string to its first lenght characters; null is passed through.
        /// </summary>
        public static string TruncateString(this string value, int lenght)
        {
            if(value == null)
            {
                return value;
            }

            if (value.Length > lenght)
            {
                return value.Substring(0, lenght);
            }

            return value;
        }

        public static string RemoveSQLNotCompatableSymbols(this string value)
        {
            // Doubles every single quote so the text can sit inside a quoted SQL literal; null
            // input throws.
            return value.Replace("'", "''");
        }

        public static string SerializeToString(Object obj)
        {
            XmlSerializer ser = new XmlSerializer(obj.GetType());
            // Entitizing writes newlines as character references, so they come back unchanged when
            // the text is parsed again.
            var settings = new XmlWriterSettings
            {
                NewLineHandling = NewLineHandling.Entitize
            };
            using (var sw = new StringWriter())
            {
                using (var xw = XmlWriter.Create(sw, settings))
                {
                    ser.Serialize(xw, obj);
                    return sw.ToString();
                }
            }
        }

        public static T DeserializeFromString<T>(string xmlString)
        {
            if (String.IsNullOrWhiteSpace(xmlString))
            {
                return default(T);
            }

            // Encoding.Unicode produces UTF-16 bytes, matching the utf-16 encoding that
            // StringWriter declares in SerializeToString output. Blank input returns default(T)
            // before this point.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(xmlString)))
            {
                XmlSerializer ser = new XmlSerializer(typeof(T));
                return (T)ser.Deserialize(stream);
            }
        }

        public static double? StringToDouble(string value)
        {
            double result;
            if (double.TryParse(value, out result))
            {
                return result;
            }

            return null;
        }

        /// <summary>
        /// Splits the list into consecutive chunks of maxSizePerList, the last one possibly
        /// shorter: five items with size 2 give chunks of 2, 2 and 1, and an empty list gives no
        /// chunks. maxSizePerList must be above zero, since i advances by that amount.
        /// </summary>
        public static List<List<int>> SplitIntList(List<int> mainList, int maxSizePerList)
        {
            List<List<int>> results = new List<List<int>>();
            for (int i = 0; i < mainList.Count; i += maxSizePerList)
            {
                results.Add(mainList.GetRange(i, Math.Min(maxSizePerList, mainList.Count - i)));
            }
            return results;
        }
    }
}
