/*
 * Gives fixed integer index arrays for the agent parameters.
 */
namespace Belnolia.ClientV2.SupervisionItemsIndex.Agent
{
    public static class Parameters
    {
        /// <summary>
        /// Each read builds a new array, so a caller that changes it never affects later reads.
        /// </summary>
        public static int[] AgentId { get { return new int[] { 1, 1, 1 }; } }
        public static int[] Account { get { return new int[] { 1, 1, 2 }; } }
    }
}
