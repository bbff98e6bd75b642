// Stand-in for System.DirectoryServices.AccountManagement (not in Mono): the sign-in service that
// LdapAuthenticationApp (014) asks through PrincipalContext.ValidateCredentials. No directory is
// reached: the accounts it holds are read from ldapaccounts.txt beside the executable, one
// "account=password" a line ('#' starts a comment), whatever the context type and name.
using System;
using System.Collections.Generic;
using System.IO;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    [Flags]
    public enum ContextOptions
    {
        Negotiate = 1,
        SimpleBind = 2,
        SecureSocketLayer = 4,
        Signing = 8,
        Sealing = 16,
        ServerBind = 32
    }

    public class PrincipalContext : IDisposable
    {
        private readonly Dictionary<string, string> m_Accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PrincipalContext(ContextType contextType) : this(contextType, null)
        {
        }

        public PrincipalContext(ContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldapaccounts.txt");
            if (!File.Exists(file))
                return;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.TrimStart().StartsWith("#"))
                    continue;
                int eq = line.IndexOf('=');
                if (eq > 0)
                    m_Accounts[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
        }

        public ContextType ContextType { get; private set; }

        public string Name { get; private set; }

        public bool ValidateCredentials(string userName, string password)
        {
            return ValidateCredentials(userName, password, ContextOptions.Negotiate);
        }

        public bool ValidateCredentials(string userName, string password, ContextOptions options)
        {
            string stored;
            return !string.IsNullOrEmpty(userName) && m_Accounts.TryGetValue(userName, out stored) && stored == password;
        }

        public void Dispose()
        {
        }
    }
}
