namespace Britetec.SystemData
{
	/// <summary>
	/// Updater function
	/// </summary>
    /// <param name="path">XPath of XML node</param>
	/// <param name="value">XML New XML Contents in UTF8</param>
	public delegate void Callback(string path, string value);
	public delegate void DBChangedByExternalEvent(string filename);
	public enum Format_Step { HD_STEP_FORMAT_FS=0x00, HD_STEP_CLEAR_SPAN_HEADER=0x02 };
	public enum Format_Status { HD_FORMAT_STATUS_FAILED=0xFF, HD_FORMAT_STATUS_RUNNING=0x00, HD_FORMAT_STATUS_FINISHED=0x02 };
}
