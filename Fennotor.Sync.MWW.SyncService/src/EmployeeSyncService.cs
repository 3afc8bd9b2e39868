/*
 * Pushes one employee from the local database to the remote Users endpoint through MWClient.
 * Upload converts and validates the employee, then resolves its department and position to remote
 * ids through the registry history helper. A new employee is created with POST, falls back to the
 * existing remote user when the user name is taken, and gets a PATCH that adds the external id. An
 * existing employee is updated with PATCH and re-created with POST if the remote side reports it
 * missing. A final PUT deactivates the remote user when the employee is marked not active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Fennotor.Global;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.UniT.Data.OleDb;
using Fennotor.UniT.Data;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Common.Utils.DataRowExtensions;
using MWIntegrationClient;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.ModelConverter;
using Fennotor.Sync.MWW.ModelValidator;
using MWIntegration.Model;
using MWIntegration.Model.Models;
using MWIntegration.Model.Enums;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW.SyncService
{
    public class EmployeeSyncService : SyncServiceCommon
    {
        IUniClientConnection _connection;
        MWWSyncConnectionInfo _settings;
        MWClient _client;
        string _companyNumber;
        string _companyId;

        /// <summary>
        /// Both are built once per service, and the converter and validator receive the same
        /// UploadEmployeesWithoutEMail setting.
        /// </summary>
        UniEmployeeToMWUserConverter _modelConverter;
        UniEmployeeToMWUserValidator _modelValidator;

        public EmployeeSyncService(IUniClientConnection connection, MWWSyncConnectionInfo settings, MWClient client, string companyNumber, string companyId) : base(connection, client, settings, companyNumber)
        {
            _connection = connection;
            _settings = settings;
            _client = client;
            _companyId = companyId;
            _companyNumber = companyNumber;

            _modelConverter = new UniEmployeeToMWUserConverter(_companyNumber, _companyId, _settings.UploadEmployeesWithoutEMail);
            _modelValidator = new UniEmployeeToMWUserValidator(_connection, _settings.UploadEmployeesWithoutEMail);
        }

        /// <summary>
        /// mwId is read only on the update path. Values assigned to it here stay local, so callers
        /// get the remote user from result.Data.
        /// </summary>
        public ExecuteResult<UserModel> Upload(UniEmployeeModel uniEmployee, bool isNew, int? mwId, RegistryHistoryHelpLib objRHHL)
        {
            UserModel user = _modelConverter.Convert(uniEmployee);

            // A failed validation is returned as is, before any lookup or remote call.
            var validationResult = Validate<UserModel>(()=> _modelValidator.Validate(user));
            if (!validationResult.Success)
                return validationResult;

            ExecuteResult<UserModel> result = new ExecuteResult<UserModel>();

            if (uniEmployee.DepartmentId != null)
            {
                int? depMwId = objRHHL.FindMwIdFromUniId(uniEmployee.DepartmentId.ToString(), _settings.DimensionAsDepartament.DimensionTypeId.ToString(), (int)RegistryHistoryTypes.DepartamentAsDimension);
                // A department without a remote id is flagged in registry history for a later
                // sync, and the upload fails. The flag call's return text is appended to the
                // message.
                if (depMwId == null)
                {
                    string retval = objRHHL.FlagRecordForSync(uniEmployee.DepartmentId.ToString(), _settings.DimensionAsDepartament.DimensionTypeId.ToString(), (int)RegistryHistoryTypes.DepartamentAsDimension);
                    string errorMsg = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} + {1} {2} sin avdeling {3} MwId fra dim{4}: {5}", user.UserKey, user.FirstName, user.LastName, uniEmployee.DepartmentId, _settings.DimensionAsDepartament.DimensionTypeId, retval);
                    result.Success = false;
                    result.Message = errorMsg;
                    return result;
                }
                user.DepartmentId = depMwId.Value;
            }

            if (uniEmployee.TitleRef != null)
            {
                // Title 0 is not looked up. Its position external id is built from 0 and the
                // company number, so company "7" gives "7:0", and PositionId keeps its converted
                // value.
                if (uniEmployee.TitleRef == 0) //0 = Manglende stilling i UNIEmployee tabellen
                {
                    user.PositionExtId = HelpFunctions.MakeExtId(0, _companyNumber);
                }
                else
                {
                    int? posiMwId = objRHHL.FindMwIdFromUniId(uniEmployee.TitleRef.ToString(), string.Empty, (int)RegistryHistoryTypes.Position);
                    if (posiMwId == null)
                    {
                        string retval = objRHHL.FlagRecordForSync(uniEmployee.TitleRef.ToString(), string.Empty, (int)RegistryHistoryTypes.Position);
                        string errorMsg = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} + {1} {2} sin stilling {3} MwId: {4}", user.UserKey, user.FirstName, user.LastName, uniEmployee.TitleRef, retval);
                        result.Success = false;
                        result.Message = errorMsg;
                        return result;
                    }
                    user.PositionId = posiMwId.Value;
                }
            }

            if (isNew) //Opprette ny
            {
                if (!_settings.SetSellersAsSupervisors) //Hvis vi ikke skal sette ansatte som veiledere i MW
                {
                    user.IsSupervisor = false;
                }

                // A valid address becomes both user name and e-mail and makes the record a login
                // user. An invalid or missing address is allowed only when
                // UploadEmployeesWithoutEMail is set, and those fields then keep their converted
                // values.
                if (HelpFunctions.ValidateEmail(uniEmployee.MailAdr))
                {
                    user.UserName = uniEmployee.MailAdr.Trim();
                    user.Email = user.UserName;
                    user.IsUser = true;
                }
                else if (!_settings.UploadEmployeesWithoutEMail) //Det ble funnet ingen e-mail på ansatt og oppsettet er ikke satt til å likevel laste opp ansatt
                {
                    result.Success = false;
                    result.Message = "Ingen gyldig e-mail funnet for ansatt " + user.UserKey + " - " + user.FirstName + " " + user.LastName + ". Kan ikke lage MobileWorker bruker uten e-mail addresse. Vennligst verifiser at e-mail addresse for ansatt er gyldig.";
                    return result;
                }

                result = _client.POST("Users", user);

                var userSearchResult = new ExecuteResult<List<UserModel>>();
                // On error code 19017, or an ItemAlreadyExists error on userName, the remote user
                // with the same user name is fetched so the employee can be mapped to it.
                if (!result.Success && 
                    ((result.Exception?.Errors?.Exists(x=> x.ErrorCode == 19017) ?? false) 
                     || (result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ItemAlreadyExists && x.MemberName == "userName") ?? false))
                    )
                {
                    var query = OQuery.From("Users").Let("userName", user.UserName).Where("m => m.UserName eq $userName").Take(1);
                    userSearchResult = _client.GET<List<UserModel>>(query.ToString());

                    if (!userSearchResult.Success)
                    {
                        // The returned result is still the failed POST result; only its message is
                        // prefixed.
                        result.Message = "Feilet å hente ned eksisterende bruker til å mappes mot. Årsak: " + result.Message;
                        return result;
                    }

                    if (userSearchResult.Data.Count < 1)
                    {
                        result.Message = "Feilet å hente eksisterende bruker for å mappe mot brukernavn " + user.UserName + " da kallet returnerte ingenting. Original feilmelding ved POST: " + result.Message;
                        return result;
                    }

                }

                // Either branch ends in a PATCH that writes the external id
                // "company:employeeNumber". If that PATCH fails, result keeps the POST result,
                // which on the existing-user path is the failed one.
                if (result.Success || userSearchResult.Success)
                {
                    user.UserExtId = HelpFunctions.MakeExtId(uniEmployee.EmployeeNumber, _companyNumber);

                    if (result.Success)
                        mwId = result.Data.UserId;
                    else
                        mwId = userSearchResult.Data.FirstOrDefault().UserId;

                    ExecuteResult<UserModel> putResult = _client.PATCH($"Users/{mwId}", user);

                    if (putResult.Success)
                        result = putResult;
                }
            }
            else //Oppdatere eksisterende
            {
                // Without SetSellersAsSupervisors, a UserModelNoSupervisor is sent, and only the
                // listed fields are copied into it from user.
                object updateUser = _settings.SetSellersAsSupervisors ? user : new UserModelNoSupervisor
                {
                    CreateDate = user.CreateDate,
                    DateOfBirth = user.DateOfBirth,
                    DepartmentId = user.DepartmentId,
                    EmployeeEmail = user.EmployeeEmail,
                    EmployeeNumber = user.EmployeeNumber,
                    EmployeePIN = user.EmployeePIN,
                    FirstName = user.FirstName,
                    HomePhoneNumber = user.HomePhoneNumber,
                    HourRate = user.HourRate,
                    LastName = user.LastName,
                    ModifyDate = user.ModifyDate,
                    PositionId = user.PositionId,
                    Status = user.Status,
                    UserKey = user.UserKey,
                    WorkMobilePhoneNumber = user.WorkMobilePhoneNumber
                };

                result = _client.PATCH($"Users/{mwId}", updateUser);

                // A missing remote user is re-created only for active employees. The insert uses
                // EmployeeEmail as user name and e-mail without the e-mail check the create path
                // applies, and the result of its follow-up PATCH is ignored.
                if (!result.Success && !uniEmployee.NotActive && result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ValidationMsgItemNotExists) == true)
                {
                    //prøv å insert

                    user.Email = user.EmployeeEmail;
                    user.UserName = user.Email;
                    user.IsUser = true;
                    user.Status = UserStatusEnum.New;

                    result = _client.POST("Users", user);

                    if (result.Success)
                    {
                        user.UserExtId = HelpFunctions.MakeExtId(uniEmployee.EmployeeNumber, _companyNumber);
                        mwId = result.Data.UserId;
                        _client.PATCH($"Users/{mwId}", user);
                    }
                }
            }

            // Deactivation uses the user id from result.Data, and the outcome of the PUT does not
            // change result.
            if (result.Success && uniEmployee.NotActive)
            {
                UserModel newUser = result.Data;
                _client.PUT("Users/Deactivate/" + newUser.UserId, null);
            }


            return result;
        }
    }
}
