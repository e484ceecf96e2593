namespace Britetec.VidosLite
{
	/// <summary>
	/// Coding types; each value is the position of its name in CodingTypes.TypeStringList.
	/// </summary>
	public enum CodingType
	{
		Unknown, MPEG2, MPEG4
	}
}
