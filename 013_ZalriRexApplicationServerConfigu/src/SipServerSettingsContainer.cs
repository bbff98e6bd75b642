/*
 * Declares the feature flags for a SIP device and the callback signature used to announce that a
 * settings object was added, changed or removed.
 */
using System;
using System.Configuration;

using ZalriRex.Core;

namespace ZalriRex.ApplicationServer.Configuration {
  [FlagsAttribute]
  public enum DeviceCapabilities {
    None                              = 0,

    NeedSendRcvReInvite               = 1,
    AllowReinviteTransfer             = 2,
    AllowReferTransfer                = 4,
    ReferTransferPrefered             = 8,
    HolderNoSendOnly                  = 16,
    NoCustomHeaderAllowed             = 32,
    HttpInformationExchange           = 64,
    SoftPhone                         = 128,

    /// <summary>
    /// These entries only give other names to bits above, so for example Refer | ReInvite equals
    /// AllowReferTransfer | AllowReinviteTransfer, value 6.
    /// </summary>
    SendRecvReinvite                  = NeedSendRcvReInvite,
    ReInvite                          = AllowReinviteTransfer,
    Refer                             = AllowReferTransfer,
    UseConferenceBridgeToRedirect     = ReferTransferPrefered,
    NoSendOnly                        = HolderNoSendOnly,
    SlimIvr                           = HttpInformationExchange
  }

  public delegate void SettingsChangedDelegate(BaseSettings settings);
}
