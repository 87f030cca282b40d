using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Inventor.IPC;
using Autodesk.IopManaged;
using Xunit;

// The endpoints keep their terminals in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IopManaged.Tests
{
    /// <summary>
    /// The host's side of one endpoint: opens it by name after ModuleInterface.Initialize, writes
    /// messages the way the native host does, and records and answers what the assembly sends back.
    /// </summary>
    sealed class Host : IMessageChannel
    {
        public readonly List<(string Message, BinaryReader Input)> Received = new List<(string, BinaryReader)>();
        public Func<string, BinaryReader, byte[]> Answer = (message, input) => new byte[0];
        public readonly IMessageChannel Endpoint;

        public Host(string name)
        {
            // A host pumps its window messages between calls; without this, a close left queued
            // by an earlier test would end the next modal loop at once.
            System.Windows.Forms.Application.DoEvents();
            ModuleInterface.Initialize();
            Endpoint = CommTermFactory.Open(name, this);
        }

        byte[] IMessageChannel.Transfer(string message, byte[] input)
        {
            Received.Add((message, new BinaryReader(new MemoryStream(input))));
            return Answer(message, new BinaryReader(new MemoryStream(input)));
        }

        /// <summary>Sends a message with its arguments in order and returns the reply.</summary>
        public BinaryReader Send(string message, params object[] arguments)
            => new BinaryReader(new MemoryStream(Endpoint.Transfer(message, Bytes(arguments))));

        /// <summary>Writes values in the wire format.</summary>
        public static byte[] Bytes(params object[] values)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            foreach (object value in values)
                BufferService_Extension._WriteValue(writer, value);
            return buffer.ToArray();
        }
    }
}
