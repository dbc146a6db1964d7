using Objo.Runtime.Abstractions;

namespace Valsatia;

[ObjoExport]
public class GraphicsFormatInformation
{
	private string uTIDescription;
	private string uTIConformsTo;
	private string uTI;
	private string[] internetMediaType;
	private string[] fileExtensions;

	/// <summary>
	/// The arrays are stored as given, not copied, so later changes by the caller show through the
	/// properties.
	/// </summary>
	public GraphicsFormatInformation(string utiDescription, string utiConformsTo, string uti, string[] internetMediaType, string[] fileExtensions)
	{
		this.uTIDescription = utiDescription;
		this.uTIConformsTo = utiConformsTo;
		this.uTI = uti;
		this.internetMediaType = internetMediaType;
		this.fileExtensions = fileExtensions;
	}

	public string UTIDescription
	{
		get { return uTIDescription; }
	}

	public string UTIConformsTo
	{
		get { return uTIConformsTo; }
	}

	public string UTI
	{
		get { return uTI; }
	}

	/// <summary>
	/// Returns the stored array itself; callers that modify it change this instance's data.
	/// </summary>
	public string[] InternetMediaType
	{
		get { return internetMediaType; }
	}

	public string[] FileExtensions
	{
		get { return fileExtensions; }
	}

}
