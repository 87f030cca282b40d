// The native host's part, in short: starts the assembly, opens the four endpoints, sends each a few
// messages and prints the replies and every message that the assembly sends back.
using System;
using System.IO;
using Autodesk.Inventor.IPC;
using Autodesk.IopManaged;

/// <summary>
/// Channel handed to CommTermFactory.Open for each endpoint. Each call to its Transfer prints the
/// message name and payload size under the endpoint's name, and gets an empty reply.
/// </summary>
class PrintingChannel : IMessageChannel
{
    readonly string _name;

    public PrintingChannel(string name)
    {
        _name = name;
    }

    public byte[] Transfer(string message, byte[] input)
    {
        Console.WriteLine($"  {_name} -> host: {message} ({input.Length} bytes)");
        // Every message gets zero reply bytes, whatever its name or payload.
        return new byte[0];
    }
}

static class Program
{
    /// <summary>
    /// Each endpoint gets its own PrintingChannel labelled with the endpoint's name, so printed
    /// lines show which endpoint a message came through.
    /// </summary>
    static IMessageChannel Open(string name) => CommTermFactory.Open(name, new PrintingChannel(name));

    /// <summary>
    /// Writes the arguments in order into one buffer with _WriteValue, sends that buffer under the
    /// message name and prints the reply's length. It returns a reader at the start of the reply,
    /// so callers read results in the order they were written.
    /// </summary>
    static BinaryReader Send(IMessageChannel endpoint, string message, params object[] arguments)
    {
        var buffer = new MemoryStream();
        var writer = new BinaryWriter(buffer);
        foreach (object argument in arguments)
            BufferService_Extension._WriteValue(writer, argument);
        var reply = new BinaryReader(new MemoryStream(endpoint.Transfer(message, buffer.ToArray())));
        Console.WriteLine($"{message}: {reply.BaseStream.Length} reply bytes");
        return reply;
    }

    static void Main()
    {
        ModuleInterface.Initialize();
        IMessageChannel bom = Open("IOPxBOMEditor");
        // Only opened: the returned channel is not kept, and nothing is sent to it here.
        Open("GlobalBOMMessages");
        IMessageChannel tree = Open("IOPxXtraTreeList");
        IMessageChannel values = Open("IOPxValueListEditor");

        Send(bom, "Initialize", 1033, 1.0, 1.0);
        // ReadInt32 throws EndOfStreamException if the reply holds fewer than four bytes.
        Console.WriteLine("  view " + Send(bom, "CreateView", "Structured", "Arial", 9f, 1).ReadInt32());
        Send(bom, "BeginAddingColumns");
        Send(bom, "AddColumn", "PartNumber", "1", "Part Number", "1", "string");
        Send(bom, "AddColumn", "Qty", "0", "Quantity", "1", "string");
        Send(bom, "EndAddingColumns");
        Send(bom, "BeginView", 0);
        // The text "Assembly1" is the same as the first item's PartNumber cell.
        Send(bom, "BeginItem", "", "Assembly1", "", "1", true, true);
        Send(bom, "AddCell", "PartNumber", "Assembly1", "", 0L);
        Send(bom, "AddCell", "Qty", "1", "", 0L);
        Send(bom, "EndItem", 1, 0, false, false, false);
        Send(bom, "BeginItem", "", "Part1", "Assembly1", "1.1", false, false);
        Send(bom, "AddCell", "PartNumber", "Part1", "", 0L);
        Send(bom, "AddCell", "Qty", "2", "", 0L);
        Send(bom, "EndItem", 2, 0, false, true, false);
        Send(bom, "EndView");
        Send(bom, "LaunchGlobalBOM", "", 0, 0L);
        Send(bom, "TerminateGlobalBOM");
        Send(bom, "Uninitialize");

        // Every later tree message passes this UInt64 first, until Destroy.
        ulong handle = Send(tree, "CreateNew").ReadUInt64();
        Send(tree, "AddColumn", handle, "Name", "Name", "Name", true, false, 0, true);
        Send(tree, "AddColumn", handle, "Value", "Value", "Value", true, false, 0, true);
        Send(tree, "SetDelimiter", handle, "|");
        // A parent of -1 adds a top node. The Int32 reply becomes the parent passed for the next
        // node.
        int parent = Send(tree, "AddNode", handle, "Length|10 mm", -1).ReadInt32();
        int child = Send(tree, "AddNode", handle, "Width|5 mm", parent).ReadInt32();
        Send(tree, "FullExpandNode", handle, parent);
        Console.WriteLine($"  node {child} level " + Send(tree, "GetNodeLevel", handle, child).ReadInt32());
        Send(tree, "Destroy", handle);

        // The cast makes _WriteValue receive a boxed byte rather than an int.
        Send(values, "Initialize", new[] { "1 mm", "2 mm", "3 mm" }, "2 mm", (byte)2);
        // The explicit cast throws InvalidCastException unless _ReadArray returns an
        // IEnumerable<object>.
        Console.WriteLine("  values " + string.Join(", ", (System.Collections.Generic.IEnumerable<object>)Send(values, "GetListValues")._ReadArray(typeof(string))));
        Send(values, "Uninitialize");
    }
}
