/*
 * Runs a console tool that manages an RSA key container for a named domain, reached through an
 * EncryptionService instance. Main parses the arguments into the shared static Settings object,
 * then runs one command. The status, init, delete, import and export handlers each read their
 * options from Settings. Each handler obtains the service with EncryptionService.Create and then
 * reads its non-public _PersistentCryptoProvider field by reflection to reach the
 * RSACryptoServiceProvider behind it. Process exit codes group failures: 101 for bad arguments,
 * 200 for a declined confirmation, 300 for a failed init and 301 for file errors.
 */
using Belnolia.Cryptography;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;

namespace Belnolia.Security
{
    /// <summary>
    /// Command words are matched against these names case-insensitively by Enum.TryParse in Main,
    /// so "STATUS" and "status" both select Status; Help is the value used when no command word is
    /// given.
    /// </summary>
    enum Commands
    {
        Help,
        Status,
        Init,
        Delete,
        Import,
        Export
    }

    class Program
    {
        /// <summary>
        /// Shared by every handler, and filled only by the argument loop in Main, so it must be
        /// fully parsed before any command method runs.
        /// </summary>
        static Settings Settings = new Settings();

        /// <summary>
        /// Every argument is handled in order; options update Settings as they are met, and each
        /// plain word replaces the command, so with "status init" the last word, Init, is the one
        /// that runs.
        /// </summary>
        static void Main(string[] args)
        {
            Commands command = Commands.Help;

            for (var index = 0; index < args.Length; index++)
            {
                // Any argument starting with a dash or slash is an option; anything else is taken
                // as a command word.
                if (args[index].StartsWith("-") || args[index].StartsWith("/"))
                {
                    string setting = null;
                    string value = null;

                    if (args[index].StartsWith("/"))
                    {
                        // The split limit of 2 keeps any further '=' inside the value, so
                        // "/output=a=b.json" gives the setting "output" and the value "a=b.json".
                        var options = args[index].Split(new char[] { '=' }, 2);

                        // Only the leading slash is removed, so the name passed to Settings is the
                        // text between the slash and the first '='.
                        setting = options[0].Substring(1);
                        if (!Settings.Exists(setting))
                        {
                            Console.WriteLine("Unknown option");
                            System.Environment.Exit(101);
                        }

                        // A slash option with no '=' part leaves value null; Settings.Set decides
                        // whether that is accepted.
                        if (options.Length > 1)
                        {
                            if (!Settings.NeedsValue(setting))
                            {
                                Console.WriteLine("Unexpected option value");
                                System.Environment.Exit(101);
                            }

                            value = options[1];
                        }
                    }
                    else
                    {
                        // Only one leading dash is removed, so "--force" is looked up as "-force"
                        // and "-f" as "f".
                        setting = args[index].Substring(1);
                        if (!Settings.Exists(setting))
                        {
                            Console.WriteLine("Unknown option");
                            System.Environment.Exit(101);
                        }

                        // For dash options the value is the next argument, which the pre-increment
                        // consumes so the loop does not read it again as a command or option.
                        if (Settings.NeedsValue(setting))
                        {
                            if (index < args.Length - 1)
                                value = args[++index];
                            else
                            {
                                Console.WriteLine("Missing option value");
                                System.Environment.Exit(101);
                            }
                        }
                    }

                    // An argument of just "-" or "/" yields an empty name and is rejected here if
                    // Settings.Exists has not already rejected it.
                    if (String.IsNullOrEmpty(setting))
                    {
                        Console.WriteLine("Invalid option");
                        System.Environment.Exit(101);
                    }
                    else
                    {
                        if (!Settings.Set(setting, value))
                        {
                            Console.WriteLine("Invalid option value");
                            System.Environment.Exit(101);
                        }
                    }
                }
                else
                {
                    // Enum.TryParse also accepts numeric text, so "2" selects Init; any other
                    // unmatched word ends the process with code 101.
                    if (!Enum.TryParse(args[index], true, out command))
                    {
                        Console.WriteLine("Unknown command");
                        System.Environment.Exit(101);
                    }
                }
            }

            switch (command)
            {
                case Commands.Help:
                    DisplayHelp();
                    break;

                case Commands.Status:
                    DisplayStatus();
                    break;

                case Commands.Init:
                    InitKeys();
                    break;

                case Commands.Delete:
                    DeleteKeys();
                    break;

                case Commands.Import:
                    ImportKeys();
                    break;

                case Commands.Export:
                    // Export has two forms: with the licensing switch it writes a signed JSON
                    // description of the instance, otherwise the bare key blob.
                    if ((Boolean)Settings["-licensing"])
                    {
                        ExportInstanceDescription();
                    }
                    else
                    {
                        ExportKeys();
                    }
                    break;
            }
        }

        /// <summary>
        /// Prints the machine signature, then details of the domain's key container if one can be
        /// opened, then hardware details when the licensing switch is set.
        /// </summary>
        static void DisplayStatus()
        {
            var domain = Settings["-domain"].ToString();
            EncryptionService security = null;

            Console.WriteLine("Machine information");
            Console.WriteLine("-------------------");
            Console.WriteLine("Signature:     {0}", EncryptionService.MachineSignature);
            Console.WriteLine();

            // Any exception from Create is discarded, so a failure to open the context is reported
            // the same way as a null result.
            try
            {
                security = (EncryptionService)(EncryptionService.Create(domain, false) as EncryptionService);
            }
            catch
            {
            }
            if (security == null)
                Console.WriteLine(string.Format("No security context found for the {0} domain", domain));
            else
            {
                // The key is taken from a non-public instance field by name through reflection;
                // the cast yields null if the field holds another type.
                var key = security.GetType().InvokeMember("_PersistentCryptoProvider", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, security, new object[0]) as RSACryptoServiceProvider;

                Console.WriteLine("Domain information");
                Console.WriteLine("------------------");
                Console.WriteLine("Signature:     {0}", security.PersistentSignature);
                Console.WriteLine("Accessible:    {0}", key.CspKeyContainerInfo.Accessible);
                Console.WriteLine("Exportable:    {0}", key.CspKeyContainerInfo.Exportable);
                Console.WriteLine("Key store:     {0}", key.CspKeyContainerInfo.MachineKeyStore ? "Machine" : "User");
                Console.WriteLine("Container:     {0} ({1})", key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.UniqueKeyContainerName);
                Console.WriteLine("Hardware:      {0}", key.CspKeyContainerInfo.HardwareDevice);
                Console.WriteLine("Removable:     {0}", key.CspKeyContainerInfo.Removable);
                Console.WriteLine("Protected:     {0}", key.CspKeyContainerInfo.Protected);
                Console.Write("Authorization: ");
                // Both explicit and inherited rules are requested, with identities translated to
                // account names.
                var ace = key.CspKeyContainerInfo.CryptoKeySecurity.GetAccessRules(true, true, typeof(NTAccount));
                for (int i = 0; i < ace.Count; i++)
                {
                    var rule = ace[i];

                    // Rules after the first are indented by 15 spaces, the width of
                    // "Authorization: ", so all rules line up in one column.
                    if (i > 0)
                        Console.Write("               ");

                    if (rule is CryptoKeyAccessRule)
                    {
                        var cryptoRule = rule as CryptoKeyAccessRule;
                        // Crypto key rules print as the account name, allow or deny, and the
                        // granted rights.
                        Console.WriteLine(rule.IdentityReference.Value + " " + cryptoRule.AccessControlType.ToString() + " " + cryptoRule.CryptoKeyRights.ToString().Replace(" | ", ", "));
                    }
                    else
                        Console.WriteLine(rule.IdentityReference.Value + " " + rule.ToString());
                }
            }

            // The licensing section is independent of the domain section and prints even when no
            // security context was found.
            if ((Boolean)Settings["-licensing"])
            {
                var licensing = Licensing.Manifest;

                Console.WriteLine();
                Console.WriteLine("Environment information");
                Console.WriteLine("-----------------------");
                // Null system and hardware keys print as the word "null"; the Bios, System,
                // Enclosure and Processor fields are printed only when they are not null.
                Console.WriteLine("System key:       {0}", licensing.SystemKey??"null");
                Console.WriteLine("Hardware key:     {0}", licensing.HardwareKey ?? "null");
                Console.WriteLine("Activation data:  {0}", licensing.ActivationData);
                Console.WriteLine("Interfaces:");
                for (int i = 0; i < licensing.NetworkInterfaces.Count; i++)
                    Console.WriteLine("   {0}", licensing.NetworkInterfaces[i]);
                Console.WriteLine("Bios:");
                if (licensing.Bios.Name != null) Console.WriteLine("   Name:          {0}", licensing.Bios.Name);
                if (licensing.Bios.Manufacturer != null) Console.WriteLine("   Manufacturer:  {0}", licensing.Bios.Manufacturer);
                if (licensing.Bios.Version != null) Console.WriteLine("   Version:       {0}", licensing.Bios.Version);
                if (licensing.Bios.SerialNumber != null) Console.WriteLine("   Serial number: {0}", licensing.Bios.SerialNumber);
                Console.WriteLine("System:");
                if (licensing.System.Name != null) Console.WriteLine("   Name:          {0}", licensing.System.Name);
                if (licensing.System.Manufacturer != null) Console.WriteLine("   Manufacturer:  {0}", licensing.System.Manufacturer);
                if (licensing.System.Version != null) Console.WriteLine("   Version:       {0}", licensing.System.Version);
                if (licensing.System.SerialNumber != null) Console.WriteLine("   Serial number: {0}", licensing.System.SerialNumber);
                Console.WriteLine("Enclosure:");
                if (licensing.Enclosure.Name != null) Console.WriteLine("   Name:          {0}", licensing.Enclosure.Name);
                if (licensing.Enclosure.Manufacturer != null) Console.WriteLine("   Manufacturer:  {0}", licensing.Enclosure.Manufacturer);
                if (licensing.Enclosure.Version != null) Console.WriteLine("   Version:       {0}", licensing.Enclosure.Version);
                if (licensing.Enclosure.SerialNumber != null) Console.WriteLine("   Serial number: {0}", licensing.Enclosure.SerialNumber);
                for (int i = 0; i < licensing.Processors.Count; i++)
                {
                    Console.WriteLine("Processor {0}:", i);
                    if (licensing.Processors[i].Name != null) Console.WriteLine("   Name:          {0}", licensing.Processors[i].Name);
                    if (licensing.Processors[i].Manufacturer != null) Console.WriteLine("   Manufacturer:  {0}", licensing.Processors[i].Manufacturer);
                    if (licensing.Processors[i].Version != null) Console.WriteLine("   Version:       {0}", licensing.Processors[i].Version);
                    if (licensing.Processors[i].SerialNumber != null) Console.WriteLine("   Serial number: {0}", licensing.Processors[i].SerialNumber);
                }
            }
        }

        /// <summary>
        /// DeleteKeys runs first with forInit set, so an existing context is removed after
        /// confirmation or -force; if the user declines, the process exits before anything is
        /// created.
        /// </summary>
        static void InitKeys()
        {
            var domain = Settings["-domain"].ToString();
            EncryptionService security = null;

            DeleteKeys(true);

            try
            {
                // Unlike the other handlers, this call passes true as the second argument, and a
                // failure here ends the process with code 300 after printing the exception
                // message.
                security = (EncryptionService)(EncryptionService.Create(domain, true) as EncryptionService);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                System.Environment.Exit(300);
            }

            // The container details are read back from the new provider to report whether it lives
            // in the machine or user store and what it is called.
            var key = security.GetType().InvokeMember("_PersistentCryptoProvider", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, security, new object[0]) as RSACryptoServiceProvider;
            Console.WriteLine("{0} provider {1} initialized.", key.CspKeyContainerInfo.MachineKeyStore ? "Machine" : "User", key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.UniqueKeyContainerName);
        }

        /// <summary>
        /// With forInit set, the prompt asks to overwrite rather than delete, and a missing context
        /// is silent because init will create one.
        /// </summary>
        static void DeleteKeys(Boolean forInit = false)
        {
            var domain = Settings["-domain"].ToString();
            EncryptionService security = null;

            try
            {
                security = (EncryptionService)(EncryptionService.Create(domain, false) as EncryptionService);
            }
            catch
            {
            }
            if (security != null)
            {
                // Without -force the user must type "yes", compared case-insensitively; any other
                // reply ends the process with code 200.
                if ((Boolean)Settings["-force"] != true)
                {
                    if (forInit)
                        Console.Write(string.Format("Security context for the {0} domain already exists, enter \"yes\" to overwrite: ", domain));
                    else
                        Console.Write(string.Format("Security context for the {0} domain will be permanently deleted, enter \"yes\" to confirm: ", domain));
                    var response = Console.ReadLine();
                    if (response.ToLower() != "yes")
                    {
                        System.Environment.Exit(200);
                        return;
                    }
                }

                var key = security.GetType().InvokeMember("_PersistentCryptoProvider", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, security, new object[0]) as RSACryptoServiceProvider;
                // With PersistKeyInCsp false, clearing the provider also removes the key container
                // from the store instead of only releasing the in-memory key.
                key.PersistKeyInCsp = false;
                key.Clear();
                security.Dispose();
            }
            else if (!forInit)
                Console.WriteLine(string.Format("No security context found for the {0} domain", domain));
        }

        /// <summary>
        /// Builds a JSON object with the machine signature, domain name, a signed key blob and the
        /// licensing manifest, then writes it to the console, a file, or both.
        /// </summary>
        static void ExportInstanceDescription()
        {
            var domain = Settings["-domain"].ToString();
            EncryptionService security = null;

            try
            {
                security = (EncryptionService)(EncryptionService.Create(domain, false) as EncryptionService);
            }
            catch
            {
            }
            if (security == null)
                Console.WriteLine(string.Format("No security context found for the {0} domain", domain));
            else
            {
                var key = security.GetType().InvokeMember("_PersistentCryptoProvider", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, security, new object[0]) as RSACryptoServiceProvider;
                string outputFileName = null;
                dynamic instance = new System.Dynamic.ExpandoObject();
                // The -private setting decides whether the private key is included in the exported
                // blob.
                var instanceData = key.ExportCspBlob((Boolean)Settings["-private"]);

                instance.serverId = EncryptionService.MachineSignature;
                instance.domainId = Settings["-domain"].ToString();
                // The value is two Base64 parts joined by a dot: the key blob, then the blob's
                // SHA-256 signature made with the same key.
                instance.cryptoKey = Convert.ToBase64String(instanceData) + '.' + Convert.ToBase64String(key.SignData(instanceData, SHA256.Create()));
                instance.manifest = Licensing.Manifest;

                var serializedInstance = default(string);

                // An explicit -output is taken first, so in console mode a file is also written
                // only when -output was given.
                if (Settings["-output"] != null)
                {
                    outputFileName = Settings["-output"].ToString();
                }
                // Console mode uses indented JSON for reading; file-only mode uses compact JSON
                // and defaults the name to the domain plus ".json", so domain "alpha" gives
                // "alpha.json".
                if ((Boolean)Settings["-console"])
                {
                    serializedInstance = JsonConvert.SerializeObject(instance, Formatting.Indented);
                    Console.WriteLine(serializedInstance);
                    Console.WriteLine();
                }
                else
                {
                    serializedInstance = JsonConvert.SerializeObject(instance, Formatting.None);
                    if (outputFileName == null)
                    {
                        outputFileName = Settings["-domain"].ToString() + ".json";
                    }
                }

                if (outputFileName != null)
                {
                    try
                    {
                        // Any write failure prints the exception message and exits with code 301.
                        File.WriteAllText(outputFileName, serializedInstance);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        System.Environment.Exit(301);
                    }
                    Console.WriteLine(string.Format("{0} provider {1} exported to " + outputFileName, key.CspKeyContainerInfo.MachineKeyStore ? "Machine" : "User", key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.UniqueKeyContainerName));
                }
            }
        }

        /// <summary>
        /// Exports the key container as one Base64 line with the same output rules as the instance
        /// description, but with ".keys" as the default file extension.
        /// </summary>
        static void ExportKeys()
        {
            var domain = Settings["-domain"].ToString();
            EncryptionService security = null;

            try
            {
                security = (EncryptionService)(EncryptionService.Create(domain, false) as EncryptionService);
            }
            catch
            {
            }
            if (security == null)
                Console.WriteLine(string.Format("No security context found for the {0} domain", domain));
            else
            {
                var key = security.GetType().InvokeMember("_PersistentCryptoProvider", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, security, new object[0]) as RSACryptoServiceProvider;
                string outputFileName = null;
                var serializedKeys = Convert.ToBase64String(key.ExportCspBlob((Boolean)Settings["-private"]));

                if (Settings["-output"] != null)
                {
                    outputFileName = Settings["-output"].ToString();
                }
                if ((Boolean)Settings["-console"])
                {
                    Console.WriteLine(serializedKeys);
                    Console.WriteLine();
                }
                else
                {
                    // The default name "<domain>.keys" is the same name ImportKeys reads when
                    // -input is absent, so export followed by import with no file options
                    // round-trips.
                    if (outputFileName == null)
                    {
                        outputFileName = Settings["-domain"].ToString() + ".keys";
                    }
                }

                if (outputFileName != null)
                {
                    try
                    {
                        File.WriteAllText(outputFileName, serializedKeys);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        System.Environment.Exit(301);
                    }
                    Console.WriteLine(string.Format("{0} provider {1} exported to " + outputFileName, key.CspKeyContainerInfo.MachineKeyStore ? "Machine" : "User", key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.UniqueKeyContainerName));
                }
            }
        }

        /// <summary>
        /// Reads a Base64 key blob from a file and loads it into the domain's key container,
        /// creating the context if it cannot be opened.
        /// </summary>
        static void ImportKeys()
        {
            var domain = Settings["-domain"].ToString();
            EncryptionService security = null;
            string inputFileName = null;
            string serializedKeys = null;

            if (Settings["-input"] == null)
            {
                inputFileName = Settings["-domain"].ToString() + ".keys";
            }
            else
            {
                inputFileName = Settings["-input"].ToString();
            }

            // The file is read before the context is touched, so an unreadable file exits with 301
            // and leaves the existing keys unchanged.
            try
            {
                serializedKeys = File.ReadAllText(inputFileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                System.Environment.Exit(301);
            }

            try
            {
                security = (EncryptionService)(EncryptionService.Create(domain, false) as EncryptionService);
            }
            catch
            {
            }
            // When opening with false fails or yields null, the context is obtained with true
            // instead; only an existing context asks for confirmation.
            if (security == null)
            {
                security = (EncryptionService)(EncryptionService.Create(domain, true) as EncryptionService);
            }
            else if ((Boolean)Settings["-force"] != true)
            {
                Console.Write(string.Format("Security context for the {0} domain will be permanently altered, enter \"yes\" to confirm: ", domain));
                var response = Console.ReadLine();
                if (response.ToLower() != "yes")
                {
                    System.Environment.Exit(200);
                    return;
                }
            }

            var key = security.GetType().InvokeMember("_PersistentCryptoProvider", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.NonPublic, null, security, new object[0]) as RSACryptoServiceProvider;
            // Persistence is off while the blob is imported and switched back on afterwards, so
            // the key left stored in the container is the imported one.
            key.PersistKeyInCsp = false;
            key.ImportCspBlob(Convert.FromBase64String(serializedKeys));
            key.PersistKeyInCsp = true;
            Console.WriteLine(string.Format("{0} provider {1} updated from " + inputFileName, key.CspKeyContainerInfo.MachineKeyStore ? "Machine" : "User", key.CspKeyContainerInfo.KeyContainerName, key.CspKeyContainerInfo.UniqueKeyContainerName));
        }

        /// <summary>
        /// Prints usage, the command list and a table of option definitions taken from
        /// Settings.Definitions.
        /// </summary>
        static void DisplayHelp()
        {
            // The usage line shows the full path of the running executable rather than a fixed
            // program name.
            Console.WriteLine("Usage:   {0} [Options] Command", System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            Console.WriteLine();
            Console.WriteLine("Commands:");
            Console.WriteLine();
            Console.WriteLine("{0,-10}  {1}", "help", "Displays this help");
            Console.WriteLine("{0,-10}  {1}", "status", "Displays the current status of the domain security context");
            Console.WriteLine("{0,-10}  {1}", "init", "Initializes a new domain security context.");
            Console.WriteLine("{0,-10}  {1}", "", "Use -f or --force to overwrite an existing context without confirmation.");
            Console.WriteLine("{0,-10}  {1}", "delete", "Deletes the domain security context.");
            Console.WriteLine("{0,-10}  {1}", "", "Use -f or --force to avoid prompting for confirmation.");
            Console.WriteLine("{0,-10}  {1}", "import", "Imports the domain security context.");
            Console.WriteLine("{0,-10}  {1}", "", "Use -i or --input to set the input file name.  Defaults to \"<domain>.keys\".");
            Console.WriteLine("{0,-10}  {1}", "", "Use -f or --force to overwrite an existing context without confirmation.");
            Console.WriteLine("{0,-10}  {1}", "export", "Exports the domain security context.");
            Console.WriteLine("{0,-10}  {1}", "", "Use -p or --private to include the private key.");
            Console.WriteLine("{0,-10}  {1}", "", "Use -o or --output to set the output file name.  Defaults to \"<domain>.keys\" if no -c or --console.");
            Console.WriteLine("{0,-10}  {1}", "", "Use -c or --console to output to the console.");
            Console.WriteLine();
            Console.WriteLine("Options:");
            Console.WriteLine();
            Console.WriteLine("{0,-6}  {1,-22}  {2}    ", "Short", "Long", "Type");
            Console.WriteLine("------------------------------------------------------");
            foreach (var setting in Settings.Definitions)
            {
                // The type column lowercases the first letter of the type name, so Boolean shows
                // as "boolean", and a default is appended in parentheses, lowercased only for
                // enums; a definition with no value type shows an empty column.
                Console.WriteLine("-{0,-5}  --{1,-20}  {2}    ", setting.ShortName, setting.LongName, setting.ValueType == null ? "" : setting.ValueType.Name.Substring(0, 1).ToLower() + setting.ValueType.Name.Substring(1) + (setting.DefaultValue == null ? "" : "(" + (setting.ValueType.IsEnum?setting.DefaultValue.ToString().ToLower():setting.DefaultValue.ToString()) + ")"));
            }
        }
    }
}
