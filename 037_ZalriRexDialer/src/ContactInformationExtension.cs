/*
 * Converts a dialer contact to and from the API contact model. ToApiModel copies the contact's
 * scalar fields, groups its extra fields by meaning, flattens the target destination and the
 * regular destinations into one list, and can add campaign context data as name/text pairs.
 * UpdateFromApiModel writes an API model back onto an existing contact. It expects the same
 * destination order that ToApiModel produces: when the contact has a target destination, the first
 * API entry belongs to it and the rest replace the regular destinations.
 */
using ZalriRex.Admin;
using ZalriRex.ContextData;
using System;
using Belnolia.Api.Models;

namespace ZalriRex.Dialer
{
    public static class ContactInformationExtension
    {
        public static DialerContactInfo ToApiModel(this ContactInformation ci, IContextDataAccessor contextDataAccessor, AdminAccess adminAccess)
        {
            var info = new DialerContactInfo
            {
                InternalId = ci.ContactId,
                ContactListId = ci.ContactListId,
                ActivityId = ci.ActivityId
            };

            ZalriRex.Admin.Campaign campaign = null;
            // A failed activity or campaign lookup is swallowed. CampaignId keeps whatever was set
            // before the failure, and campaign stays null for the context data lookup below.
            try
            {
                info.CampaignId = adminAccess.GetActivity(info.ActivityId).CampaignId;
                campaign = adminAccess.GetCampaign(info.CampaignId);
            }
            catch { }

            info.ConsecutiveEndReasonCount = ci.ConsecutiveEndReasonCount;
            info.CustomerId = ci.CustomerId;
            info.Description = ci.Description;

            // Zero or negative values mean no override, so the API model keeps its default dialing
            // mode.
            if (ci.DialingModeOverride > 0)
                info.DialingModeOverride = (DialingMode)ci.DialingModeOverride;

            // Values that share a meaning are gathered into one list in their original order. For
            // example, two entries with meaning 3 and one with meaning 5 give two keys, holding
            // two values and one value.
            var lst = new System.Collections.Generic.Dictionary<FieldMeaning, System.Collections.Generic.IEnumerable<object>>();
            foreach (var f in ci.MeaningfulFields)
            {
                var meaning = (FieldMeaning)f.Item1;
                System.Collections.Generic.List<object> values = null;

                if (!lst.ContainsKey(meaning))
                {
                    values = new System.Collections.Generic.List<object>();
                    lst.Add(meaning, values);
                }
                else
                    values = lst[meaning] as System.Collections.Generic.List<object>;

                values.Add(f.Item2);
            }
            info.DataProperties = lst;

            info.ExpectedProfit = ci.ExpectedProfit;
            info.ImportSequence = ci.ImportSequence;
            info.ImportTag = ci.ImportTag;
            info.IsCallback = ci.IsCallback;
            info.LastEndReason = ci.LastEndReason;
            info.MaxExecutionTime = ci.MaxExecutionTime;
            info.TargetHandler = ci.TargetHandler;
            info.TotalDialed = ci.TotalDialed;
            info.UUI = ci.UUI;
            info.Voicemail = ci.Voicemail;
            info.VoicemailResource = ci.VoicemailResource;
            info.Originator = ci.Originator;
            info.CarrierId = ci.CarrierId;
            info.LocationId = ci.LocationId;
            info.LastOriginator = ci.LastOriginator;
            info.OriginatorStrategy = ci.OriginatorStrategy;
            info.Destinations = new System.Collections.Generic.List<Belnolia.Api.Models.ContactDestination>();
            var targetDest = ci.TargetDestination;
            if (targetDest != null)
            {
                // Type and role names are parsed case-insensitively as API address flags and
                // combined with bitwise OR, so Mobile and Private become one AddressType holding
                // both flags. A name missing from the API enum makes Enum.Parse throw, and nothing
                // here catches that.
                info.Destinations.Add(new Belnolia.Api.Models.ContactDestination
                {
                    Media = (Belnolia.Api.Models.MediaType)Enum.Parse(typeof(Belnolia.Api.Models.MediaType), targetDest.Media.ToString(), true),
                    AddressType = (ContactAddressType)((int)Enum.Parse(typeof(ContactAddressType), targetDest.Type.ToString(), true) | (int)Enum.Parse(typeof(ContactAddressType), targetDest.Role.ToString(), true)),
                    Address = targetDest.Destination,
                    Cost = targetDest.Cost
                });
            }

            // The regular destinations come after the target destination. UpdateFromApiModel
            // depends on this order.
            for (var i = 0; i < ci.DestinationsCount; i++)
            {
                var dest = ci.GetDestination(i);
                info.Destinations.Add(new Belnolia.Api.Models.ContactDestination
                {
                    Media = (Belnolia.Api.Models.MediaType)Enum.Parse(typeof(Belnolia.Api.Models.MediaType), dest.Media.ToString(), true),
                    AddressType = (ContactAddressType)((int)Enum.Parse(typeof(ContactAddressType), dest.Type.ToString(), true) | (int)Enum.Parse(typeof(ContactAddressType), dest.Role.ToString(), true)),
                    Address = dest.Destination,
                    Cost = dest.Cost
                });
            }

            if (contextDataAccessor != null)
            {
                // Any failure here is swallowed, including a duplicate element name rejected by
                // Dictionary.Add. The entries added before the failure stay in DataFields.
                try
                {
                    if (info.DataFields == null)
                        info.DataFields = new System.Collections.Generic.Dictionary<string, object>();
                    var xtnd = contextDataAccessor.GetContextData(campaign, null, info.InternalId);
                    // Each child element of campaigndata becomes a DataFields entry, keyed by
                    // element name, with its inner text as the value.
                    foreach (System.Xml.XmlNode xn in xtnd.SelectSingleNode("//contextdata/campaigndata").ChildNodes)
                    {
                        info.DataFields.Add(xn.Name, xn.InnerText);
                    }
                }
                catch { }
            }

            return info;
        }

        public static void UpdateFromApiModel(this ContactInformation ci, DialerContactInfo CInfo)
        {
            // A null model leaves the contact unchanged. ContactId, ImportTag, TotalDialed and the
            // other dialing counters are never overwritten by this method.
            if (CInfo == null)
                return;

            ci.CustomerId = CInfo.CustomerId;
            ci.Description = CInfo.Description;
            // Only a non-default mode is copied, so an API model without a mode keeps the
            // contact's current override.
            if (CInfo.DialingModeOverride != default(DialingMode))
                ci.DialingModeOverride = (int)CInfo.DialingModeOverride;
            ci.ExpectedProfit = CInfo.ExpectedProfit;
            ci.MaxExecutionTime = CInfo.MaxExecutionTime;
            ci.TargetHandler = CInfo.TargetHandler;
            ci.UUI = CInfo.UUI;
            ci.Originator = CInfo.Originator;
            ci.CarrierId = CInfo.CarrierId;
            ci.LocationId = CInfo.LocationId;
            ci.LastOriginator = CInfo.LastOriginator;
            ci.OriginatorStrategy = CInfo.OriginatorStrategy;

            // First destination is the target destination
            var offs = 0;
            // The target destination is updated in place from the first API entry. This requires
            // Destinations to hold at least one entry whenever the contact has a target.
            if (ci.TargetDestination != null)
            {
                ci.TargetDestination.Cost = CInfo.Destinations[0].Cost;
                ci.TargetDestination.Destination = CInfo.Destinations[0].Address;
                ci.TargetDestination.Media = (MediaType)Enum.Parse(typeof(MediaType), CInfo.Destinations[0].Media.ToString(), true);

                // Private is tested before Professional, so an entry with both flags becomes
                // Private. An entry with neither flag becomes Unknown.
                if ((CInfo.Destinations[0].AddressType & ContactAddressType.Private) != 0)
                    ci.TargetDestination.Role = ContactDestinationRole.Private;
                else if ((CInfo.Destinations[0].AddressType & ContactAddressType.Professional) != 0)
                    ci.TargetDestination.Role = ContactDestinationRole.Professional;
                else
                    ci.TargetDestination.Role = ContactDestinationRole.Unknown;

                // Fixed is tested before Mobile in the same way, so Fixed|Mobile maps to Fixe.
                if ((CInfo.Destinations[0].AddressType & ContactAddressType.Fixed) != 0)
                    ci.TargetDestination.Type = ContactDestinationType.Fixe;
                else if ((CInfo.Destinations[0].AddressType & ContactAddressType.Mobile) != 0)
                    ci.TargetDestination.Type = ContactDestinationType.Mobile;
                else
                    ci.TargetDestination.Type = ContactDestinationType.Unknown;

                // Starting the loop at 1 keeps the target's entry from being added again as a
                // regular destination.
                offs = 1;
            }

            // All others
            ci.ClearDestinations();
            // The regular destinations are rebuilt from scratch. Each AddDestination call copies
            // the whole array, so n entries cost about n²/2 element copies.
            for (var i = offs; i < CInfo.Destinations.Count; i++)
            {
                var role = ContactDestinationRole.Unknown;
                var ctyp = ContactDestinationType.Unknown;

                if ((CInfo.Destinations[i].AddressType & ContactAddressType.Private) != 0)
                    role = ContactDestinationRole.Private;
                else if ((CInfo.Destinations[i].AddressType & ContactAddressType.Professional) != 0)
                    role = ContactDestinationRole.Professional;

                if ((CInfo.Destinations[i].AddressType & ContactAddressType.Fixed) != 0)
                    ctyp = ContactDestinationType.Fixe;
                else if ((CInfo.Destinations[i].AddressType & ContactAddressType.Mobile) != 0)
                    ctyp = ContactDestinationType.Mobile;

                // Role and type default to Unknown when no matching flag is set. For example,
                // AddressType Mobile|Professional yields Role Professional and Type Mobile.
                ci.AddDestination(new ContactDestination { Media = (MediaType)Enum.Parse(typeof(MediaType), CInfo.Destinations[i].Media.ToString(), true), Cost = CInfo.Destinations[i].Cost, Role = role, Type = ctyp, Destination = CInfo.Destinations[i].Address });
            }
        }
    }
}
