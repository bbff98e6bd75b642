/*
 * Declares the callback signature for a changed InboundData.
 */
using BelnoliaServerLib;
using Microsoft.JScript;

namespace Belnolia.ClientV2
{
    public delegate void InboundDataChangedDelegate(InboundData inbound);
}
