namespace Diagnostic.Properties
{
	using System.ComponentModel;

	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
	[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
	[global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
	internal class Strings
	{
		private static global::System.Resources.ResourceManager resourceMan;
		private static global::System.Globalization.CultureInfo resourceCulture;
		
		[global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
		internal Strings() { }

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Resources.ResourceManager ResourceManager {
			get {
				if (object.ReferenceEquals(resourceMan, null)) {
					global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Diagnostic.Properties.Strings", typeof(Strings).Assembly);
					resourceMan = temp;
				}
				return resourceMan;
			}
		}

		[global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
		internal static global::System.Globalization.CultureInfo Culture {
			get {
				return resourceCulture;
			}
			set {
				resourceCulture = value;
			}
		}

		internal static string WindowTitle {
			get {
				return ResourceManager.GetString("WindowTitle", resourceCulture);
			}
		}

		internal static string DescriptionLabel {
			get {
				return ResourceManager.GetString("DescriptionLabel", resourceCulture);
			}
		}

		internal static string StackTracesCheckbox {
			get {
				return ResourceManager.GetString("StackTracesCheckbox", resourceCulture);
			}
		}

		internal static string CollectButton {
			get {
				return ResourceManager.GetString("CollectButton", resourceCulture);
			}
		}

		internal static string CancelButton {
			get {
				return ResourceManager.GetString("CancelButton", resourceCulture);
			}
		}

		internal static string ArchiveError {
			get {
				return ResourceManager.GetString("ArchiveError", resourceCulture);
			}
		}

		internal static string DiagnosticErrorTitle {
			get {
				return ResourceManager.GetString("DiagnosticErrorTitle", resourceCulture);
			}
		}

		internal static string SplashAnalyzing {
			get {
				return ResourceManager.GetString("SplashAnalyzing", resourceCulture);
			}
		}
	}
}
