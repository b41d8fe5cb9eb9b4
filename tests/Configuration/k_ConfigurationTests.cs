/*
 * Tests the attribute-driven configuration: classes marked ConfigurationElement, with
 * ConfigurationProperty, list and dictionary attributes on their properties, are filled from XML
 * files read by k_XmlElementReader instances registered in a k_ConfigurationSource, and written
 * out through k_XmlElementWriter. Xml writes each body into its own file under a Configuration
 * root, and Config registers readers as required with priorities rising in argument order. The
 * tests check typed filling and validation, lists and dictionaries, merging by priority, Read and
 * Reload against removed readers, optional readers that fail to open, and a write and read round
 * trip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Dralevio.Configuration;
using Dralevio.Configuration.ReaderWriter;
using Dralevio.Configuration.TypeConverters;
using Xunit;

namespace Dralevio.Tests.Configuration
{
	public enum e_Color { Red, Green, Blue }

	[ConfigurationElement]
	public class k_Endpoint
	{
		[ConfigurationProperty("Address")] public string Address { get; set; }
		[ConfigurationProperty("Port")] public int Port { get; set; }
	}

	[ConfigurationElement]
	public class k_Server
	{
		[ConfigurationProperty("Host", IsRequired = true)] public string Host { get; set; }
		/// <summary>
		/// Port takes 80 when the attribute is absent, and the IntegerValidator range makes
		/// Port='0' a configuration error, as the invalid-element theory checks.
		/// </summary>
		[ConfigurationProperty("Port", DefaultValue = 80), System.Configuration.IntegerValidator(MinValue = 1, MaxValue = 65535)]
		public int Port { get; set; }
		[ConfigurationProperty("Color")] public e_Color Color { get; set; }
		/// <summary>
		/// Colors comes from one comma-separated attribute: Colors='Red,Blue' gives { Red, Blue }.
		/// </summary>
		[ConfigurationProperty("Colors"), TypeConverter(typeof(k_EnumArrayConverter<e_Color>))] public e_Color[] Colors { get; set; }
		/// <summary>
		/// Timeout stays null when no reader sets it, which the reload test relies on after the
		/// reader that gave 7 is removed.
		/// </summary>
		[ConfigurationProperty("Timeout"), TypeConverter(typeof(k_NullableConverter<int>))] public int? Timeout { get; set; }
		/// <summary>
		/// Backup is read from a child element, not an attribute, and can also be fetched on its
		/// own by the path Server/Backup.
		/// </summary>
		[ConfigurationProperty("Backup")] public k_Endpoint Backup { get; set; }
	}

	[ConfigurationElement]
	public class k_Lists
	{
		/// <summary>
		/// Each list property is a wrapper element with one child per item, named by
		/// ConfigurationList:
		/// &lt;Ports&gt;&lt;Port&gt;1&lt;/Port&gt;&lt;Port&gt;2&lt;/Port&gt;&lt;/Ports&gt; gives
		/// [1, 2], and the same works for an array such as Names.
		/// </summary>
		[ConfigurationProperty("Ports"), ConfigurationList("Port")] public List<int> Ports { get; set; }
		[ConfigurationProperty("Names"), ConfigurationList("Name")] public string[] Names { get; set; }
		[ConfigurationProperty("Servers"), ConfigurationList("Server")] public List<k_Endpoint> Servers { get; set; }
		/// <summary>
		/// Each Limit entry carries its key and value in the attributes Key and Value: &lt;Limit
		/// Key='a' Value='1'/&gt; adds a → 1.
		/// </summary>
		[ConfigurationProperty("Limits"), ConfigurationDictionary("Limit", "Key", "Value")] public Dictionary<string, int> Limits { get; set; }
		// No value name: the value element's own values sit inline in each entry.
		[ConfigurationProperty("Hosts"), ConfigurationDictionary("Host", "Name")] public Dictionary<string, k_Endpoint> Hosts { get; set; }
	}

	public class k_ConfigurationTests : IDisposable
	{
		private const string ms_ServerXml =
			"<Server Host='main' Color='Green' Colors='Red,Blue' Timeout='5'><Backup Address='b' Port='2'/></Server>";
		/// <summary>
		/// xUnit makes one instance per test and disposes it afterwards, so every test gets its own
		/// random directory and Dispose removes all files written into it.
		/// </summary>
		private readonly string ms_Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public void Dispose()
		{
			Directory.Delete(ms_Dir, true);
		}

		private string Xml(string as_Body)
		{
			// A new random name for each call lets one test hold several files side by side, such
			// as a high and a low reader.
			string ls_Path = Path.Combine(ms_Dir, Path.GetRandomFileName());
			File.WriteAllText(ls_Path, "<?xml version='1.0'?>\n<Configuration>\n" + as_Body + "\n</Configuration>");
			return ls_Path;
		}

		private static k_Configuration Config(params k_XmlElementReader[] ak_Readers)
		{
			k_ConfigurationSource lk_Source = new k_ConfigurationSource();
			// The priority is the argument position, so a later reader outranks an earlier one;
			// every reader is added as required.
			for (int li_Priority = 0; li_Priority < ak_Readers.Length; li_Priority++)
				lk_Source.AddReader(ak_Readers[li_Priority], true, li_Priority);
			return new k_Configuration { Source = lk_Source };
		}

		private static void AssertServer(k_Server ak_Server)
		{
			Assert.Equal("main", ak_Server.Host);
			// ms_ServerXml has no Port attribute, so this 80 can only come from DefaultValue.
			Assert.Equal(80, ak_Server.Port);
			Assert.Equal(e_Color.Green, ak_Server.Color);
			Assert.Equal(new[] { e_Color.Red, e_Color.Blue }, ak_Server.Colors);
			Assert.Equal(5, ak_Server.Timeout);
			Assert.Equal("b", ak_Server.Backup.Address);
			Assert.Equal(2, ak_Server.Backup.Port);
		}

		private static void AssertLists(k_Lists ak_Lists)
		{
			Assert.Equal(new[] { 1, 2 }, ak_Lists.Ports);
			Assert.Equal(new[] { "a", "b" }, ak_Lists.Names);
			Assert.Equal(new[] { "x", "y" }, ak_Lists.Servers.ConvertAll(lk_E => lk_E.Address));
			Assert.Equal(new Dictionary<string, int> { { "a", 1 }, { "b", 2 } }, ak_Lists.Limits);
			Assert.Equal(3, ak_Lists.Hosts["h"].Port);
		}

		[Fact]
		public void GetElement_FillsTypedElement()
		{
			k_Configuration lk_Config = Config(new k_XmlElementReader(Xml(ms_ServerXml)));
			k_Server lk_Server = lk_Config.GetElement<k_Server>("Server");
			AssertServer(lk_Server);
			// Assert.Same shows that the Backup filled into Server is the same object returned for
			// the path Server/Backup, not a second copy.
			Assert.Same(lk_Server.Backup, lk_Config.GetElement<k_Endpoint>("Server/Backup"));
			// Redeclaring a member under this configuration's element leaves other configurations of its type alone.
			lk_Config.AddElementDeclaration("Server/Backup", typeof(k_Server));
			AssertServer(Config(new k_XmlElementReader(Xml(ms_ServerXml))).GetElement<k_Server>("Server"));
		}

		[Theory]
		[InlineData("<Server Port='1'/>")]                // required Host missing
		[InlineData("<Server Host='a' Port='0'/>")]       // IntegerValidator out of range
		[InlineData("<Server Host='a' Color='Pink'/>")]   // no such enum name
		public void GetElement_InvalidElement_Throws(string as_Body)
		{
			Assert.Throws<k_ConfigurationErrorsException>(() => Config(new k_XmlElementReader(Xml(as_Body))).GetElement<k_Server>("Server"));
		}

		[Fact]
		public void GetElement_FillsListsArraysAndDictionaries()
		{
			k_Configuration lk_Config = Config(new k_XmlElementReader(Xml(
				"<Lists><Ports><Port>1</Port><Port>2</Port></Ports><Names><Name>a</Name><Name>b</Name></Names>" +
				"<Servers><Server Address='x' Port='1'/><Server Address='y' Port='2'/></Servers>" +
				"<Limits><Limit Key='a' Value='1'/><Limit Key='b' Value='2'/></Limits>" +
				"<Hosts><Host Name='h' Address='z' Port='3'/></Hosts></Lists>")));
			// The Host entry gives key h and an endpoint with Port 3, taken from the attributes
			// beside Name.
			AssertLists(lk_Config.GetElement<k_Lists>("Lists"));
		}

		[Fact]
		public void Read_ReadsEveryDeclaredElementHigherPriorityLast()
		{
			k_ConfigurationSource lk_Source = new k_ConfigurationSource();
			k_Configuration lk_Config = new k_Configuration { Source = lk_Source };
			k_XmlElementReader lk_High = new k_XmlElementReader(Xml("<Server Host='high'/>"));
			// The unknown self-closing last child of Server is skipped without ending the reading early.
			k_XmlElementReader lk_Low = new k_XmlElementReader(Xml("<Server Host='low'><Note/></Server><Endpoint Address='a' Port='3'/>"));
			// High is added first but with priority 2 against 1, so the priority decides, not the
			// order of adding: Host comes out high.
			lk_Source.AddReader(lk_High, true, 2);
			lk_Source.AddReader(lk_Low, true, 1);
			// Endpoint exists only in the low reader and still comes through, so Read takes every
			// declared element from all readers.
			lk_Config.AddElementDeclaration("Server", typeof(k_Server));
			lk_Config.AddElementDeclaration("Endpoint", typeof(k_Endpoint));
			lk_Config.Read();
			lk_Source.RemoveReader(lk_High);
			lk_Source.RemoveReader(lk_Low);
			// With no readers left, GetElement returns what Read stored.
			Assert.Equal("high", lk_Config.GetElement<k_Server>("Server").Host);
			Assert.Equal("a", lk_Config.GetElement<k_Endpoint>("Endpoint").Address);
		}

		[Fact]
		public void GetElement_MergesByPriority_ReloadDropsValuesOfRemovedReader()
		{
			k_XmlElementReader lk_Low = new k_XmlElementReader(Xml("<Server Host='low' Port='1' Timeout='7'/>"));
			k_Configuration lk_Config = Config(lk_Low, new k_XmlElementReader(Xml("<Server Host='high'/>")));
			k_Server lk_Server = lk_Config.GetElement<k_Server>("Server");
			// Merging works per property: the high file sets only Host, so Port 1 and Timeout 7
			// still come from the low reader.
			Assert.Equal(("high", 1, (int?)7), (lk_Server.Host, lk_Server.Port, lk_Server.Timeout));

			((k_ConfigurationSource)lk_Config.Source).RemoveReader(lk_Low);
			// Removing a reader alone changes nothing; GetElement still gives 7 until Reload.
			Assert.Equal(7, lk_Config.GetElement<k_Server>("Server").Timeout);
			lk_Config.Reload();
			lk_Server = lk_Config.GetElement<k_Server>("Server");
			Assert.Equal("high", lk_Server.Host);
			// After Reload only the high reader is left, so Timeout, which only the removed reader
			// set, is back to null.
			Assert.Null(lk_Server.Timeout);
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void GetElement_ReaderFailingToOpen_FailsOnlyWhenRequired(bool ab_Required)
		{
			k_Configuration lk_Config = Config(new k_XmlElementReader(Xml("<Server Host='a'/>")));
			((k_ConfigurationSource)lk_Config.Source).AddReader(new k_XmlElementReader(Path.Combine(ms_Dir, "missing.xml")), ab_Required, 5);
			if (ab_Required)
				Assert.Throws<FileNotFoundException>(() => lk_Config.GetElement<k_Server>("Server"));
			else
				Assert.Equal("a", lk_Config.GetElement<k_Server>("Server").Host);
		}

		[Fact]
		public void Write_ProducesXmlThatReadsBackToSameValues()
		{
			string ls_File = Path.Combine(ms_Dir, "out.xml");
			k_ConfigurationSource lk_Source = new k_ConfigurationSource();
			lk_Source.SetWriter(new k_XmlElementWriter(ls_File));
			k_Configuration lk_Config = new k_Configuration { Source = lk_Source };
			lk_Config.AddElement("Server", new k_Server { Host = "replaced" });
			// SetElement after AddElement on the same name must replace the object, since the
			// written file has to read back as main, not replaced.
			lk_Config.SetElement("Server", new k_Server
			{
				Host = "main", Port = 80, Color = e_Color.Green, Colors = new[] { e_Color.Red, e_Color.Blue }, Timeout = 5,
				Backup = new k_Endpoint { Address = "b", Port = 2 }
			});
			lk_Config.AddElement("Lists", new k_Lists
			{
				Ports = new List<int> { 1, 2 }, Names = new[] { "a", "b" },
				Servers = new List<k_Endpoint> { new k_Endpoint { Address = "x" }, new k_Endpoint { Address = "y" } },
				Limits = new Dictionary<string, int> { { "a", 1 }, { "b", 2 } },
				Hosts = new Dictionary<string, k_Endpoint> { { "h", new k_Endpoint { Address = "z", Port = 3 } } }
			});
			lk_Config.Write();

			// A fresh configuration with only a reader on the written file proves that the values
			// survive Write and a new read.
			k_Configuration lk_Read = Config(new k_XmlElementReader(ls_File));
			AssertServer(lk_Read.GetElement<k_Server>("Server"));
			AssertLists(lk_Read.GetElement<k_Lists>("Lists"));
		}
	}
}
