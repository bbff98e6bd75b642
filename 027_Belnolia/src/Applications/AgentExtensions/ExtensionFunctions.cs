/*
 * Holds extension functions keyed by their lower-cased name, so two names that differ only in case
 * collide, and adding the second one throws.
 */
using System;
using ZalriRex.ApplicationServer;
using System.Collections.ObjectModel;

namespace Belnolia.Applications.AgentExtensions
{
    class ExtensionFunctions : KeyedCollection<string, IExtensionFunction>
    {
        public ExtensionFunctions()
        { }

        protected override string GetKeyForItem(IExtensionFunction item)
        {
            return item.Name.ToLowerInvariant();
        }
    }

    
}
