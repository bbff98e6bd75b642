/*
 * Resolves a prompt first as an id, then as a short code whose prompt is checked again by its Id
 * and language, and returns its id, language, relative path and domain.
 */
using ZalriRex.Admin;
using Belnolia.Api.Realtime.Models;

namespace Belnolia.Api.Realtime
{
    public class RealtimeObjectsApi : IRealtimeObjectsApi
    {
        protected ApiApplication m_ApiApp;

        public RealtimeObjectsApi(ApiApplication apiApplication)
        {
            m_ApiApp = apiApplication;
        }

        public PromptValue GetPrompt(string promptId, string language = null)
        {
            Prompt prompt = m_ApiApp.AdminAccess.CheckPrompt(promptId, language);

            // Maybe an identifier was instead sent as id
            if (prompt == null)
            {
                prompt = m_ApiApp.AdminAccess.GetPromptByShortCode(promptId);
                if (prompt != null)
                    prompt = m_ApiApp.AdminAccess.CheckPrompt(prompt.Id, language);
            }

            if (prompt == null)
                return null;

            string domain = prompt.RelativePath;
            // The domain defaults to RelativePath and is replaced only when Path has a backslash
            // after its first character: "root\sales/en/a.wav" gives "sales", the text between the
            // first backslash and the next slash.
            int separatorIndex = prompt.Path.IndexOf("\\");

            // Identify the domain
            if (separatorIndex > 0)
                domain = prompt.Path.Substring(separatorIndex + 1).Split('/')[0];

            return new PromptValue
            {
                PromptId = prompt.Id,
                Language = prompt.Language,
                FileName = prompt.RelativePath,
                Domain = domain
            };
        }

    }
}
