using System;

namespace Global.Utilities
{
	public static class AttemptMakerHelper
	{
		/// <summary>
		/// Runs <paramref name="action"/> up to <paramref name="attempts"/> times until it succeeds;
		/// <paramref name="onError"/> (may be null) sees every failure. Throws the last failure when no try succeeded.
		/// </summary>
		public static void AttemptAction(Action action, Action<Exception> onError, int attempts)
		{
			for (int i = 1; ; i++)
			{
				try
				{
					action();
					return;
				}
				catch (Exception ex)
				{
					onError?.Invoke(ex);
					if (i >= attempts) throw;
				}
			}
		}
	}
}
