/*
 * Declares shared enums and callback signatures for product editions, time units, supervision item
 * kinds and alert messages.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Threading;
using BelnoliaComLink;
using BelnoliaServerLib;
using BelnoliaServerLib.Type;
using Belnolia.ClientV2;

namespace Belnolia.ClientV2
{
    /// <summary>
    /// Because this enum is marked Flags, the values combine bitwise, so Express | Ncs gives 3.
    /// </summary>
    [Flags]
    public enum ProductVersion
    {
        Express = 0x0001,
        Ncs = 0x0002
    }

    public delegate void SupervisionPropertyChange(PropertyChangeArg info);

    public delegate void BelnoliaMessageReceivedHandler(AlertItem item);

    /// <summary>
    /// Each unit has an explicit value.
    /// </summary>
    public enum TimeUnit
    {
        Seconds = 0,
        MilliSeconds = 1,
        Tenths = 2,
        Ticks = 3,
    }

    /// <summary>
    /// Undefined is fixed at -1 so that it stays separate from the kinds numbered upward from 0.
    /// </summary>
    public enum SupervisionItemTypes
    {
        Agent,
        Inbound,
        Outbound,
        Queue,
        Team,
        Campaign,
        Undefined = -1
    }

    public delegate void SupervisionObjectDelegate(SupervisionItemDescription newValue, SupervisionItemDescription oldValue);
}
