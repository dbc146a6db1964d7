/*
 * Stores a CMYK colour plus alpha as bytes and exposes each as a long; in the default unchecked
 * context each constructor keeps only the low eight bits of its arguments, so 300 becomes 44.
 */
namespace Valsatia;

using Objo.Runtime.Abstractions;

[ObjoExport]
public class CMYKColour
{
	private byte cyan, magenta, yellow, black, alpha;

	public CMYKColour(long c, long m, long y, long k)
	{
		cyan = (byte)c;
		magenta = (byte)m;
		yellow = (byte)y;
		black = (byte)k;
		// Alpha defaults to fully opaque.
		alpha = 255;
	}

	public CMYKColour(long c, long m, long y, long k, long a)
	{
		cyan = (byte)c;
		magenta = (byte)m;
		yellow = (byte)y;
		black = (byte)k;
		alpha = (byte)a;
	}

	public long Cyan { get { return cyan; } }
	public long Magenta { get { return magenta; } }
	public long Yellow { get { return yellow; } }
	public long Black { get { return black; } }
	public long Alpha { get { return alpha; } }
}
