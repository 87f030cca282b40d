using System;
using System.IO;
using System.Linq;
using Autodesk.Inventor.IPC;
using Xunit;

namespace IopManaged.Tests
{
    public class TreeListTests
    {
        readonly Host host = new Host("IOPxXtraTreeList");
        ulong h;

        // A tree with columns "Name" and "Qty" (key field "Name") and nodes a, b under a, c.
        ulong Tree()
        {
            h = host.Send("CreateNew").ReadUInt64();
            host.Send("AddColumn", h, "P1", "Name", "Name", true, false, 0, true);
            host.Send("AddColumn", h, "P2", "Qty", "Quantity", true, false, 0, true);
            host.Send("SetDelimiter", h, "|");
            host.Send("SetKeyFieldName", h, "Name");
            host.Send("AddNode", h, "a|1", -1);
            host.Send("AddNode", h, "b|2", 0);
            host.Send("AddNode", h, "c|3", -1);
            return h;
        }

        int Int(string message, params object[] args) => host.Send(message, new object[] { h }.Concat(args).ToArray()).ReadInt32();
        bool Bool(string message, params object[] args) => host.Send(message, new object[] { h }.Concat(args).ToArray()).ReadBoolean();
        string Str(string message, params object[] args) => host.Send(message, new object[] { h }.Concat(args).ToArray())._ReadString();

        [Fact]
        public void CreateNewAndDestroyByHandleAndAnUnknownHandleDoesNothing()
        {
            ulong a = host.Send("CreateNew").ReadUInt64(), b = host.Send("CreateNew").ReadUInt64();
            Assert.NotEqual(0UL, a);
            Assert.NotEqual(a, b);
            host.Send("Destroy", a);
            Assert.Equal(0, host.Send("GetNodeCount", a).BaseStream.Length);
            Assert.Equal(0, host.Send("AddNode", 12345UL, "x", -1).BaseStream.Length);
            host.Send("Destroy", 12345UL);
            Assert.Equal(0, host.Send("GetNodeCount", b).ReadInt32());
            host.Send("Destroy", b);
        }

        [Fact]
        public void Nodes()
        {
            Tree();
            Assert.Equal(3, Int("GetNodeCount"));
            Assert.Equal(new[] { 0, 1, 2 }, new[] { 0, 1, 2 }.Select(i => Int("GetNodeIndexById", i)));
            Assert.Equal(3, Int("AddNode", "d|4", 0));
            Assert.Equal(2, Int("GetNodeIndexById", 3));
            Assert.Equal(1, Int("GetNodeLevel", 3));
            Assert.Equal(0, Int("GetParentNode", 3));
            Assert.Equal(3, Int("GetNextSiblingNode", 1));
            Assert.Equal(2, Int("GetNodeIdByKeyValue", "c"));
            Assert.Equal(-1, Int("GetNodeIdByKeyValue", "z"));
            host.Send("SetNodeTag", h, 3, ulong.MaxValue);
            Assert.Equal(-1L, host.Send("GetNodeTag", h, 3).ReadInt64());
            host.Send("RemoveNode", h, 0);
            Assert.Equal(1, Int("GetNodeCount"));
            host.Send("ClearNodes", h);
            Assert.Equal(4, Int("AddNode", "e", -1));
            Assert.Equal("e", Str("GetCellValue", 4, 0));
            Assert.Equal(5, host.Send("AddNodeEx", (Action<BinaryWriter>)(w =>
            {
                w.Write(h); w._WriteString("Arial"); w.Write(12); w.Write(2);
                w._WriteString("f"); w.Write(0); w.Write(0); w.Write(0); w._WriteString("F!");
                w._WriteString("6"); w.Write(unchecked((int)0xFFFF0000)); w.Write(0); w.Write(0); w._WriteString("");
                w.Write(77L); w.Write(4);
            })).ReadInt32());
            Assert.Equal(1, Int("GetNodeLevel", 5));
            Assert.Equal(77L, host.Send("GetNodeTag", h, 5).ReadInt64());
            Assert.Equal("6", Str("GetCellValue", 5, 1));
            host.Send("Destroy", h);
        }
    }
}
