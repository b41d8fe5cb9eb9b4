/*
 * Keeps statistics streams by name: definitions are added, checked, listed and removed by stream
 * name, and samples of any value type go into a stream singly or as a batch. Data is cleared for
 * all streams or one, with or without a time stamp, and SampleAdded passes the manager itself.
 */
using System;
using System.Collections.Generic;

namespace Dralevio.Longinus.Common
{
	public interface IStatisticsManager
	{
		event Action<IStatisticsManager> SampleAdded;

		void AddData<T>(string as_StreamName, IStatisticsSample<T> ak_Sample);
		void AddData<T>(string as_StreamName, IEnumerable<IStatisticsSample<T>> ak_Samples);
		void AddDefinition(IStreamDefinition ak_StreamDefinition);
		void ClearData();
		void ClearData(DateTime ar_TimeStamp);
		void ClearData(string as_StreamName);
		void ClearData(string as_StreamName, DateTime ar_TimeStamp);
		bool ContainsDefinition(string as_StreamName);
		IEnumerable<IStreamData> GetData();
		IStreamData GetData(string as_StreamName);
		IEnumerable<IStreamDefinition> GetDefinitions();
		bool RemoveDefiniton(string as_StreamName);
	}
}
