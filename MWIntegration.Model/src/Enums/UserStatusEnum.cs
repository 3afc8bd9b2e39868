namespace MWIntegration.Model.Enums
{
    /// <summary>
    /// 0: User disabled and do not use app
    /// 1: User is pending (not yet activated for use with app)
    /// 2: User is active and can log in to the app
    /// 3: Deactivated. On backoffice the user, cannot log in to the app. In the ChromApp the user shows up only for the supervisor.
    /// 4: New. The user has not logged in yet
    /// </summary>
    public enum UserStatusEnum
    {
        Inactive,
        Pending,
        Active,
        Deactivated,
        New
    }
}
