namespace ChooseYourBed
{
	public enum MenuStyle
	{
		Map = 0,
		List = 1,
	}
}
