using System.Reflection;

namespace Global.Config
{
	/// <summary>The product's build identity and cultures.</summary>
	public static class BuildInfo
	{
		/// <summary>Informational version of the running program (its assembly version when it has none).</summary>
		public static string BuildId
		{
			get
			{
				var asm = Assembly.GetEntryAssembly() ?? typeof(BuildInfo).Assembly;
				var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
				return info != null ? info.InformationalVersion : asm.GetName().Version.ToString();
			}
		}

		/// <summary>Culture the product formats numbers and dates in.</summary>
		public const string ProductCulture = "en-US";

		/// <summary>Culture the product's texts are shown in.</summary>
		public const string ProductUICulture = "en-US";
	}
}
