using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Inventor.IPC;
using Autodesk.InventorBuilder;
using Autodesk.IopManaged;
using Xunit;

namespace IopManaged.Tests
{
    public class StartTests
    {
        [Theory]
        [InlineData("IOPxBOMEditor")]
        [InlineData("GlobalBOMMessages")]
        [InlineData("IOPxXtraTreeList")]
        [InlineData("IOPxValueListEditor")]
        public void EachEndpointOpensByNameAfterInitialize(string name)
        {
            Assert.True(ModuleInterface.Initialize());
            Assert.NotNull(new Host(name).Endpoint);
        }

        [Fact]
        public void AnUnknownNameFails()
        {
            ModuleInterface.Initialize();
            // The channel is null because the test only expects the name lookup to fail, with
            // KeyNotFoundException.
            Assert.Throws<KeyNotFoundException>(() => CommTermFactory.Open("NoSuchEndpoint", null));
        }

        [Fact]
        public void AnUnknownMessageFails()
        {
            // Host already calls Initialize, so the failure here comes from the message name
            // alone.
            Assert.Throws<MissingMethodException>(() => new Host("IOPxBOMEditor").Send("NoSuchMessage"));
        }

        [Fact]
        public void TheAssemblyCarriesTheVersionAndCopyright()
        {
            Assembly assembly = typeof(ModuleInterface).Assembly;
            // VersionInfo.AssemblyVersion is a version string, parsed so it can be compared with
            // the assembly name's Version.
            Assert.Equal(new Version(VersionInfo.AssemblyVersion), assembly.GetName().Version);
            Assert.Equal(VersionInfo.CopyRightFrom2024, assembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright);
        }
    }
}
