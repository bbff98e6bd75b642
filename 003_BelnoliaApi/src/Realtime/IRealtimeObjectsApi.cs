/*
 * Fetches a prompt value by id; the language is optional and null by default.
 */
using Belnolia.Api.Realtime.Models;
namespace Belnolia.Api.Realtime
{
    public interface IRealtimeObjectsApi
    {
        PromptValue GetPrompt(string promptId, string language = null);
    }
}
