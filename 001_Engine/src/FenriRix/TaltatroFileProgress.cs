namespace FenriRix
{
	/// <summary>
	/// Reports how much of a file has been uploaded or downloaded.
	/// </summary>
	public delegate void TaltatroFileProgress(int position, int size);
}
