namespace NordeRia.Library.Hub
{
    /// <summary>
    /// What a notification leads to; stored as NotificationActionTypeId.
    /// </summary>
    public enum NotificationActionType
    {
        None = 0,
        WorkflowApprovalRequest = 1
    }

    /// <summary>
    /// A user's RoleId, cast from the int the Hub stores. Unknown stands for a row without one; such
    /// users are not team members.
    /// </summary>
    public enum Role
    {
        Unknown = -1
    }

    /// <summary>
    /// Stored as UserStats.StatisticType.
    /// </summary>
    public enum UserStatisticTypes
    {
        ReviewedWorkflow = 1,
        CreatedWorkflowReview = 2
    }
}
