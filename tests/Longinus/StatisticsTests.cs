/*
 * Tests the statistics helpers that sit on top of IStatisticsManager. These cover replacing a
 * stream definition, adding data that defines a missing stream with a value type chosen from the
 * sample type, and pairing timestamp and value arrays. They also cover a proxy that forwards to a
 * manager found through a service locator. An in-memory fake manager records definitions and
 * samples, so each helper's effect can be checked directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dralevio.Common.Components;
using Dralevio.Longinus.Client.StatisticsSystem;
using Dralevio.Longinus.Common;
using Xunit;

namespace Dralevio.Tests.Longinus
{
	public class StatisticsTests
	{
		/// <summary>
		/// Keeps definitions and samples; adding data to an undefined stream throws ArgumentOutOfRangeException.
		/// </summary>
		private class k_FakeManager : IStatisticsManager
		{
			/// <summary>
			/// Keyed by stream name. Add throws on a duplicate name, so a helper that redefines a
			/// stream must remove the old entry first.
			/// </summary>
			public readonly Dictionary<string, IStreamDefinition> Definitions = new Dictionary<string, IStreamDefinition>();
			/// <summary>
			/// Holds samples of any value type; the tests cast them back.
			/// </summary>
			public readonly List<object> Samples = new List<object>();
			public event Action<IStatisticsManager> SampleAdded;

			public void AddData<T>(string as_StreamName, IStatisticsSample<T> ak_Sample) => AddData(as_StreamName, new[] { ak_Sample });
			public void AddData<T>(string as_StreamName, IEnumerable<IStatisticsSample<T>> ak_Samples)
			{
				if (!Definitions.ContainsKey(as_StreamName))
					throw new ArgumentOutOfRangeException(nameof(as_StreamName));
				Samples.AddRange(ak_Samples);
				// Raised after the samples are stored, with this manager as the argument.
				SampleAdded?.Invoke(this);
			}
			public void AddDefinition(IStreamDefinition ak_Definition) => Definitions.Add(ak_Definition.Name, ak_Definition);
			public bool RemoveDefiniton(string as_StreamName) => Definitions.Remove(as_StreamName);
			public bool ContainsDefinition(string as_StreamName) => Definitions.ContainsKey(as_StreamName);
			public IEnumerable<IStreamDefinition> GetDefinitions() => Definitions.Values;
			/// <summary>
			/// The clearing and reading members throw, so the helpers under test must not call
			/// them.
			/// </summary>
			public void ClearData() => throw new NotSupportedException();
			public void ClearData(DateTime ar_TimeStamp) => throw new NotSupportedException();
			public void ClearData(string as_StreamName) => throw new NotSupportedException();
			public void ClearData(string as_StreamName, DateTime ar_TimeStamp) => throw new NotSupportedException();
			public IEnumerable<IStreamData> GetData() => throw new NotSupportedException();
			public IStreamData GetData(string as_StreamName) => throw new NotSupportedException();
		}

		private class k_FakeLocator : IServiceLocator
		{
			public object Service;
			/// <summary>
			/// Casts whatever Service holds. A service of the wrong type gives
			/// InvalidCastException.
			/// </summary>
			public T GetService<T>() => (T)Service;
		}

		/// <summary>
		/// A fixed UTC instant keeps timestamps comparable between calls.
		/// </summary>
		private static readonly DateTime mr_Now = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);

		[Fact]
		public void UpdateDefinitionReplacesStream()
		{
			var lk_Manager = new k_FakeManager();
			lk_Manager.AddDefinition(new k_StreamDefinition("s", e_StatisticsValueType.Int32));
			// Because the fake uses Dictionary.Add, this passes only if the helper removes the
			// Int32 definition before adding the Float64 one.
			lk_Manager.UpdateDefinition(new k_StreamDefinition("s", e_StatisticsValueType.Float64));
			Assert.Equal(e_StatisticsValueType.Float64, lk_Manager.Definitions["s"].ValueType);
		}

		[Theory]
		[InlineData(0, e_StatisticsValueType.Int32)]
		[InlineData(1, e_StatisticsValueType.Float64)]
		[InlineData(2, e_StatisticsValueType.Bool)]
		public void AddDataNDefinitionDefinesMissingStreamOfMappedType(int ai_Overload, e_StatisticsValueType ae_Expected)
		{
			var lk_Manager = new k_FakeManager();
			// Each case defines stream "s" from the value type: int gives Int32, double samples
			// give Float64, and bool values with timestamps give Bool. Each case adds exactly one
			// sample.
			if (ai_Overload == 0)
				lk_Manager.AddDataNDefinition("s", mr_Now, 5);
			else if (ai_Overload == 1)
				lk_Manager.AddDataNDefinition("s", new[] { new k_StatisticsSample<double>(mr_Now, 1.5) });
			else
				lk_Manager.AddDataNDefinition("s", new[] { mr_Now }, new[] { true });
			Assert.Equal(ae_Expected, lk_Manager.Definitions["s"].ValueType);
			Assert.Single(lk_Manager.Samples);
		}

		[Fact]
		public void AddDataNDefinitionRejectsUnmappableType()
		{
			var lk_Manager = new k_FakeManager();
			// A string value has no stream type, so the helper throws before defining anything.
			Assert.Throws<ArgumentException>(() => lk_Manager.AddDataNDefinition("s", mr_Now, "text"));
			Assert.Empty(lk_Manager.Definitions);
		}

		[Fact]
		public void AddDataPairsTimeStampsWithValuesUntilOneRunsOut()
		{
			var lk_Manager = new k_FakeManager();
			lk_Manager.AddDefinition(new k_StreamDefinition("s", e_StatisticsValueType.Int64));
			// There are three timestamps but only two values. Pairing stops when the values run
			// out, giving two samples.
			lk_Manager.AddData("s", new[] { mr_Now, mr_Now.AddSeconds(1), mr_Now.AddSeconds(2) }, new[] { 10L, 20L });
			var lk_Samples = lk_Manager.Samples.Cast<IStatisticsSample<long>>().ToList();
			Assert.Equal(new[] { 10L, 20L }, lk_Samples.Select(lk_Sample => lk_Sample.Value));
			// The second sample takes the second timestamp, one second after the first.
			Assert.Equal(mr_Now.AddSeconds(1), lk_Samples[1].UtcTimeStamp);
		}

		[Fact]
		public void ProxyForwardsToManagerFromLocator()
		{
			var lk_Manager = new k_FakeManager();
			// The proxy resolves the fake manager through the locator.
			var lk_Proxy = new StatisticsManagerProxy(new k_FakeLocator { Service = lk_Manager });
			IStatisticsManager lk_Notified = null;
			lk_Proxy.SampleAdded += ak_Manager => lk_Notified = ak_Manager;
			lk_Proxy.AddDataNDefinition("s", mr_Now, 3L);
			// The event carries the manager that raised it, not the proxy.
			Assert.Same(lk_Manager, lk_Notified);
			Assert.True(lk_Proxy.ContainsDefinition("s"));
			// A long value maps to Int64.
			Assert.Equal(e_StatisticsValueType.Int64, lk_Proxy.GetDefinitions().Single().ValueType);
		}
	}
}
