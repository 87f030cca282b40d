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

        /// <summary>Writes values in the wire format; an Action writes itself.</summary>
        public static byte[] Bytes(params object[] values)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            foreach (object value in values)
            {
                switch (value)
                {
                    case Action<BinaryWriter> write: write(writer); break;
                    case string s: writer._WriteString(s); break;
                    case bool b: writer.Write(b); break;
                    case byte b: writer.Write(b); break;
                    case int i: writer.Write(i); break;
                    case uint u: writer.Write(u); break;
                    case long l: writer.Write(l); break;
                    case ulong u: writer.Write(u); break;
                    case float f: writer.Write(f); break;
                    case double d: writer.Write(d); break;
                    default: throw new ArgumentException(value?.GetType().Name);
                }
            }
            return buffer.ToArray();
        }
    }
}
