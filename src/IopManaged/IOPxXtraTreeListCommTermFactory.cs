/*
 * Registers a named channel factory that builds the tree-list communication terminal whenever a
 * channel is created. Defines row and cell types and BinaryReader/BinaryWriter extensions that
 * decode rows from messages and encode rectangles. A row arrives as font, size, cell count, that
 * many cells, then a 64-bit tag. Rows and cells convert implicitly to the underscore-prefixed
 * types.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Inventor.IPC;

namespace Autodesk.IopManaged;

using CustomTreeListLib;

/// <summary>
/// CommTerm factory for the XtraTreeList message input/outputter.
/// </summary>
class IOPxXtraTreeListCommTermFactory : CommTermFactory
{
	/// <summary>
	/// Creates an IOPxXtraTreeListCommTermFactory.
	/// </summary>
	public IOPxXtraTreeListCommTermFactory() : 
		base("IOPxXtraTreeList")
	{
		// Registration happens in the constructor, so constructing an instance is the only step a
		// caller takes.
		Register();
	}

	/// <summary>
	/// Creates the CommTerm class.
	/// </summary>
	/// <param name="outputTransfer">The output transfer buffer (into which outgoing messages will be written)</param>
	/// <returns>The transfer buffer for incoming messages</returns>
	public override IMessageChannel Create(IMessageChannel outputTransfer)
	{
		// Each call replaces the shared static terminal, so the most recently created channel
		// wins.
		IOPxXtraTreeListCommTerm.CommTerm = new IOPxXtraTreeListCommTerm(outputTransfer);
		return IOPxXtraTreeListCommTerm.CommTerm.InputMessageTransfer;
	} // Create
}

class CellInfo
{
	public string Value { get; set; }
	public int ForeColor{ get; set; }
	public int BackColor{ get; set; }
	public int iPic{ get; set; }
	public string DisplayText{ get; set; }

	/// <summary>
	/// iPic maps to nPic and Value to value.
	/// </summary>
	public static implicit operator _CellInfo(CellInfo rhs)
	{
		return new _CellInfo()
		{
			value = rhs.Value,
			ForeColor = rhs.ForeColor,
			BackColor = rhs.BackColor,
			nPic = rhs.iPic,
			DisplayText = rhs.DisplayText
		};
	}
}

sealed class RowInfo
{
	/// <summary>
	/// Defaults to an empty array so the conversion's Select never runs over null.
	/// </summary>
	public CellInfo[] CellInfos { get; set; } = new CellInfo[0];
	public string RowFont { get; set; }
	public float RowFontSize{ get; set; }
	public int iSize{ get; set; }

	public IntPtr lNodeTag{ get; set; }

	/// <summary>
	/// iSize is not copied, so the cell count comes only from the length of CellInfos.
	/// </summary>
	public static implicit operator _RowInfo(RowInfo rhs)
	{
		return new _RowInfo()
		{
			RowFont = rhs.RowFont,
			RowFontSize = rhs.RowFontSize,

			CellinfoArray = rhs.CellInfos.Select(x => (_CellInfo)x).ToArray(),
			iNodeTag = rhs.lNodeTag
		};
	}
}

static class InputParametersEx
{
	public static CellInfo ReadCell(this BinaryReader reader)
	{
		CellInfo cell = new CellInfo();
		cell.Value = BufferService_Extension._ReadString(reader);
		cell.ForeColor = reader.ReadInt32();
		cell.BackColor = reader.ReadInt32();
		cell.iPic = reader.ReadInt32();
		cell.DisplayText = BufferService_Extension._ReadString(reader); 
		return cell;
	}

	public static RowInfo ReadRow(this BinaryReader reader)
	{
		RowInfo row = new RowInfo();
		row.RowFont = BufferService_Extension._ReadString(reader);
		// The size is read as a 32-bit integer and widened to float, so 10 becomes 10.0f and
		// fractions cannot be carried.
		row.RowFontSize = reader.ReadInt32();
		row.iSize = reader.ReadInt32();

		// A negative count makes the array allocation throw OverflowException.
		row.CellInfos = new CellInfo[row.iSize];
		for (int i = 0; i < row.iSize; i++)
		{
			row.CellInfos[i] = ReadCell(reader);
		}
		// The tag is read after all cells and is always 64 bits wide.
		row.lNodeTag = new IntPtr(reader.ReadInt64());
		return row;
	}

	/// <summary>
	/// Writes left, top, right and bottom, so X=10, Y=20, Width=30, Height=40 is written as 10, 20,
	/// 40, 60.
	/// </summary>
	public static void WriteRect(this BinaryWriter writer, Rect rc)
	{
		writer.Write(rc.X);
		writer.Write(rc.Y);
		writer.Write(rc.X + rc.Width);
		writer.Write(rc.Y + rc.Height);
	}
}
