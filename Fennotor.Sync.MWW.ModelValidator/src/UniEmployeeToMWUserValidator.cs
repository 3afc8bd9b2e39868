/*
 * Checks a converted user before upload and yields one ValidationResult per problem found. The
 * problems are a missing first or last name, a missing e-mail when the constructor flag forbids
 * uploading without one, and an e-mail that more than one employee in the database shares.
 * Validate is an iterator, so nothing runs, including the database query, until the results are
 * enumerated.
 */
using System.Collections.Generic;
using Fennotor.Interop.UniV3.UserConnections;
using System.Data;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegration.Model;

namespace Fennotor.Sync.MWW.ModelValidator
{
    /// <summary>
    /// Logic object. Do validations
    /// </summary>
    public class UniEmployeeToMWUserValidator
    {

        private bool _uploadEmployeesWithoutEMail;
        private IUniClientConnection _connection;
        public UniEmployeeToMWUserValidator(IUniClientConnection connection, bool uploadEmployeesWithoutEMail)
        {
            _connection = connection;
            _uploadEmployeesWithoutEMail = uploadEmployeesWithoutEMail;
        }

        public IEnumerable<ValidationResult> Validate(UserModel user)
        {
            if (string.IsNullOrEmpty(user.FirstName) || string.IsNullOrEmpty(user.LastName))
            {
                // Each failing check yields its own result, so one user can produce several.
                yield return new ValidationResult(true, "Mangler fornavn og/eller etternavn");
            }

            if (string.IsNullOrEmpty(user.EmployeeEmail) && !_uploadEmployeesWithoutEMail)
            {
                yield return new ValidationResult(true, "Ingen gyldig e-mail funnet for ansatt " + user.UserKey);
            }

            // The duplicate check runs whenever an e-mail is present, regardless of the upload
            // flag.
            if (!string.IsNullOrEmpty(user.EmployeeEmail))
            {
                string employeeThatHaveSameEmailMessage = GetEmployeesThatHaveSameEMail(user.EmployeeEmail);
                if (!string.IsNullOrEmpty(employeeThatHaveSameEmailMessage))
                {
                    employeeThatHaveSameEmailMessage += " Have same email: " + user.EmployeeEmail;
                    yield return new ValidationResult(true, employeeThatHaveSameEmailMessage);
                }
            }
        }

        /// <summary>
        /// gets all employees that have the same e-mail
        /// </summary>
        /// <param name="email"></param>
        /// <returns>List of employees(If any)</returns>
        private string GetEmployeesThatHaveSameEMail(string email)
        {
            string retVal = string.Empty;
            string selectstatement = @"
SELECT
    tle.EmployeeNumber
    , ISNULL(cn.Name,'') as Name
FROM c..tl_Employee tle
    INNER JOIN c..c_Name cn
        ON cn.ID=tle.NameID
    INNER JOIN c..C_Email ce
        ON (tle.nameid=ce.NameLink and ce.Standard <> 0)
WHERE ce.MailAdr = '{0}'";
            // Single quotes are doubled before the address is formatted into the SQL literal.
            selectstatement = string.Format(selectstatement, email?.Replace("'", "''"));
            DataTable table = _connection.ExecuteDataTable(selectstatement);
            // A single matching row gives an empty string. Two or more rows list every match, as
            // "101 - Name, 102 - Name, " with a trailing comma.
            if (table.Rows.Count > 1)
            {
                //Add all employees
                foreach (DataRow dr in table.Rows)
                {
                    retVal += $"{dr.Field<int>("EmployeeNumber")} - {dr.Field<string>("Name")}, ";
                }
            }
            return retVal;
        }
    }
}
