/*
 * Agent states with fixed explicit numeric values, from Undefined at 0 through Preview at 9.
 */
namespace Belnolia.Client
{
    public enum AgentsStateCode
    {
        Undefined = 0,
        Off = 1,
        Login = 2,
        Pause = 3,
        Waiting = 4,
        OnLine = 5,
        WrapUp = 6,
        Logout = 7,
        Supervision = 8,
        Preview = 9
    }
}
