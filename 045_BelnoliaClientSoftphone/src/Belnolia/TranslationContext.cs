namespace Belnolia
{
    /// <summary>
    /// Texts to translate within a named context ("TaltaNo", "BelnoliaSupervisionOutbound"...).
    /// No translation tables ship with these parts, so a text is shown as given.
    /// </summary>
    public class TranslationContext
    {
        private string m_Name;

        public TranslationContext(string name)
        {
            m_Name = name;
        }

        public string Translate(string text)
        {
            return text;
        }
    }
}
