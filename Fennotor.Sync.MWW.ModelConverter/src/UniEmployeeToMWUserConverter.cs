/*
 * Turns a Uni employee record into a MobileWorker user. Email, phone numbers and PIN are
 * validated, and each one is dropped when it fails validation. The full name is split into first
 * and last names. The login name is the email, or, when the upload flag allows it, the company id
 * joined to the employee number.
 */
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.Helpers;
using MWIntegration.Model;
using MWIntegration.Model.Enums;
using MWIntegration.Model.Models;
using System;
using System.Text.RegularExpressions;

namespace Fennotor.Sync.MWW.ModelConverter
{
    public class UniEmployeeToMWUserConverter
    {
        string _companyNumber;
        string _companyId;
        bool _uploadEmployeesWithoutEMail;

        public UniEmployeeToMWUserConverter(string companyNumber, string companyId,
            bool uploadEmployeesWithoutEMail)
        {
            _companyNumber = companyNumber;
            _companyId = companyId;
            _uploadEmployeesWithoutEMail = uploadEmployeesWithoutEMail;
        }

        /// <summary>
        /// The employee number serves as both the user key and the employee number. An invalid
        /// email becomes an empty string, while invalid phone numbers become null.
        /// </summary>
        public UserModel Convert(UniEmployeeModel uniEmployee)
        {
            UserModel converted = new UserModel();

            converted.UserKey = uniEmployee.EmployeeNumber.ToString();
            converted.EmployeeNumber = uniEmployee.EmployeeNumber.ToString();

            converted.EmployeeEmail = HelpFunctions.ValidateEmail(uniEmployee.MailAdr) ? uniEmployee.MailAdr.Trim() : "";
            // An employee counts as a supervisor whenever a seller number is present.
            converted.IsSupervisor = uniEmployee.SelgerNr != null;

            // Inactive employees are marked Inactive. Employees with no registry history entry are
            // New. Employees that do have one keep the status the new UserModel started with.
            converted.Status = uniEmployee.NotActive ? UserStatusEnum.Inactive :
                (uniEmployee.RegHistoryId != null) ? converted.Status : UserStatusEnum.New;

            converted.HomePhoneNumber = HelpFunctions.ValidatePhoneNumber(uniEmployee.Telephone) ? uniEmployee.Telephone.Trim() : null;
            converted.WorkMobilePhoneNumber = HelpFunctions.ValidatePhoneNumber(uniEmployee.MobilePhone) ? uniEmployee.MobilePhone.Trim() : null;
            converted.DateOfBirth = NormalizeDateTime(uniEmployee.BirthDate);

            NormalizePin(converted, uniEmployee.PID);
            NormalizeName(converted, uniEmployee.Name);
            NormalizeUserName(converted, uniEmployee.MailAdr, uniEmployee.EmployeeNumber);

            return converted;
        }

        /// <summary>
        /// Only a non-empty PIN made entirely of digits is copied. For example, "0123" is kept and
        /// "12a4" is dropped, which leaves EmployeePIN unset.
        /// </summary>
        void NormalizePin(UserModel user, string pin)
        {
            if (!String.IsNullOrEmpty(pin) && new Regex("^[0-9]+$").IsMatch(pin))
            {
                user.EmployeePIN = pin;
            }
        }

        /// <summary>
        /// The name must not be null. The last space-separated word becomes LastName and the rest
        /// are joined into FirstName. For example, "Ola Nordmann Hansen" gives FirstName "Ola
        /// Nordmann" and LastName "Hansen". A single word fills only FirstName, and an empty name
        /// sets neither.
        /// </summary>
        private void NormalizeName(UserModel user, string name)
        {
            string[] names = name.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int namesLength = names.Length;
            int lastNameIndex = namesLength - 1;
            int firstNamesLength = namesLength > 1 ? namesLength - 1 : namesLength;

            if (lastNameIndex > 0)
            {
                user.LastName = names[lastNameIndex];
            }

            for (int i = 0; i < firstNamesLength; i++)
            {
                user.FirstName = user.FirstName + (String.IsNullOrEmpty(user.FirstName) ? "" : " ") + names[i];
            }
        }

        /// <summary>
        /// With a valid email, the trimmed email is used. Otherwise, when uploading without email
        /// is allowed, company id "C1" and employee 42 give "C1-42". In all other cases UserName
        /// stays unset.
        /// </summary>
        private void NormalizeUserName(UserModel user, string email, int employeeNumber)
        {
            if (HelpFunctions.ValidateEmail(email))
            {
                user.UserName = email.Trim();
            }
            else if (_uploadEmployeesWithoutEMail)
            {
                user.UserName = _companyId + "-" + employeeNumber.ToString();
            }
        }

        /// <summary>
        /// Marks the value as UTC without shifting its clock time, and a null value is returned as
        /// is.
        /// </summary>
        private DateTime? NormalizeDateTime(DateTime? date)
        {
            if (date == null)
            {
                return date;
            }

            return DateTime.SpecifyKind(date.Value, DateTimeKind.Utc);
        }
    }
}
