namespace A
{
    using System;
    using System.Net;
    using System.Text;

    internal partial class AgendaServer
    {
        /// <summary>
        /// The "tel:" link of a customer phone, html-encoded when asked.
        /// </summary>
        private string A(string phone, bool htmlEncode)
        {
            string link = "tel:" + B(phone, false);
            return htmlEncode ? WebUtility.HtmlEncode(link) : link;
        }

        /// <summary>
        /// The dialable form of a customer phone: its digits and a leading '+'.
        /// </summary>
        private string B(string phone, bool htmlEncode)
        {
            StringBuilder digits = new StringBuilder(phone.Length);
            foreach (char c in phone)
            {
                if (char.IsDigit(c) || (c == '+' && digits.Length == 0))
                    digits.Append(c);
            }
            return htmlEncode ? WebUtility.HtmlEncode(digits.ToString()) : digits.ToString();
        }

        private string C(string phone)
        {
            return A(phone, true);
        }

        private string D(string phone)
        {
            return B(phone, true);
        }
    }
}
