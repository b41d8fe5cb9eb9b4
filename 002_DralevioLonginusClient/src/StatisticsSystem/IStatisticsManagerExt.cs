/*
 * Extension methods on IStatisticsManager that wrap one timestamped value, or matching sequences
 * of timestamps and values, in k_StatisticsSample<T> objects and hand them to the manager's
 * AddData. The AddDataNDefinition variants try AddData first and treat an
 * ArgumentOutOfRangeException as a missing stream. They then add a k_StreamDefinition whose value
 * type comes from T and retry once. Only bool, int, long, double and float map to a value type;
 * any other T makes that mapping throw ArgumentException. UpdateDefinition replaces a definition
 * by removing it by name and adding it again.
 */
using System;
using System.Collections.Generic;
using Dralevio.Longinus.Common;

namespace Dralevio.Longinus.Client.StatisticsSystem
{
    public static class IStatisticsManagerExt
    {
        /// <summary>
        /// Lookup table from CLR type to value type, searched linearly by _MapTypeToValueType.
        /// </summary>
        private static readonly List<KeyValuePair<Type, e_StatisticsValueType>> _StaticValueTypeMap = new List<KeyValuePair<Type, e_StatisticsValueType>> (10) {
            new KeyValuePair <Type,e_StatisticsValueType> (typeof (bool),e_StatisticsValueType.Bool),
            new KeyValuePair <Type,e_StatisticsValueType> (typeof (int),e_StatisticsValueType.Int32),
            new KeyValuePair <Type,e_StatisticsValueType> (typeof (long),e_StatisticsValueType.Int64),
            new KeyValuePair <Type,e_StatisticsValueType> (typeof (double),e_StatisticsValueType.Float64),
            new KeyValuePair <Type,e_StatisticsValueType> (typeof (float),e_StatisticsValueType.Float32) };
        /// <summary>
        /// Reverse of the table above; any value type not listed falls through to typeof(object).
        /// </summary>
        private static Type _MapValueTypeToType (e_StatisticsValueType ae_ValueType)
        {
            switch (ae_ValueType)
            {
                case e_StatisticsValueType.Int32:
                    return typeof (int);
                case e_StatisticsValueType.Int64:
                    return typeof (long);
                case e_StatisticsValueType.Float32:
                    return typeof (float);
                case e_StatisticsValueType.Float64:
                    return typeof (double);
                case e_StatisticsValueType.Bool:
                    return typeof (bool);
            }

            return typeof (object);
        }

        private static e_StatisticsValueType _MapTypeToValueType (Type akt_Type)
        {
            // List.Find returns a default pair, whose Key is null, when nothing matches; the check
            // below turns that into an ArgumentException, e.g. for typeof(decimal).
            KeyValuePair<Type, e_StatisticsValueType> l_k_Result = _StaticValueTypeMap.Find (delegate (KeyValuePair<Type, e_StatisticsValueType> ak_KeyValuePair)
            {
                return ak_KeyValuePair.Key == akt_Type;
            });
            if (l_k_Result.Key == null)
                throw new ArgumentException ("Unable to map type " + akt_Type + " to statistics value type");

            return l_k_Result.Value;
        }

        public static void UpdateDefinition (this IStatisticsManager ak_StatisticsManager, IStreamDefinition ak_StreamDefinition)
        {
            // The bool returned by the remove is ignored, so the add runs whether or not a
            // definition of that name existed.
            ak_StatisticsManager.RemoveDefiniton (ak_StreamDefinition.Name);
            ak_StatisticsManager.AddDefinition (ak_StreamDefinition);
        }
        public static void AddDataNDefinition<T> (this IStatisticsManager ak_StatisticsManager, string as_StreamName, IEnumerable<IStatisticsSample<T>> ak_Samples)
        {
            // If the retried AddData throws again, or AddDefinition throws, the exception
            // propagates to the caller.
            try { ak_StatisticsManager.AddData<T> (as_StreamName, ak_Samples); }catch (ArgumentOutOfRangeException) {
                ak_StatisticsManager.AddDefinition (new k_StreamDefinition (as_StreamName, _MapTypeToValueType (typeof (T))));
                ak_StatisticsManager.AddData<T> (as_StreamName, ak_Samples);
            }
        }
        /// <summary>
        /// Wraps a single value in a sample and uses the manager's single-sample overload.
        /// </summary>
        public static void AddData<T> (this IStatisticsManager ak_StatisticsManager, string as_StreamName, DateTime ar_UtcTimeStamp, T ak_Value)
        {
            ak_StatisticsManager.AddData<T> (as_StreamName, new k_StatisticsSample<T> (ar_UtcTimeStamp,ak_Value));
        }
        public static void AddDataNDefinition<T> (this IStatisticsManager ak_StatisticsManager, string as_StreamName, DateTime ar_UtcTimeStamp, T ak_Value)
        {
            // Same try, define, retry pattern as the overload taking samples.
            try { AddData<T> (ak_StatisticsManager, as_StreamName, ar_UtcTimeStamp, ak_Value); } catch (ArgumentOutOfRangeException) {
                ak_StatisticsManager.AddDefinition (new k_StreamDefinition (as_StreamName, _MapTypeToValueType (typeof (T))));
                AddData<T> (ak_StatisticsManager, as_StreamName, ar_UtcTimeStamp, ak_Value);
            }
        }
        /// <summary>
        /// Pairs timestamps and values by position and stops at the end of the shorter sequence: 3
        /// timestamps and 2 values give 2 samples. If either sequence is empty, an empty list is
        /// still passed to AddData.
        /// </summary>
        public static void AddData<T> (this IStatisticsManager ak_StatisticsManager, string as_StreamName,IEnumerable<DateTime>ak_UtcTimeStamps ,IEnumerable<T> ak_Values)
        {
            List<IStatisticsSample<T>> l_List = new List<IStatisticsSample<T>> ();
            using (IEnumerator<T> l_ItValues = ak_Values.GetEnumerator ()) {
                using (IEnumerator<DateTime> l_ItTimeStamps = ak_UtcTimeStamps.GetEnumerator ()) {
                    while (l_ItTimeStamps.MoveNext ()) {
                        // fetch time stamp
                        DateTime l_TimeStamp = l_ItTimeStamps.Current;
                        // fetch value
                        if (l_ItValues.MoveNext ()) { l_List.Add (new k_StatisticsSample<T> (l_TimeStamp, l_ItValues.Current)); } else
                            break;
                    }
                }
            }

            ak_StatisticsManager.AddData<T> (as_StreamName, l_List);
        }
        public static void AddDataNDefinition<T> (this IStatisticsManager ak_StatisticsManager, string as_StreamName, IEnumerable<DateTime> ak_UtcTimeStamps, IEnumerable<T> ak_Values)
        {
            // The retry enumerates both sequences a second time, so a sequence that can be read
            // only once yields no samples on the retry.
            try { AddData<T> (ak_StatisticsManager, as_StreamName, ak_UtcTimeStamps, ak_Values); } catch (ArgumentOutOfRangeException) {
                ak_StatisticsManager.AddDefinition (new k_StreamDefinition (as_StreamName, _MapTypeToValueType (typeof (T))));
                AddData<T> (ak_StatisticsManager, as_StreamName, ak_UtcTimeStamps, ak_Values);
            }
        }

    }
}
