// Stand-in for the host's IPC library: a small working replacement that carries the messages
// in-process. Only the members that IopManaged calls, plus CommTermFactory.Open, the host's way in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Autodesk.Inventor.IPC
{
    /// <summary>One direction of a connection: delivers a named message and returns the reply's bytes.</summary>
    public interface IMessageChannel
    {
        byte[] Transfer(string message, byte[] input);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommTermAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class MessageHandlerExAttribute : Attribute
    {
    }

    /// <summary>Makes the endpoint for a channel name once the factory is registered.</summary>
    public abstract class CommTermFactory
    {
        static readonly Dictionary<string, CommTermFactory> _factories = new Dictionary<string, CommTermFactory>();

        public string Name { get; }

        protected CommTermFactory(string name)
        {
            Name = name;
        }

        public void Register()
        {
            lock (_factories)
                _factories[Name] = this;
        }

        public abstract IMessageChannel Create(IMessageChannel outputTransfer);

        /// <summary>
        /// The host's side: opens the endpoint registered under the name, giving the channel that
        /// receives what the endpoint sends, and returns the channel to send messages into.
        /// </summary>
        public static IMessageChannel Open(string name, IMessageChannel outputTransfer)
        {
            CommTermFactory factory;
            lock (_factories)
            {
                if (!_factories.TryGetValue(name, out factory))
                    throw new KeyNotFoundException($"No endpoint is registered under the name '{name}'.");
            }
            return factory.Create(outputTransfer);
        }
    }

    /// <summary>An endpoint: dispatches incoming messages to its [MessageHandlerEx] methods and sends its own.</summary>
    public abstract class CommTermEx
    {
        readonly IMessageChannel _output;
        readonly Dictionary<string, MethodInfo> _handlers = new Dictionary<string, MethodInfo>();

        protected CommTermEx(IMessageChannel outputMessageChannel)
        {
            _output = outputMessageChannel;
            InputMessageTransfer = new InputChannel(this);
        }

        public IMessageChannel InputMessageTransfer { get; }

        protected void Register()
        {
            foreach (MethodInfo method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsDefined(typeof(MessageHandlerExAttribute), true))
                    _handlers[method.Name] = method;
            }
        }

        protected BinaryReader _SendMessage(string message, params object[] arguments)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            foreach (object argument in arguments)
                BufferService_Extension._WriteValue(writer, argument);
            writer.Flush();
            byte[] reply = _output.Transfer(message, buffer.ToArray()) ?? new byte[0];
            return new BinaryReader(new MemoryStream(reply));
        }

        byte[] Dispatch(string message, byte[] input)
        {
            if (!_handlers.TryGetValue(message, out MethodInfo handler))
                throw new MissingMethodException(GetType().Name, message);

            var inputs = new BinaryReader(new MemoryStream(input ?? new byte[0]));
            var replyBuffer = new MemoryStream();
            var replies = new BinaryWriter(replyBuffer);
            object[] arguments = handler.GetParameters()
                .Select(p => p.ParameterType == typeof(BinaryReader) ? inputs
                    : p.ParameterType == typeof(BinaryWriter) ? replies
                    : BufferService_Extension._ReadValue(inputs, p.ParameterType))
                .ToArray();
            try
            {
                handler.Invoke(this, arguments);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            replies.Flush();
            return replyBuffer.ToArray();
        }

        sealed class InputChannel : IMessageChannel
        {
            readonly CommTermEx _owner;

            public InputChannel(CommTermEx owner)
            {
                _owner = owner;
            }

            public byte[] Transfer(string message, byte[] input) => _owner.Dispatch(message, input);
        }
    }

    /// <summary>
    /// The wire format: little-endian BinaryWriter primitives, bool as one byte, a string as a
    /// 32-bit count of UTF-16 code units and then the units (null as empty), an array or list as
    /// a 32-bit count and then its items.
    /// </summary>
    public static class BufferService_Extension
    {
        public static string _ReadString(this BinaryReader reader)
        {
            int length = reader.ReadInt32();
            var units = new char[length];
            for (int i = 0; i < length; i++)
                units[i] = (char)reader.ReadUInt16();
            return new string(units);
        }

        public static void _WriteString(this BinaryWriter writer, string value)
        {
            value ??= string.Empty;
            writer.Write(value.Length);
            foreach (char unit in value)
                writer.Write((ushort)unit);
        }

        public static void _Write<T>(this BinaryWriter writer, IEnumerable<T> items) => _WriteValue(writer, items);

        public static object _ReadArray(this BinaryReader reader, Type itemType)
        {
            int count = reader.ReadInt32();
            var items = new List<object>(count);
            for (int i = 0; i < count; i++)
                items.Add(_ReadValue(reader, itemType));
            return items;
        }

        public static void _WriteValue(BinaryWriter writer, object value)
        {
            switch (value)
            {
                case Action<BinaryWriter> write: write(writer); break;
                case string s: _WriteString(writer, s); break;
                case bool b: writer.Write(b); break;
                case byte b: writer.Write(b); break;
                case int i: writer.Write(i); break;
                case uint u: writer.Write(u); break;
                case long l: writer.Write(l); break;
                case ulong u: writer.Write(u); break;
                case float f: writer.Write(f); break;
                case double d: writer.Write(d); break;
                case null: _WriteString(writer, null); break;
                case IEnumerable items:
                    var list = items.Cast<object>().ToList();
                    writer.Write(list.Count);
                    foreach (object item in list)
                        _WriteValue(writer, item);
                    break;
                default: throw new NotSupportedException($"Cannot write a {value.GetType().Name}.");
            }
        }

        internal static object _ReadValue(BinaryReader reader, Type type)
        {
            if (type == typeof(string)) return _ReadString(reader);
            if (type == typeof(bool)) return reader.ReadBoolean();
            if (type == typeof(byte)) return reader.ReadByte();
            if (type == typeof(int)) return reader.ReadInt32();
            if (type == typeof(uint)) return reader.ReadUInt32();
            if (type == typeof(long)) return reader.ReadInt64();
            if (type == typeof(ulong)) return reader.ReadUInt64();
            if (type == typeof(float)) return reader.ReadSingle();
            if (type == typeof(double)) return reader.ReadDouble();
            throw new NotSupportedException($"Cannot read a {type.Name}.");
        }
    }
}
