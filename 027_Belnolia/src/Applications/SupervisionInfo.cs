/*
 * Keeps hourly production counters for each supervised item and turns them into a string array of
 * period deltas plus derived averages and ratios. Callers either pass a raw counter array indexed
 * by SupProduction to StoreProductionData, or call GetProductionData without new data. Both
 * methods find or create the item's ProductionCacheData in one static sorted list. They then roll
 * the hourly reference snapshot when the clock hour has changed, and call BuildProductionData,
 * which subtracts the references and calls ComputeProductionRatios. The static list is guarded by
 * a lock on itself, and each entry by a lock on that entry, taken in that order.
 */
using System;
using System.Collections.Generic;

namespace Belnolia.Applications
{
    /// <summary>
    /// These values are positions in the raw and returned arrays. Names without a prefix are raw
    /// counters supplied by callers, cal_ names are computed by ComputeProductionRatios, and
    /// sys_Reset carries a reset flag. PositiveCount is index 0, CompletedContactsTime 24,
    /// sys_Reset 50, AgentHandledCount 51 and cal_AvgComTime 52. Inserting a member shifts every
    /// later index, and with it the bound of the reset loop in StoreProductionData.
    /// </summary>
    enum SupProduction
    {
        PositiveCount,
        PositiveSum,
        NegativeCount,
        NegativeSum,
        ArguedCount,
        QualifiedCount,
        NotQualifiedCount,
        DialingActionTime,
        DialingActionPosTime,
        DialingActionNegTime,
        DialingActionArgTime,
        OnlineActionTime,
        OnlineActionPosTime,
        OnlineActionNegTime,
        OnlineActionArgTime,
        OnHoldActionTime,
        OnHoldActionPosTime,
        OnHoldActionNegTime,
        OnHoldActionArgTime,
        WrapUpActionTime,
        WrapUpActionPosTime,
        WrapUpActionNegTime,
        WrapUpActionArgTime,
        CompletedContacts,
        CompletedContactsTime,
        cal_CommunicationActionTime,
        cal_CommunicationActionPosTime,
        cal_CommunicationActionNegTime,
        cal_CommunicationActionArgTime,
        cal_WorkActionTime,
        cal_WorkActionPosTime,
        cal_WorkActionNegTime,
        cal_WorkActionArgTime,
        cal_AvgArgComTime,
        cal_AvgArgWorkTime,
        cal_AvgPosComTime,
        cal_AvgPosWorkTime,
        cal_AvgNegComTime,
        cal_AvgNegWorkTime,
        cal_RatioTotQual_Tot,
        cal_RatioArg_Tot,
        cal_RatioArg_TotQual,
        cal_RatioPos_Tot,
        cal_RatioPos_TotQual,
        cal_RationPos_Arg,
        cal_RatioNeg_Tot,
        cal_RatioNeg_TotQual,
        cal_RationNeg_Arg,
        cal_AvgPosValue,
        cal_AvgNegValue,
        sys_Reset,
        AgentHandledCount,
        cal_AvgComTime
    };

    internal class SupervisionInfo
    {
        /// <summary>
        /// Holds the cache entry for one item. LastRefTime is the clock hour (0 to 23) of the last
        /// rollover; -1 means there has been none yet, so the first access always rolls. LastValues
        /// holds the latest raw counters and LastReferenceValues the counters at the last rollover,
        /// both keyed by SupProduction index.
        /// </summary>
        internal class ProductionCacheData
        {
            public int LastRefTime = -1;
            public Dictionary<int, int> LastReferenceValues = new Dictionary<int, int>();
            public Dictionary<int, int> LastValues = new Dictionary<int, int>();
        };

        /// <summary>
        /// Shared by every SupervisionInfo instance and by the static GetProductionData, and keyed
        /// by item id. Nothing in this class removes entries, and every access goes through a lock
        /// on the list itself.
        /// </summary>
        private static SortedList<string, ProductionCacheData> PeriodProductionData = new SortedList<string, ProductionCacheData>();

        /// <summary>
        /// Fills the cal_ slots from the raw deltas already in data, so it must run after those
        /// deltas are set. The communication and work sums come first because the averages read
        /// them. Averages are scaled by 100000 using long arithmetic and then truncated. Ratios are
        /// scaled by 10000000 using double and rounded by Convert.ToInt32. Any quotient whose
        /// divisor is zero is set to 0 instead.
        /// </summary>
        private static void ComputeProductionRatios(ref int[] data)
        {
            //cal_CommunicationActionTimeDay
            data[(int)SupProduction.cal_CommunicationActionTime] = data[(int)SupProduction.OnlineActionTime] + data[(int)SupProduction.OnHoldActionTime];
            //cal_CommunicationActionTimePosDay
            data[(int)SupProduction.cal_CommunicationActionPosTime] = data[(int)SupProduction.OnlineActionPosTime] + data[(int)SupProduction.OnHoldActionPosTime];
            //cal_CommunicationActionTimeNegDay
            data[(int)SupProduction.cal_CommunicationActionNegTime] = data[(int)SupProduction.OnlineActionNegTime] + data[(int)SupProduction.OnHoldActionNegTime];
            //cal_CommunicationActionTimeArgDay
            data[(int)SupProduction.cal_CommunicationActionArgTime] = data[(int)SupProduction.OnlineActionArgTime] + data[(int)SupProduction.OnHoldActionArgTime];
            //cal_WorkActionTimeDay
            data[(int)SupProduction.cal_WorkActionTime] = data[(int)SupProduction.OnlineActionTime] + data[(int)SupProduction.OnHoldActionTime] + data[(int)SupProduction.WrapUpActionTime];
            //cal_WorkActionTimePosDay
            data[(int)SupProduction.cal_WorkActionPosTime] = data[(int)SupProduction.OnlineActionPosTime] + data[(int)SupProduction.OnHoldActionPosTime] + data[(int)SupProduction.WrapUpActionPosTime];
            //cal_WorkActionTimeNegDay
            data[(int)SupProduction.cal_WorkActionNegTime] = data[(int)SupProduction.OnlineActionNegTime] + data[(int)SupProduction.OnHoldActionNegTime] + data[(int)SupProduction.WrapUpActionNegTime];
            //cal_WorkActionTimeArgDay
            data[(int)SupProduction.cal_WorkActionArgTime] = data[(int)SupProduction.OnlineActionArgTime] + data[(int)SupProduction.OnHoldActionArgTime] + data[(int)SupProduction.WrapUpActionArgTime];

            //cal_AvgArgComTimeDay, cal_AvgArgWorkTimeDay
            if (data[(int)SupProduction.ArguedCount] == 0)
            {
                data[(int)SupProduction.cal_AvgArgComTime] = 0;
                data[(int)SupProduction.cal_AvgArgWorkTime] = 0;
            }
            else
            {
                // For example, ArguedCount 4 and cal_CommunicationActionArgTime 90 give 90 *
                // 100000 / 4 = 2250000. The long cast keeps the product from overflowing int
                // before the division.
                data[(int)SupProduction.cal_AvgArgComTime] = (int)((long)data[(int)SupProduction.cal_CommunicationActionArgTime] * 100000 / data[(int)SupProduction.ArguedCount]);
                data[(int)SupProduction.cal_AvgArgWorkTime] = (int)((long)data[(int)SupProduction.cal_WorkActionArgTime] * 100000 / data[(int)SupProduction.ArguedCount]);
            }

            //Calculation of avg Talk Time (AHT)
            if (data[(int)SupProduction.AgentHandledCount] == 0)
            {
                data[(int)SupProduction.cal_AvgComTime] = 0;
            }
            else
            {
                data[(int)SupProduction.cal_AvgComTime] = (int)((long)data[(int)SupProduction.cal_CommunicationActionTime] * 100000 / data[(int)SupProduction.AgentHandledCount]);
            }

            //cal_AvgPosComTimeDay, cal_AvgPosWorkTimeDay
            if (data[(int)SupProduction.PositiveCount] == 0)
            {
                data[(int)SupProduction.cal_AvgPosComTime] = 0;
                data[(int)SupProduction.cal_AvgPosWorkTime] = 0;
            }
            else
            {
                data[(int)SupProduction.cal_AvgPosComTime] = (int)((long)data[(int)SupProduction.cal_CommunicationActionPosTime] * 100000 / data[(int)SupProduction.PositiveCount]);
                data[(int)SupProduction.cal_AvgPosWorkTime] = (int)((long)data[(int)SupProduction.cal_WorkActionPosTime] * 100000 / data[(int)SupProduction.PositiveCount]);
            }

            //cal_AvgNegComTimeDay, cal_AvgNegWorkTimeDay
            if (data[(int)SupProduction.NegativeCount] == 0)
            {
                data[(int)SupProduction.cal_AvgNegComTime] = 0;
                data[(int)SupProduction.cal_AvgNegWorkTime] = 0;
            }
            else
            {
                data[(int)SupProduction.cal_AvgNegComTime] = (int)((long)data[(int)SupProduction.cal_CommunicationActionNegTime] * 100000 / data[(int)SupProduction.NegativeCount]);
                data[(int)SupProduction.cal_AvgNegWorkTime] = (int)((long)data[(int)SupProduction.cal_WorkActionNegTime] * 100000 / data[(int)SupProduction.NegativeCount]);
            }

            //Quality Ratio Count
            //cal_RatioPos_TotQualDay, cal_RatioNeg_TotQualDay, cal_RatioArg_TotQualDay
            if (data[(int)SupProduction.QualifiedCount] == 0)
            {
                data[(int)SupProduction.cal_RatioPos_TotQual] = 0;
                data[(int)SupProduction.cal_RatioNeg_TotQual] = 0;
                data[(int)SupProduction.cal_RatioArg_TotQual] = 0;
            }
            else
            {
                // For example, PositiveCount 1 and QualifiedCount 3 give 1 / 3 * 10000000 =
                // 3333333.33, which is rounded to 3333333.
                data[(int)SupProduction.cal_RatioPos_TotQual] = System.Convert.ToInt32((double)data[(int)SupProduction.PositiveCount] / (double)data[(int)SupProduction.QualifiedCount] * 10000000);
                data[(int)SupProduction.cal_RatioNeg_TotQual] = System.Convert.ToInt32((double)data[(int)SupProduction.NegativeCount] / (double)data[(int)SupProduction.QualifiedCount] * 10000000);
                data[(int)SupProduction.cal_RatioArg_TotQual] = System.Convert.ToInt32((double)data[(int)SupProduction.ArguedCount] / (double)data[(int)SupProduction.QualifiedCount] * 10000000);
            }

            //cal_RatioTotQual_TotDay, cal_RatioArg_TotDay, cal_RatioPos_TotDay, cal_RatioNeg_TotDay
            double totalCount = (double)data[(int)SupProduction.NotQualifiedCount] + (double)data[(int)SupProduction.QualifiedCount];
            // The denominator here is qualified plus not-qualified counts. For example, 3 and 1
            // make 4, so QualifiedCount 3 yields a cal_RatioTotQual_Tot of 7500000.
            if (totalCount == 0)
            {
                data[(int)SupProduction.cal_RatioTotQual_Tot] = 0;
                data[(int)SupProduction.cal_RatioArg_Tot] = 0;
                data[(int)SupProduction.cal_RatioPos_Tot] = 0;
                data[(int)SupProduction.cal_RatioNeg_Tot] = 0;
            }
            else
            {
                data[(int)SupProduction.cal_RatioTotQual_Tot] = System.Convert.ToInt32(data[(int)SupProduction.QualifiedCount] / totalCount * 10000000);
                data[(int)SupProduction.cal_RatioArg_Tot] = System.Convert.ToInt32(data[(int)SupProduction.ArguedCount] / totalCount * 10000000);
                data[(int)SupProduction.cal_RatioPos_Tot] = System.Convert.ToInt32(data[(int)SupProduction.PositiveCount] / totalCount * 10000000);
                data[(int)SupProduction.cal_RatioNeg_Tot] = System.Convert.ToInt32(data[(int)SupProduction.NegativeCount] / totalCount * 10000000);
            }

            //cal_RationPos_ArgDay, cal_RationNeg_ArgDay
            if (data[(int)SupProduction.ArguedCount] == 0)
            {
                data[(int)SupProduction.cal_RationPos_Arg] = 0;
                data[(int)SupProduction.cal_RationNeg_Arg] = 0;
            }
            else
            {
                data[(int)SupProduction.cal_RationPos_Arg] = System.Convert.ToInt32((double)data[(int)SupProduction.PositiveCount] / (double)data[(int)SupProduction.ArguedCount] * 10000000);
                data[(int)SupProduction.cal_RationNeg_Arg] = System.Convert.ToInt32((double)data[(int)SupProduction.NegativeCount] / (double)data[(int)SupProduction.ArguedCount] * 10000000);
            }

            //cal_AvgPosValue
            if (data[(int)SupProduction.PositiveCount] == 0)
            {
                data[(int)SupProduction.cal_AvgPosValue] = 0;
            }
            else
            {
                // This quotient is an average value, not a share. Convert.ToInt32 therefore throws
                // OverflowException once PositiveSum / PositiveCount exceeds about 214.7, because
                // the scaled result then passes int.MaxValue. The same holds for cal_AvgNegValue
                // below.
                data[(int)SupProduction.cal_AvgPosValue] = System.Convert.ToInt32((double)data[(int)SupProduction.PositiveSum] / (double)data[(int)SupProduction.PositiveCount] * 10000000);
            }

            //cal_AvgNegValue
            if (data[(int)SupProduction.NegativeCount] == 0)
            {
                data[(int)SupProduction.cal_AvgNegValue] = 0;
            }
            else
            {
                data[(int)SupProduction.cal_AvgNegValue] = System.Convert.ToInt32((double)data[(int)SupProduction.NegativeSum] / (double)data[(int)SupProduction.NegativeCount] * 10000000);
            }
        }

        /// <summary>
        /// Builds the full returned array, one string per SupProduction member. Each raw counter
        /// becomes LastValues minus LastReferenceValues, the amount gained since the last rollover;
        /// for example, PositiveCount 12 with reference 9 yields 3. A counter that has only a
        /// reference yields its negation, and one that has neither yields 0. The cal_ slots start
        /// at 0 and are filled by ComputeProductionRatios. The sys_Reset slot is skipped in the
        /// loop and afterwards set to 1 or 0 from reset.
        /// </summary>
        private static string[] BuildProductionData(ProductionCacheData cacheData, bool reset)
        {
            int[] data = new int[Enum.GetNames(typeof(SupProduction)).Length];
            

            foreach (var name in Enum.GetNames(typeof(SupProduction)))
            {
                int id = (int)Enum.Parse(typeof(SupProduction), name);
                if (name.StartsWith("cal_"))
                {
                    data[id] = 0;
                    continue;
                }
                else if (name.StartsWith("sys_"))
                {
                    continue;
                }
                else
                {
                    if (cacheData.LastValues.ContainsKey(id))
                    {
                        if (cacheData.LastReferenceValues.ContainsKey(id))
                            data[id] = cacheData.LastValues[id] - cacheData.LastReferenceValues[id];
                        else
                            data[id] = cacheData.LastValues[id];
                    }
                    else
                    {
                        if (cacheData.LastReferenceValues.ContainsKey(id))
                            data[id] = -cacheData.LastReferenceValues[id];
                        else
                            data[id] = 0;
                    }
                }
            }

            ComputeProductionRatios(ref data);
            data[(int)SupProduction.sys_Reset] = reset ? 1 : 0;

            string[] result = new string[data.Length];
            for (int i = 0; i < data.Length; i++)
                result[i] = data[i].ToString();
            return result;
        }

        /// <summary>
        /// Records a new raw counter array for itemId and returns the recomputed data. rawData is
        /// indexed by SupProduction and must reach at least index 51 (AgentHandledCount), or
        /// indexing throws. changed becomes true when the entry is new, when the hour rolled, or
        /// when any raw counter differs from the stored one.
        /// </summary>
        public string[] StoreProductionData(string itemId, string[] rawData, out bool changed)
        {
            ProductionCacheData au;
            bool reset = false;
            changed = false;
            lock (PeriodProductionData)
            {
                if (!PeriodProductionData.TryGetValue(itemId, out au))
                {
                    au = new ProductionCacheData();
                    PeriodProductionData.Add(itemId, au);
                    changed = true;
                }
            }
            // At a rollover, the previous LastValues are copied into the references before the new
            // rawData is stored. The first delta of a new hour is therefore the new raw value
            // minus the last value seen in the old hour. Only the hour is compared, so two calls
            // exactly a day apart within the same hour do not roll.
            lock (au)
            {
                int currentRefTime = DateTime.Now.Hour;
                if (currentRefTime != au.LastRefTime)
                {
                    reset = true;
                    changed = true;
                    au.LastRefTime = currentRefTime;
                    foreach (var kvp in au.LastValues)
                    {
                        au.LastReferenceValues[kvp.Key] = kvp.Value;
                    }
                }
                foreach (var name in Enum.GetNames(typeof(SupProduction)))
                {
                    int id = (int)Enum.Parse(typeof(SupProduction), name);
                    if (name.StartsWith("cal_") || name.StartsWith("sys_"))
                        continue;
                    int rawValue = 0;
                    // An unparsable or null entry leaves rawValue at 0, which is then stored like
                    // any other value.
                    int.TryParse(rawData[id], out rawValue);
                    if (!au.LastValues.ContainsKey(id) || rawValue != au.LastValues[id])
                    {
                        au.LastValues[id] = rawValue;
                        changed = true;
                    }
                }
                // A nonzero sys_Reset in the incoming data zeroes the reference for every raw
                // counter (indexes 0 to 24 through the loop, plus AgentHandledCount), so the
                // returned deltas equal the raw values. Here currentRefTime is reused only as the
                // parse target. The returned sys_Reset slot still reflects only the hour rollover.
                if (int.TryParse(rawData[(int)SupProduction.sys_Reset], out currentRefTime))
                {
                    if (currentRefTime != 0)
                    {
                        for (int i = 0; i < (int)SupProduction.cal_CommunicationActionTime; i++)
                            au.LastReferenceValues[i] = 0;
                        au.LastReferenceValues[(int)SupProduction.AgentHandledCount] = 0;
                    }
                }

                return BuildProductionData(au, reset);
            }
        }


        /// <summary>
        /// Returns the current deltas for itemId without taking new raw data, applying the same
        /// hourly rollover as StoreProductionData. An unknown item gets a new empty entry, so the
        /// first call returns all zeros, with sys_Reset set to 1 and changed true.
        /// </summary>
        public static string[] GetProductionData(string itemId, out bool changed)
        {
            ProductionCacheData au;
            bool reset = false;
            changed = false;
            lock (PeriodProductionData)
            {
                if (!PeriodProductionData.TryGetValue(itemId, out au))
                {
                    au = new ProductionCacheData();
                    PeriodProductionData.Add(itemId, au);
                    changed = true;
                }
            }
            lock (au)
            {
                int currentRefTime = DateTime.Now.Hour;
                if (currentRefTime != au.LastRefTime)
                {
                    reset = true;
                    changed = true;
                    au.LastRefTime = currentRefTime;
                    foreach (var kvp in au.LastValues)
                    {
                        au.LastReferenceValues[kvp.Key] = kvp.Value;
                    }
                }

                // The array is built while the entry's lock is held, so it reflects a single
                // consistent state of LastValues and references.
                return BuildProductionData(au, reset);
            }
        }
        #region fields
        public string Id;

        public SortedList<string, string[]> Data = new SortedList<string, string[]>();

        public string[] Parameters;
        #endregion

        #region constructors

        public SupervisionInfo(string id)
        {
            this.Id = id;
        }

        #endregion
    }
}
