namespace Global
{
	/// <summary>Home of the library's shared statics; its callers import it with <c>using static</c>.</summary>
	public static class Global
	{
	}
}
