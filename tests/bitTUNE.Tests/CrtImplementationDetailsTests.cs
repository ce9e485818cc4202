/*
 * Checks two types from CrtImplementationDetails. ModuleLoadExceptionHandlerException must print
 * both the primary and the nested exception in a fixed layout and keep them through a
 * BinaryFormatter round trip. ModuleUninitializer must run its registered handlers only when their
 * AppDomain unloads, newest first. The second test registers the handlers inside a separate domain
 * and records their calls in an object owned by the test's own domain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using CrtImplementationDetails;
using Xunit;

namespace bitTUNE.Tests
{
    public class CrtImplementationDetailsTests
    {
        [Fact]
        public void HandlerExceptionFormatsBothExceptionsAndSurvivesSerialization()
        {
            Exception primary = new InvalidOperationException("primary");
            Exception nested = new ArgumentException("nested");
            ModuleLoadExceptionHandlerException exception = new ModuleLoadExceptionHandlerException(ModuleLoadException.Nested, primary, nested);
            string expected = "\n" + typeof(ModuleLoadExceptionHandlerException) + ": " + ModuleLoadException.Nested
                + "\n--- Start of primary exception ---\n" + primary + "\n--- End of primary exception ---\n\n--- Start of nested exception ---\n"
                + nested + "\n--- End of nested exception ---\n";
            Assert.Equal(expected, exception.ToString());

            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, exception);
            stream.Position = 0;
            ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)formatter.Deserialize(stream);
            Assert.Equal(ModuleLoadException.Nested, copy.Message);
            Assert.Equal("primary", copy.InnerException.Message);
            Assert.Equal("nested", copy.NestedException.Message);
            Assert.Equal(expected, copy.ToString());
        }

        /// <summary>
        /// Deriving from MarshalByRefObject gives the other domain a proxy to this instance rather
        /// than a serialized copy. Its Add calls therefore land in the list the test reads after
        /// the unload.
        /// </summary>
        public class Recorder : MarshalByRefObject
        {
            public readonly List<string> Calls = new List<string>();

            public void Add(string name)
            {
                this.Calls.Add(name);
            }
        }

        private static void RegisterTwoHandlers()
        {
            Recorder recorder = (Recorder)AppDomain.CurrentDomain.GetData("recorder");
            ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => recorder.Add("first"));
            ModuleUninitializer._ModuleUninitializer.AddHandler((s, e) => recorder.Add("second"));
        }

        [Fact]
        public void UninitializerRunsHandlersNewestFirstWhenTheDomainUnloads()
        {
            Recorder recorder = new Recorder();
            // ApplicationBase points at the test assembly's folder so the new domain can load that
            // assembly to run RegisterTwoHandlers.
            AppDomain domain = AppDomain.CreateDomain("unload", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(Recorder).Assembly.Location) });
            domain.SetData("recorder", recorder);
            domain.DoCallBack(RegisterTwoHandlers);
            // Registering a handler runs nothing; calls only appear once the domain is unloaded.
            Assert.Empty(recorder.Calls);
            AppDomain.Unload(domain);
            Assert.Equal(new[] { "second", "first" }, recorder.Calls);
        }
    }
}
