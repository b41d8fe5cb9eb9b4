/*
 * Implements IStatisticsManager by forwarding every call, including event subscription, to Inner,
 * the manager supplied through ServiceProxyBase. Return values and exceptions come straight from
 * that inner manager, with no extra logic of its own.
 */
using System;
using System.Collections.Generic;
using Dralevio.Common.Components;
using Dralevio.Longinus.Common;

namespace Dralevio.Longinus.Client.StatisticsSystem
{
    public class StatisticsManagerProxy : ServiceProxyBase<IStatisticsManager>, IStatisticsManager
    {

        /// <summary>
        /// The service locator goes to the base class, which supplies Inner.
        /// </summary>
        public StatisticsManagerProxy (IServiceLocator svLocator) : base (svLocator) { }

        /// <summary>
        /// Handlers are attached to and removed from the inner manager's event, not stored on the
        /// proxy, so removal must go through the same Inner.
        /// </summary>
        public event Action<IStatisticsManager> SampleAdded
        {
            add { Inner.SampleAdded += value; }
            remove { Inner.SampleAdded -= value; }
        }

        /// <summary>
        /// Single-sample and sample-sequence overloads are both passed through unchanged.
        /// </summary>
        public void AddData<T> (string as_StreamName, IStatisticsSample<T> ak_Sample)
        {
            Inner.AddData<T> (as_StreamName,ak_Sample);
        }

        public void AddData<T> (string as_StreamName, IEnumerable<IStatisticsSample<T>> ak_Samples)
        {
            Inner.AddData<T> (as_StreamName,ak_Samples);
        }

        public void AddDefinition (IStreamDefinition ak_StreamDefinition)
        {
            Inner.AddDefinition (ak_StreamDefinition);
        }

        /// <summary>
        /// The four ClearData overloads forward the matching overload with their arguments
        /// unchanged.
        /// </summary>
        public void ClearData ()
        {
            Inner.ClearData ();
        }

        public void ClearData (DateTime ar_TimeStamp)
        {
            Inner.ClearData (ar_TimeStamp);
        }

        public void ClearData (string as_StreamName)
        {
            Inner.ClearData (as_StreamName);
        }

        public void ClearData (string as_StreamName, DateTime ar_TimeStamp)
        {
            Inner.ClearData (as_StreamName,ar_TimeStamp);
        }

        public bool ContainsDefinition (string as_StreamName)
        {
            return Inner.ContainsDefinition (as_StreamName);
        }

        public IEnumerable<IStreamData> GetData ()
        {
            return Inner.GetData ();
        }

        public IStreamData GetData (string as_StreamName)
        {
            return Inner.GetData (as_StreamName);
        }

        public IEnumerable<IStreamDefinition> GetDefinitions ()
        {
            return Inner.GetDefinitions ();
        }

        public bool RemoveDefiniton (string as_StreamName)
        {
            return Inner.RemoveDefiniton (as_StreamName);
        }
    }
}
