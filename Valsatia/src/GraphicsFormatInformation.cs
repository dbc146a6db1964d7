/*
 * Holds a read-only description of a graphics format: a UTI with its description and the UTI it
 * conforms to, plus lists of media types and file extensions. The constructor keeps the array
 * references it is given, and the getters return those same arrays, so changing an element through
 * one reference changes it everywhere.
 */
using Objo.Runtime.Abstractions;

namespace Valsatia;

[ObjoExport]
public class GraphicsFormatInformation
{
	private string utiDescription;
	private string utiConformsTo;
	private string uti;
	private string[] internetMediaType;
	private string[] fileExtensions;

	public GraphicsFormatInformation(string utiDescription, string utiConformsTo, string uti, string[] internetMediaType, string[] fileExtensions)
	{
		this.utiDescription = utiDescription;
		this.utiConformsTo = utiConformsTo;
		this.uti = uti;
		this.internetMediaType = internetMediaType;
		this.fileExtensions = fileExtensions;
	}

	public string UTIDescription
	{
		get { return utiDescription; }
	}

	public string UTIConformsTo
	{
		get { return utiConformsTo; }
	}

	public string UTI
	{
		get { return uti; }
	}

	public string[] InternetMediaType
	{
		get { return internetMediaType; }
	}

	public string[] FileExtensions
	{
		get { return fileExtensions; }
	}

}
