using System;
using System.Text;

namespace ZalriRex.Admin
{
    /// <summary>
    /// Converts phone numbers between formats: a number of one format is read as an international
    /// number (country code and national number), then written in the other format
    /// </summary>
    public class NumberFormatEngine
    {
        private string m_Description;
        private string m_CountryCode;
        private string m_NationalPrefix;
        private string m_InternationalPrefix;

        public NumberFormatEngine(string description, string countryCode, string nationalPrefix, string internationalPrefix)
        {
            m_Description = description;
            m_CountryCode = countryCode;
            m_NationalPrefix = nationalPrefix ?? string.Empty;
            m_InternationalPrefix = internationalPrefix ?? string.Empty;
        }

        public string Description
        {
            get { return m_Description; }
        }

        /// <summary>
        /// True when the numbers of this format can be written in the other one (both know their
        /// country, or the other is the global format)
        /// </summary>
        public bool CanConvertTo(NumberFormatEngine target)
        {
            return target != null && !string.IsNullOrEmpty(m_CountryCode) && (target.IsGlobal || !string.IsNullOrEmpty(target.m_CountryCode));
        }

        /// <summary>
        /// The number written in the target format; null when it can't be read
        /// </summary>
        public string ConvertTo(string number, NumberFormatEngine target)
        {
            string international = ToInternational(number);
            if (international == null)
                return null;
            return target.FromInternational(international);
        }

        internal virtual bool IsGlobal
        {
            get { return false; }
        }

        /// <summary>
        /// The number as +CCNNNN (digits only after the +)
        /// </summary>
        internal virtual string ToInternational(string number)
        {
            string digits = Digits(number);
            if (string.IsNullOrEmpty(digits))
                return null;
            if (number.TrimStart().StartsWith("+"))
                return "+" + digits;
            if (m_InternationalPrefix.Length > 0 && digits.StartsWith(m_InternationalPrefix))
                return "+" + digits.Substring(m_InternationalPrefix.Length);
            if (m_NationalPrefix.Length > 0 && digits.StartsWith(m_NationalPrefix))
                digits = digits.Substring(m_NationalPrefix.Length);
            return "+" + m_CountryCode + digits;
        }

        /// <summary>
        /// An international number written in this format
        /// </summary>
        internal virtual string FromInternational(string international)
        {
            string digits = international.Substring(1);
            if (!string.IsNullOrEmpty(m_CountryCode) && digits.StartsWith(m_CountryCode))
                return m_NationalPrefix + digits.Substring(m_CountryCode.Length);
            return m_InternationalPrefix + digits;
        }

        private static string Digits(string number)
        {
            if (number == null)
                return null;
            StringBuilder digits = new StringBuilder();
            foreach (char c in number)
            {
                if (char.IsDigit(c))
                    digits.Append(c);
            }
            return digits.ToString();
        }
    }

    /// <summary>
    /// The global format: international numbers written +CCNNNN
    /// </summary>
    public class GlobalFormatEngine : NumberFormatEngine
    {
        private static readonly GlobalFormatEngine s_Engine = new GlobalFormatEngine();

        private GlobalFormatEngine()
            : base("Global", null, null, null)
        {
        }

        public static GlobalFormatEngine Engine
        {
            get { return s_Engine; }
        }

        internal override bool IsGlobal
        {
            get { return true; }
        }

        internal override string ToInternational(string number)
        {
            string digits = number == null ? null : number.Trim().TrimStart('+');
            return string.IsNullOrEmpty(digits) ? null : "+" + digits;
        }

        internal override string FromInternational(string international)
        {
            return international;
        }
    }
}
