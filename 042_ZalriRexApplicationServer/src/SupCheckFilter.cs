/*
 * Decides whether a supervisor's HTTP session may see an object named by a source id of the form
 * Type_Id, optionally at an information level. The shorter overloads forward to the traced one
 * with null information and null trace. Answers are cached per session in a SortedDictionary
 * stored under "AllowedViews", keyed by source id plus information. The node check needs a
 * supervisor read right on the resolved object. A non-None level must also pass the
 * view-restriction check of the Belnolia filter.
 */
using System;
using System.Diagnostics;
using ZalriRex.Admin;
using System.Collections.Generic;
using ZalriRex.ApplicationServer.Diagnostics;

namespace ZalriRex.ApplicationServer
{
	internal class SupCheckFilter
	{
		/// <summary>
		///  Determines if item can be seen
		/// </summary>
		/// <param name="sourceId">id of object to check</param>
		/// <returns>true if allowed</returns>
		public static bool IsAllowed(AdminAccess adminAccess, IHttpSession session, string sourceId)
		{
            // Checks the node itself: no information level and no trace, so the answer is cached.
            return IsAllowed(adminAccess, session, sourceId, null, null);
		}

		/// <summary>
		///  Determines if item can be seen
		/// </summary>
		/// <param name="sourceId">id of object to check</param>
		/// <param name="information">can be null to check node visibility</param>
		/// <returns>true if allowed</returns>
		public static bool IsAllowed(AdminAccess adminAccess, IHttpSession session, string sourceId, string information)
		{
		    // Passes no trace, so the answer is read from and written to the session cache.
		    return IsAllowed(adminAccess, session, sourceId, information, null);
		}

        public static bool IsAllowed(AdminAccess adminAccess, IHttpSession session, string sourceId, string information, IMonitoring trace)
        {
            // An id without an underscore is allowed at once and never cached.
            var index = sourceId.IndexOf('_');
            if (index < 0)
                return true;

            RestrictionTargetType targetType = default(RestrictionTargetType);
            string targetId = null;
            RestrictionInformationLevel infoLevel = default(RestrictionInformationLevel);
	        // A null information becomes "*", so "Queue_12" with no information is cached as
	        // "Queue_12*".
	        var input = sourceId + (information ?? "*");
            SortedDictionary<string, bool> allowedViews = null;

            // The cache is created on the first call for a session and stored back, so later calls
            // share it.
            if (session.ContainsKey("AllowedViews"))
            {
                allowedViews = session["AllowedViews"] as SortedDictionary<string, bool>;
            }
            else
            {
                allowedViews = new SortedDictionary<string, bool>();
                session["AllowedViews"] = allowedViews;
            }

            //check for cache entry
            if (allowedViews.ContainsKey(input))
            {
                // With a trace, a cached answer is only logged and the check runs again.
                if (trace != null)
                {
                    trace.Log($"Cache entry found for {input}, would return {allowedViews[input]}", "AllowedView");
                }
                else
                {
                    return allowedViews[input];
                }
            }

	        try
	        {
	            var type = sourceId.Substring(0, index);
                // A "Supervisors" prefix is checked as an Agent target.
                if (sourceId.Substring(0, index).Equals("Supervisors"))
                {
                    type = "Agent";
                }
                // Parsing ignores case. An unknown prefix throws, leaving targetType at its
                // default and targetId null.
                targetType = (RestrictionTargetType)Enum.Parse(typeof(RestrictionTargetType), type, true);
	            targetId = sourceId.Substring(index + 1);
                // @@Remarks and @@Message are remark information; a key that names no restriction
                // level (@@Parameters, @@RealTime...) leaves None and is checked as the node.
                if (information == "@@Remarks" || information == "@@Message")
                    infoLevel = RestrictionInformationLevel.RemarkOnly;
                else if (information != null)
                    Enum.TryParse(information.TrimStart('@'), true, out infoLevel);
                if (trace != null) trace.Log($"TargetType:{targetType} TargetId:{targetId} InfoLevel:{infoLevel}", "AllowedView");
	        }
	        catch (Exception ex)
	        {
	            // Parse failures are swallowed, and the default values go on into the check below.
	            if (trace != null) trace.Log(ex.Message, "AllowedView");
	        }

	        // An information level must also pass the supervisor's view restrictions for that level.
	        var retValue = IsAllowed(adminAccess, session["AgentID"] as string, targetType, targetId)
	            && (infoLevel == RestrictionInformationLevel.None || global::Belnolia.Applications.SupCheckFilter.IsAllowed(adminAccess,
	                adminAccess.GetAgentViewRestrictions(session["AgentID"] as string), targetType, targetId, infoLevel, trace));

            // Only untraced calls store their answer, so tracing never changes the cache.
            if (trace != null)
            {
                trace.Log($"Returning {retValue}", "AllowedView");
            }
            else
            {
                try
                {
                    // Add throws if the key is already present; that is ignored and the stored
                    // answer kept.
                    allowedViews.Add(input, retValue);
                }
                catch
                {
                }
            }

            return retValue;
        }

        /// <summary>
        /// Resolves the object through adminAccess and treats a null read-right answer as denied.
        /// </summary>
        private static bool IsAllowed(AdminAccess adminAccess, string userId, RestrictionTargetType targetType, string targetId)
		{
			var targetObject = adminAccess.GetObject(targetType, targetId);
		    if (targetObject != null)
                return adminAccess.HasSupervisorReadRight(userId, targetObject) ?? false;
            // An object that cannot be found is logged and denied.
            Trace.WriteLine($"Could not get object with id {targetId} and type {targetType}", "Supervision");
		    return false;
		}
	}
}
