using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using CyneRex.InterfacesLibrary.Enums.Http;

namespace Global.Browser
{
	/// <summary>One HTTP request as the main process hands it to an executor.</summary>
	[DataContract]
	public class ParseData
	{
		[DataMember] public int ThreadId { get; set; }
		[DataMember] public string TargetAddress { get; set; }
		[DataMember] public string UserAgent { get; set; }
		/// <summary>Time limit in milliseconds.</summary>
		[DataMember] public int Timeout { get; set; }
		[DataMember] public HttpClientSettings HttpClientSetting { get; set; }
		/// <summary>Empty for a direct connection.</summary>
		[DataMember] public string ProxyAddress { get; set; }
		[DataMember] public int ProxyPort { get; set; }
		[DataMember] public ProxyProtocolV4 ProxyProtocol { get; set; }
		[DataMember] public string ProxyLogin { get; set; }
		[DataMember] public string ProxyPassword { get; set; }
		[DataMember] public bool IgnoreObserverEvents { get; set; }
		/// <summary>The cookies as <see cref="BrowserCookieContainer.Export"/> wrote them; they cross the channel in this form.</summary>
		[DataMember] public byte[] Cookies { get; set; }

		/// <summary>The request's cookies; rebuilt from <see cref="Cookies"/> by <see cref="AfterTransfer"/>.</summary>
		public BrowserCookieContainer CookieContainer { get; set; }

		/// <summary>Restores what does not cross the channel as is: the cookie container.</summary>
		public void AfterTransfer()
		{
			CookieContainer = Cookies != null && Cookies.Length > 0 ? BrowserCookieContainer.Import(Cookies) : new BrowserCookieContainer();
		}
	}

	/// <summary>A cookie container that can be written to and read from bytes.</summary>
	[System.Serializable]
	public sealed class BrowserCookieContainer : CookieContainer
	{
		public byte[] Export()
		{
			using (var ms = new MemoryStream())
			{
				new BinaryFormatter().Serialize(ms, this);
				return ms.ToArray();
			}
		}

		public static BrowserCookieContainer Import(byte[] data)
		{
			using (var ms = new MemoryStream(data))
				return (BrowserCookieContainer)new BinaryFormatter().Deserialize(ms);
		}
	}
}
