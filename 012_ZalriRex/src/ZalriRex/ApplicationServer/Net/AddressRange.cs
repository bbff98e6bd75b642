using System;
using System.Net;

namespace ZalriRex.ApplicationServer.Net
{
    /// <summary>
    /// A range of IP addresses, written as CIDR ("192.168.0.0/16"), as "first-last"
    /// ("10.0.0.1-10.0.0.50") or as a single address. IPv4 and IPv6 are supported; an address of
    /// the other family is never in the range.
    /// </summary>
    public class AddressRange
    {
        private readonly byte[] m_First;
        private readonly byte[] m_Last;

        public AddressRange(IPAddress first, IPAddress last)
        {
            m_First = first.GetAddressBytes();
            m_Last = last.GetAddressBytes();
            if (m_First.Length != m_Last.Length)
                throw new ArgumentException("Range limits of different address families");
        }

        public IPAddress First
        { get { return new IPAddress(m_First); } }

        public IPAddress Last
        { get { return new IPAddress(m_Last); } }

        public static AddressRange FromString(string range)
        {
            range = range.Trim();
            int slash = range.IndexOf('/');
            if (slash >= 0)
            {
                byte[] first = IPAddress.Parse(range.Substring(0, slash).Trim()).GetAddressBytes();
                int prefix = int.Parse(range.Substring(slash + 1).Trim());
                if (prefix < 0 || prefix > first.Length * 8)
                    throw new FormatException("Invalid prefix length in " + range);
                byte[] last = (byte[])first.Clone();
                for (int bit = prefix; bit < first.Length * 8; bit++)
                {
                    byte mask = (byte)(0x80 >> (bit % 8));
                    first[bit / 8] &= (byte)~mask;
                    last[bit / 8] |= mask;
                }
                return new AddressRange(new IPAddress(first), new IPAddress(last));
            }
            int dash = range.IndexOf('-');
            if (dash >= 0)
                return new AddressRange(IPAddress.Parse(range.Substring(0, dash).Trim()), IPAddress.Parse(range.Substring(dash + 1).Trim()));
            IPAddress single = IPAddress.Parse(range);
            return new AddressRange(single, single);
        }

        public bool IsInRange(IPAddress address)
        {
            if (address.IsIPv4MappedToIPv6 && m_First.Length == 4)
                address = address.MapToIPv4();
            byte[] bytes = address.GetAddressBytes();
            return bytes.Length == m_First.Length && Compare(bytes, m_First) >= 0 && Compare(bytes, m_Last) <= 0;
        }

        private static int Compare(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return a[i] < b[i] ? -1 : 1;
            }
            return 0;
        }

        public override string ToString()
        {
            return First + "-" + Last;
        }
    }
}
