/*
 * Extends UserModelNoSupervisor with a nullable supervisor flag.
 */
using MWIntegration.Model.Enums;
using MWIntegration.Model.Models;

namespace MWIntegration.Model
{
    public class UserModel  : UserModelNoSupervisor
    {

        public bool? IsSupervisor { get; set; }
    }
}
