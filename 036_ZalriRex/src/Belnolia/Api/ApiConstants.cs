namespace Belnolia.Api
{
    /// <summary>
    /// Names under which the API's services publish their state on the dispatcher: the workflow
    /// service is the Service item DispatcherWorkflows, whose DispatcherServiceState data holds
    /// one of ServiceStates.
    /// </summary>
    public static class ApiConstants
    {
        public const string DispatcherWorkflows = "Workflows";
        public const string DispatcherServiceState = "@@ServiceState";

        public static class ServiceStates
        {
            public const string Started = "Started";
            public const string Failed = "Failed";
        }
    }
}
