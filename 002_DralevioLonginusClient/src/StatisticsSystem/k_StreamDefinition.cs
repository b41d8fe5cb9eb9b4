/*
 * Mutable holder of a statistics stream's index, name and value type, as used by the statistics
 * manager's definition methods.
 */
using System;
using Dralevio.Longinus.Common;

namespace Dralevio.Longinus.Client.StatisticsSystem
{
    public class k_StreamDefinition : IStreamDefinition
    {
        private long _IdxId = 0;
        private string _StreamName = null;
        private e_StatisticsValueType _StreamValueType = e_StatisticsValueType.Int32;
        /// <summary>
        /// Value type defaults to Int32, Idx to 0 and Name to null.
        /// </summary>
        public k_StreamDefinition () { ValueType = e_StatisticsValueType.Int32; }
        /// <summary>
        /// Used by IStatisticsManagerExt when it adds a missing stream; Idx stays 0.
        /// </summary>
        public k_StreamDefinition (string as_Name, e_StatisticsValueType ae_ValueType) { Name = as_Name; ValueType = ae_ValueType; }
        public k_StreamDefinition (long al_Idx, string as_Name, e_StatisticsValueType ae_ValueType) { Idx = al_Idx; Name = as_Name; ValueType = ae_ValueType; }
        public long Idx { get { return _IdxId; } set { _IdxId = value; } }
        public string Name { get { return _StreamName; } set { _StreamName = value; } }
        public e_StatisticsValueType ValueType { get { return _StreamValueType; } set { _StreamValueType = value; } }
    }
}
