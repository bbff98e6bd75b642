/*
 * Keeps one running statistic per SupProduction member in a boxed array, each slot a double or a
 * TimeSpan as fixed by Reset, plus a parallel array of peak values. SetValue and AddToValue write
 * a raw slot, raise its peak when the new value is higher, and then rerun DoCalculations, which
 * rebuilds every derived slot (summed times, per-count averages and percentage ratios) from the
 * raw ones. GetDispatcherValues and GetDispatcherFieldNames turn the slots and the enum names into
 * string arrays. GetPeakValues reports the peaks and then restarts them from the current values,
 * so each call covers the span since the previous one.
 */
using System;

namespace ZalriRex.Statistics
    {
    [Serializable]
    public class Production
        {

        /// <summary>
        /// Indexed by the SupProduction value cast to int; the casts in every accessor rely on each
        /// slot keeping the type Reset gave it.
        /// </summary>
        private object[] _Values;
        /// <summary>
        /// Same length and slot types as _Values; only the public setters raise these, never
        /// SetCalculatedValue.
        /// </summary>
        private object[] _PeakValues;


        private string _KeyName = "@@Production";
        private string _Prefix = "pro";
        /// <summary>
        /// Sized from the enum's name count; Reset writes indices 0 to 52, so the enum needs at
        /// least 53 names, and the formatting loops call GetType on every slot, so no slot may be
        /// left null.
        /// </summary>
        private int _Length = Enum.GetNames(typeof(ZalriRex.Supervision.SupProduction)).Length;

        public Production()
            {
            _Values = new object[_Length];
            _PeakValues = new object[_Length];
            // Reset has to run here because new arrays are full of nulls and every accessor casts
            // the slot or calls GetType on it.
            Reset();
            }

        /// <summary>
        /// Indices 0 to 6, 23 and 39 to 51 become double zero and the rest TimeSpan zero; that
        /// choice decides which overload of SetValue or AddToValue a slot accepts, since the other
        /// one fails its unboxing cast.
        /// </summary>
        private void Reset()
            {
            _Values[0] = 0.0;
            _Values[1] = 0.0;
            _Values[2] = 0.0;
            _Values[3] = 0.0;
            _Values[4] = 0.0;
            _Values[5] = 0.0;
            _Values[6] = 0.0;
            _Values[7] = new TimeSpan();
            _Values[8] = new TimeSpan();
            _Values[9] = new TimeSpan();
            _Values[10] = new TimeSpan();
            _Values[11] = new TimeSpan();
            _Values[12] = new TimeSpan();
            _Values[13] = new TimeSpan();
            _Values[14] = new TimeSpan();
            _Values[15] = new TimeSpan();
            _Values[16] = new TimeSpan();
            _Values[17] = new TimeSpan();
            _Values[18] = new TimeSpan();
            _Values[19] = new TimeSpan();
            _Values[20] = new TimeSpan();
            _Values[21] = new TimeSpan();
            _Values[22] = new TimeSpan();
            _Values[23] = 0.0;
            _Values[24] = new TimeSpan();
            _Values[25] = new TimeSpan();
            _Values[26] = new TimeSpan();
            _Values[27] = new TimeSpan();
            _Values[28] = new TimeSpan();
            _Values[29] = new TimeSpan();
            _Values[30] = new TimeSpan();
            _Values[31] = new TimeSpan();
            _Values[32] = new TimeSpan();
            _Values[33] = new TimeSpan();
            _Values[34] = new TimeSpan();
            _Values[35] = new TimeSpan();
            _Values[36] = new TimeSpan();
            _Values[37] = new TimeSpan();
            _Values[38] = new TimeSpan();
            _Values[39] = 0.0;
            _Values[40] = 0.0;
            _Values[41] = 0.0;
            _Values[42] = 0.0;
            _Values[43] = 0.0;
            _Values[44] = 0.0;
            _Values[45] = 0.0;
            _Values[46] = 0.0;
            _Values[47] = 0.0;
            _Values[48] = 0.0;
            _Values[49] = 0.0;
            _Values[50] = 0.0;
            _Values[51] = 0.0;
            _Values[52] = new TimeSpan();
            // Clone copies the element references, but every later write replaces a whole element,
            // so the two arrays change independently from here on.
            _PeakValues = (object[])_Values.Clone();
            }




        public string KeyName
            {
            get { return _KeyName; }
            // Only code in the same assembly can change the key or the prefix; outside code sees
            // both as read-only.
            internal set { _KeyName = value; }
            }

        public string Prefix
            {
            get { return _Prefix; }
            internal set { _Prefix = value; }
            }
        public object[] Values
            {
            get { return _Values; }
            // A replacement array skips the peak check and DoCalculations, and it must keep the
            // length and slot types, because _Length and the casts are not checked again.
            set { _Values = value; }
            }


        /// <summary>
        /// Virtual, and DoCalculations reads every input through it, so an override changes what
        /// the derived slots are computed from.
        /// </summary>
        public virtual object GetValue(ZalriRex.Supervision.SupProduction index)
            {


            return _Values[(int)index];

            }

        /// <summary>
        /// The slot must hold a double or the peak cast throws. Setting 3 where the peak is 5
        /// stores 3 and keeps the peak at 5; setting 7 moves both to 7.
        /// </summary>
        public void SetValue(double value, ZalriRex.Supervision.SupProduction index)
            {
            int posistion = (int)index;
            _Values[posistion] = value;
            if ((double)_PeakValues[posistion] < value)
                _PeakValues[posistion] = value;
            DoCalculations();

            }


        /// <summary>
        /// TimeSpan counterpart, for TimeSpan slots only. The value may go down, but the peak only
        /// rises until GetPeakValues restarts it.
        /// </summary>
        public void SetValue(TimeSpan value, ZalriRex.Supervision.SupProduction index)
            {

            int posistion = (int)index;
            _Values[posistion] = value;
            if ((TimeSpan)_PeakValues[posistion] < value)
                _PeakValues[posistion] = value;
            DoCalculations();

            }


        public void AddOneToValue(ZalriRex.Supervision.SupProduction index)
        {
            int posistion = (int)index;
            // Slots holding a TimeSpan are skipped without error, so counting on a time slot has
            // no effect.
            switch (_Values[posistion].GetType() == typeof(double))
            {
                case true:
                    // The int 1 converts to the double overload, which handles the peak and the
                    // recalculation.
                    AddToValue(1, index);
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Adds to the current total instead of replacing it; a negative amount lowers the value
        /// while the peak stays where it was.
        /// </summary>
        public void AddToValue(double value, ZalriRex.Supervision.SupProduction index)

            {

            int posistion = (int)index;
            double ev = (double)_Values[posistion];
            double pv = (double)_PeakValues[posistion];

            _Values[posistion] = ev + value;
            // The peak is compared against the new total; adding 3 to 10 gives a value of 13
            // and a peak of 13, when 13 is above the old peak.
            if (pv < ev + value)
                _PeakValues[posistion] = ev + value;
            DoCalculations();


            }

        /// <summary>
        /// Same as the double version for TimeSpan slots: adding 30 seconds to 90 gives 120
        /// seconds, and the peak becomes 120 seconds if it was lower.
        /// </summary>
        public void AddToValue(TimeSpan value, ZalriRex.Supervision.SupProduction index)
            {
            int posistion = (int)index;
            TimeSpan ev = (TimeSpan)_Values[posistion];
            TimeSpan pv = (TimeSpan)_PeakValues[posistion];

            _Values[posistion] = ev + value;
            if (pv < ev + value)
                _PeakValues[posistion] = ev + value;
            DoCalculations();

            }

        /// <summary>
        /// Returns the current values by index. Doubles are scaled by 100000 and rounded to a whole
        /// number, so 12.5 becomes 1250000 and 0.333333 becomes 33333. TimeSpans become total
        /// milliseconds, so 1.5 seconds becomes 1500.
        /// </summary>
        public string[] GetDispatcherValues()
            {


            string[] dv = new string[_Length];
            for (int i = 0; i < _Length; i++)
                {
                switch ((typeof(Single) == _Values[i].GetType()) || (typeof(Double) == _Values[i].GetType()))
                    {
                    case true:
                        dv[i] = Convert.ToInt64((double)_Values[i] * 100000).ToString();
                        break;
                    default:
                        switch (typeof(System.TimeSpan) == _Values[i].GetType())
                            {
                            case true:
                                // TotalMilliseconds is a double printed with the current culture,
                                // so a fractional millisecond would show that culture's decimal
                                // separator.
                                dv[i] = ((TimeSpan)_Values[i]).TotalMilliseconds.ToString();
                                break;
                            default:
                                dv[i] = _Values[i].ToString();
                                break;
                            }
                        break;
                    }
                }

            return dv;
            }

        /// <summary>
        /// The names come from the same Enum.GetNames call that sized _Length, so every element of
        /// the array is filled.
        /// </summary>
        public string[] GetDispatcherFieldNames()
            {
            string[] dv = new string[_Length];
            int i = 0;

            foreach (string Name in Enum.GetNames(typeof(ZalriRex.Supervision.SupProduction)))
                {

                dv[i] = Name;
                i++;
                }

            return dv;
            }

        /// <summary>
        /// Formats the peaks with the same rules as GetDispatcherValues.
        /// </summary>
        public string[] GetPeakValues()
            {


            string[] dv = new string[_Length];
            for (int i = 0; i < _Length; i++)
                {
                switch ((typeof(Single) == _PeakValues[i].GetType()) || (typeof(Double) == _PeakValues[i].GetType()))
                    {
                    case true:
                        dv[i] = Convert.ToInt64((double)_PeakValues[i] * 100000).ToString();
                        break;
                    default:


                        switch (typeof(System.TimeSpan) == _PeakValues[i].GetType())
                            {
                            case true:
                                dv[i] = ((TimeSpan)_PeakValues[i]).TotalMilliseconds.ToString();
                                break;
                            default:
                                dv[i] = _PeakValues[i].ToString();
                                break;
                            }
                        break;
                    }
                }

            // Because the peaks restart from the current values, each call reports the highest
            // values since the previous call; a second call with no updates in between returns the
            // current values.
            _PeakValues = (object[])_Values.Clone();

            return dv;
            }

        /// <summary>
        /// Writes a derived slot directly, leaving its peak alone and not calling DoCalculations
        /// again. Derived peaks therefore change only when GetPeakValues copies the current values
        /// in.
        /// </summary>
        private void SetCalculatedValue(double value, ZalriRex.Supervision.SupProduction index)
            {
            _Values[(int)index] = value;
            }

        private void SetCalculatedValue(TimeSpan value, ZalriRex.Supervision.SupProduction index)
            {
            _Values[(int)index] = value;
            }




        /// <summary>
        /// The summed time slots are computed first because the averages further down read the
        /// cal_CommunicationAction and cal_WorkAction slots. Moving the averages above the sums
        /// would make them use results from the previous call.
        /// </summary>
        private void DoCalculations()
            {
            #region cal_ColmunicationActionTime
            // Communication time is online plus on-hold time, both for all actions and for the
            // argued, negative and positive splits.
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionTime),
            ZalriRex.Supervision.SupProduction.cal_CommunicationActionTime);
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionArgTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionArgTime),
            ZalriRex.Supervision.SupProduction.cal_CommunicationActionArgTime);
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionNegTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionNegTime),
            ZalriRex.Supervision.SupProduction.cal_CommunicationActionNegTime);
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionPosTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionPosTime),
            ZalriRex.Supervision.SupProduction.cal_CommunicationActionPosTime);
            #endregion
            #region WrkActionTime

            // Work time adds wrap-up to the same two parts, so 60 s online, 20 s on hold and 10 s
            // wrap-up give 90 s.
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.WrapUpActionTime),
              ZalriRex.Supervision.SupProduction.cal_WorkActionTime);
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionArgTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionArgTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.WrapUpActionArgTime),
              ZalriRex.Supervision.SupProduction.cal_WorkActionArgTime);
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionNegTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionNegTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.WrapUpActionNegTime),
              ZalriRex.Supervision.SupProduction.cal_WorkActionNegTime);
            this.SetCalculatedValue((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnlineActionPosTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.OnHoldActionPosTime) + (TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.WrapUpActionPosTime),
              ZalriRex.Supervision.SupProduction.cal_WorkActionPosTime);

            #endregion
            #region Quals
            // Each average is zero when its count is zero, so no division by zero happens.
            // Otherwise the total milliseconds are divided by the count and truncated to whole
            // milliseconds, so 90000 ms over 4 argued contacts gives 22500 ms.
            if ((double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount) == 0)
                {
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgArgComTime);
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgArgWorkTime);
                }
            else
                {
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_CommunicationActionArgTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount))),
                    ZalriRex.Supervision.SupProduction.cal_AvgArgComTime);
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_WorkActionArgTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount))),
                     ZalriRex.Supervision.SupProduction.cal_AvgArgWorkTime);

                }

            if ((double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount) == 0)
                {
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgPosComTime);
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgPosWorkTime);
                }
            else
                {
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_CommunicationActionPosTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount))),
                        ZalriRex.Supervision.SupProduction.cal_AvgPosComTime);
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_WorkActionPosTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount))),
                            ZalriRex.Supervision.SupProduction.cal_AvgPosWorkTime);

                }

            // Only a communication average is kept for all handled contacts; no work average is
            // computed for this count.
            if ((double)GetValue(ZalriRex.Supervision.SupProduction.AgentHandledCount) == 0)
                {
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgComTime);
                }
            else
                {
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_CommunicationActionTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.AgentHandledCount))),
                  ZalriRex.Supervision.SupProduction.cal_AvgComTime);

                }

            if ((double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount) == 0)
                {
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgNegComTime);
                this.SetCalculatedValue(new TimeSpan(0), ZalriRex.Supervision.SupProduction.cal_AvgNegWorkTime);
                }
            else
                {
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_CommunicationActionNegTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount))),
                        ZalriRex.Supervision.SupProduction.cal_AvgNegComTime);
                this.SetCalculatedValue(new TimeSpan(0, 0, 0, 0, (int)(((TimeSpan)GetValue(ZalriRex.Supervision.SupProduction.cal_WorkActionNegTime)).TotalMilliseconds / (double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount))),
                        ZalriRex.Supervision.SupProduction.cal_AvgNegWorkTime);

                }

            // These ratios are percentages of the qualified count: 3 positive out of 12 qualified
            // gives 25.0.
            if ((double)GetValue(ZalriRex.Supervision.SupProduction.QualifiedCount) == 0)
                {
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioPos_TotQual);
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioNeg_TotQual);
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioArg_TotQual);

                }
            else
                {
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount)
                    / (double)GetValue(ZalriRex.Supervision.SupProduction.QualifiedCount) * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RatioPos_TotQual);
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount)
                    / (double)GetValue(ZalriRex.Supervision.SupProduction.QualifiedCount) * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RatioNeg_TotQual);
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount)
                    / (double)GetValue(ZalriRex.Supervision.SupProduction.QualifiedCount) * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RatioArg_TotQual);
                }

            // The contact total is not-qualified plus qualified. With 8 and 12 the total is 20, so
            // 12 qualified gives 60.0.
            double contactCount = (double)GetValue(ZalriRex.Supervision.SupProduction.NotQualifiedCount) + (double)GetValue(ZalriRex.Supervision.SupProduction.QualifiedCount);

            if (contactCount == 0)
                {
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioTotQual_Tot);
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioArg_Tot);
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioPos_Tot);
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RatioNeg_Tot);

                }
            else
                {
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.QualifiedCount)
                    / contactCount
                    * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RatioTotQual_Tot);
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount)
                   / contactCount
                   * 100.0d
                   , ZalriRex.Supervision.SupProduction.cal_RatioArg_Tot);
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount)
                    / contactCount
                    * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RatioPos_Tot);
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount)
                    / contactCount
                    * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RatioNeg_Tot);
                }


            // Positive and negative counts become percentages of the argued count: 2 positive out
            // of 5 argued gives 40.0.
            if ((double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount) == 0)
                {
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RationPos_Arg);
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_RationNeg_Arg);


                }
            else
                {
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount)
                    / (double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount) * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RationPos_Arg);
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount)
                    / (double)GetValue(ZalriRex.Supervision.SupProduction.ArguedCount) * 100.0d
                    , ZalriRex.Supervision.SupProduction.cal_RationNeg_Arg);

                }

            // Unlike the ratios, this is a plain mean with no percentage factor: a positive sum of
            // 150 over 3 positive contacts gives 50.
            if ((double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount) == 0)
                {
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_AvgPosValue);


                }
            else
                {
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.PositiveSum)
                / (double)GetValue(ZalriRex.Supervision.SupProduction.PositiveCount)
                    , ZalriRex.Supervision.SupProduction.cal_AvgPosValue);


                }

            // The negative mean follows the same rule and is zero while no negatives have been
            // counted.
            if ((double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount) == 0)
                {
                this.SetCalculatedValue(0.0d, ZalriRex.Supervision.SupProduction.cal_AvgNegValue);


                }
            else
                {
                this.SetCalculatedValue((double)GetValue(ZalriRex.Supervision.SupProduction.NegativeSum)
                / (double)GetValue(ZalriRex.Supervision.SupProduction.NegativeCount)
                    , ZalriRex.Supervision.SupProduction.cal_AvgNegValue);


                }


            #endregion
            }
        }



    }
