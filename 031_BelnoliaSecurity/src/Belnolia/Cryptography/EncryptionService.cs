using System;
using System.Security.Cryptography;
using System.Text;

namespace Belnolia.Cryptography
{
    /// <summary>
    /// The security context of one domain: an RSA key pair kept in the machine key container
    /// "Belnolia.&lt;domain&gt;".
    /// </summary>
    public class EncryptionService : IDisposable
    {
        private const string ContainerPrefix = "Belnolia.";
        private const int KeySize = 2048;

        private RSACryptoServiceProvider _PersistentCryptoProvider;

        /// <summary>
        /// Opens the domain's key container; with create set, a missing one is made with a new key
        /// pair, else a missing one throws CryptographicException.
        /// </summary>
        public static EncryptionService Create(string domain, bool create)
        {
            return new EncryptionService(domain, create);
        }

        private EncryptionService(string domain, bool create)
        {
            var parameters = new CspParameters();
            parameters.KeyContainerName = ContainerPrefix + domain;
            parameters.Flags = CspProviderFlags.UseMachineKeyStore;
            if (!create)
                parameters.Flags |= CspProviderFlags.UseExistingKey;

            _PersistentCryptoProvider = new RSACryptoServiceProvider(KeySize, parameters);
            // Reading the public key makes the key pair of a new container, which is then stored.
            PersistentSignature = Signature(_PersistentCryptoProvider.ExportCspBlob(false));
        }

        /// <summary>
        /// Identifies this machine (its name, hashed).
        /// </summary>
        public static string MachineSignature
        {
            get { return Signature(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant())); }
        }

        /// <summary>
        /// Identifies the domain's key pair (its public key, hashed).
        /// </summary>
        public string PersistentSignature { get; private set; }

        private static string Signature(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        public void Dispose()
        {
            _PersistentCryptoProvider.Dispose();
        }
    }
}
