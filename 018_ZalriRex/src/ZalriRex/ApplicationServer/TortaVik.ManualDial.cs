/*
 * Builds outbound dial requests for the dispatcher. Each dial method registers an Object item
 * under a contact id, writes "@@"-prefixed fields onto it, then triggers a named dispatcher
 * command on that item, so the data is in place before the command fires. Manual dials reuse the
 * caller's id when given one; search dials always take a fresh id from StatPhoneGetContactId.
 * SetDisplayDestination later overwrites one field on an item by its contact id.
 */
using ZalriRex.ApplicationServer;
using System;
using Microsoft.Win32;
using ZalriRex.Application;
using ZalriRex.Admin;
using ZalriRex.Dispatcher;
using ZalriRex.DataAccess;
using ZalriRex.StatServer;
using ZalriRex.StatLib;
using ZalriRex.Application.Service;
using ZalriRex.Application.Sdk;
using ZalriRex.ApplicationServer.Diagnostics;
using ZalriRex.Admin.DialPlan;
using ZalriRex.Services.Contracts.DataFilters;
using System.Collections.Concurrent;
using NSServer.Core;
using NSServer.DispatcherExtensions;
using Renci.SshNet;

namespace ZalriRex.ApplicationServer
{
    public partial class TortaVik : ICtiController
    {
        private void DispatchDialerManualDial(string id, string destination, ZalriRex.MediaType media, string targetQueueId, string targetWorkerId, string description, string activityId, string customerId, string contactListId, bool manual, string location, bool ignoreNextRecordingSingleFileMode, string pluginId)
        {
            string itemId = id;
            // A null or empty id falls back to a newly generated contact id.
            if(string.IsNullOrEmpty(itemId))
                itemId = StatPhoneGetContactId();

            // The item must exist before SetItemData and TriggerItem address it by itemId.
            m_DispatcherClient.AddItem(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId);


            // Only the manual branch writes @@ActivityId, @@ContactListId, @@PluginId,
            // @@AgentConnectionTimeout and @@Manual (always true). Both branches set @@Direction
            // to "O".
            if (manual)
            {
                // Keys and values are matched by position, so a new field must go at the same
                // index in both arrays.
                m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId, new string[] { "@@Destination", "@@Media", "@@TargetQueue", "@@TargetWorker", "@@CustomerDescription", "@@Direction", "@@ActivityId", "@@CustomerId", "@@ContactListId", "@@Manual", "@@Location", "@@IgnoreNextRecordingSingleFileMode", "@@PluginId", "@@AgentConnectionTimeout" }, new object[] { destination, media, targetQueueId, targetWorkerId, description, "O", activityId, customerId, contactListId, true, location, ignoreNextRecordingSingleFileMode, pluginId, m_Settings.AgentConnectionTimeout });

                // The `as` cast yields null when the activity is not an OutboundActivity, and
                // locationId then stays null.
                OutboundActivity currentAct = m_Admin.GetActivity(activityId) as OutboundActivity;
                string locationId = null;

                if (currentAct != null)
                {
                    locationId = currentAct.LocationId;
                }

                // Passes both the caller's location and the activity's own LocationId.
                EvaluateAndPublishDynamicParameters(itemId, location, locationId, activityId);
            }
            else
            {
                m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId, new string[] { "@@Destination", "@@Media", "@@TargetQueue", "@@TargetWorker", "@@CustomerDescription", "@@Direction", "@@CustomerId", "@@Location", "@@IgnoreNextRecordingSingleFileMode" }, new object[] { destination, media, targetQueueId, targetWorkerId, description, "O", customerId, location, ignoreNextRecordingSingleFileMode });
                // No activity context here, so locationId and activityId are passed as null.
                EvaluateAndPublishDynamicParameters(itemId, location, null, null);
            }

            Monitoring.Log(string.Format("DialerManualDial {0}", itemId), "DispatcherCmd");
            m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId, "@@DialerManualDial", null);
        }
        private void DispatchDialerSearchDial(string id, string activityid, string pluginId)
        {
            // The id parameter is not the item key. It is stored as @@TargetWorker, and media is
            // always Voice.
            string itemId = StatPhoneGetContactId();

            m_DispatcherClient.AddItem(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId);
            m_DispatcherClient.SetItemData(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId, new string[] { "@@Media", "@@TargetWorker", "@@Direction", "@@ActivityId", "@@PluginId", "@@AgentConnectionTimeout" }, new object[] { ZalriRex.MediaType.Voice, id, "O", activityid, pluginId, m_Settings.AgentConnectionTimeout });

            Monitoring.Log(string.Format("DialerSearchDial {0}", itemId), "DispatcherCmd");

            m_DispatcherClient.TriggerItem(ZalriRex.Dispatcher.DispatcherItemTypes.Object, itemId, "@@DialerSearchDial", null);
        }
        private void SetDisplayDestination(string contactId, string destination)
        {
            // Writes only @@DisplayDestination, leaving the item's other fields as they are.
            m_DispatcherClient.SetItemData(DispatcherItemTypes.Object, contactId, "@@DisplayDestination", destination);
        }
    }
}
