/*
 * Wraps a Json.NET JsonSerializer as an ITextSerializer that writes to a TextWriter and reads from
 * a TextReader. Json.NET's JsonSerializationException is rethrown as SerializationException. Two
 * shared instances, one with plain and one with camel-case property names, are created on first
 * request by the factory methods. Both go through the contract-resolver constructor, which fixes
 * the remaining settings and chains to the constructor that takes a ready serializer.
 */
using Microsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Serialization;

namespace SiteRemoteNG.Framework.Serialization
{
    public class JsonTextSerializer : ITextSerializer
    {
        private readonly JsonSerializer serializer;

        /// <summary>
        /// Created on the first CreateDefault call and reused afterwards; CamelCase works the same
        /// way through CreateCamelCase.
        /// </summary>
        static JsonTextSerializer Default;

        static JsonTextSerializer CamelCase;

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Factory")]
        public static JsonTextSerializer CreateDefault()
        {
            if (Default == null)
            {
                Default = new JsonTextSerializer(new DefaultContractResolver());
            }

            return Default;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Factory")]
        public static JsonTextSerializer CreateCamelCase()
        {
            if (CamelCase == null)
            {
                CamelCase = new JsonTextSerializer(new CamelCasePropertyNamesContractResolver());
            }

            return CamelCase;
        }

        /// <summary>
        /// Enums are written as strings, and type names are never embedded, so the assembly format
        /// setting has no effect on output. Null and default-valued members are left out on write,
        /// and members missing from the JSON get their DefaultValueAttribute value on read.
        /// </summary>
        public JsonTextSerializer(IContractResolver contractResolver)
            : this(JsonSerializer.Create(new JsonSerializerSettings()
            {
                ContractResolver = contractResolver,
                Converters = new List<JsonConverter>()
                {
                    new StringEnumConverter()
                    {
                        // An enum member named ReadOnly, for example, is written as "readOnly".
                        NamingStrategy = new CamelCaseNamingStrategy()
                    }
                },

                TypeNameHandling = TypeNameHandling.None,
                TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,

                DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate,
                NullValueHandling = NullValueHandling.Ignore
            }))
        {
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated")]
        public JsonTextSerializer(JsonSerializer serializer)
        {
            this.serializer = serializer;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated")]
        public void Serialize(TextWriter writer, object graph)
        {
            // The JsonTextWriter is not closed, so the caller's writer stays open; Flush sends the
            // buffered output through to it.
            var jw = new JsonTextWriter(writer);

            serializer.Serialize(jw, graph);
            writer.Flush();
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated")]
        public T Deserialize<T>(TextReader reader)
        {
            var jr = new JsonTextReader(reader);
            try
            {
                return serializer.Deserialize<T>(jr);
            }
            catch (JsonSerializationException e)
            {
                // Only JsonSerializationException is translated. JsonReaderException from
                // malformed text is a different type and passes through unchanged.
                throw new SerializationException(e.Message, e);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated")]
        public object DeserializeObject(TextReader reader)
        {
            var jr = new JsonTextReader(reader);
            try
            {
                // Deserializing to object gives Json.NET's own JObject and JArray types for JSON
                // objects and arrays, not typed values.
                return serializer.Deserialize<object>(jr);
            }
            catch (JsonSerializationException e)
            {
                throw new SerializationException(e.Message, e);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated")]
        public object Deserialize(TextReader reader, Type targetType)
        {
            var jr = new JsonTextReader(reader);
            try
            {
                return serializer.Deserialize(jr, targetType);
            }
            catch (JsonSerializationException e)
            {
                throw new SerializationException(e.Message, e);
            }
        }
    }
}
