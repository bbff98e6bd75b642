namespace Belnolia.Client
{
    /// <summary>
    /// A command of the agent client, sent by its code name over the link
    /// </summary>
    public class BaseCommand
    {
        private readonly HttpLink m_Link;

        public BaseCommand(HttpLink link, CommandCodes code)
        {
            m_Link = link;
            Code = code;
        }

        public CommandCodes Code { get; private set; }

        public string Execute(params string[] parameters)
        {
            return m_Link.Send(Code.ToString(), parameters);
        }
    }
}
