/*
 * Declares three enumerations with no explicit values, so members number from zero in declaration
 * order and each type's default is its first member.
 */
namespace Belnolia.Client
{
    public enum WarningCodes
    {
        Unknown,
        IncorrectAdminSettings,
        SessionStolen,
        InvalidDestination,
        NoSupToHandleRequest,
        NotAuthorized,
        WrapupElapsed,
        RenewLicense,
        ForcePause
    }

    public enum SupervisionInfoCodes
    {
        Unknown,
        SelectedAgent
    }

    public enum QualificationAction
    {
        None,
        DoNotRetry,
        RetryAt,
        RetryNotBefore,
        Callback,
        TargetedCallback,
        /// <summary>
        /// Add new actions after this one, because inserting them earlier shifts the numbers of
        /// every later member.
        /// </summary>
        ChangeActivity
    }
}
