namespace brateZa.Views
{
	public enum ViewItem
	{
		Setup,
		Zones,
		/// <summary>
		/// Keep Count last, since its value equals the number of entries before it.
		/// </summary>
		Count // Used for swiping
	}
}
