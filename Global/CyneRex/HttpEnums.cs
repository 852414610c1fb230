namespace CyneRex.InterfacesLibrary.Enums.Http
{
	/// <summary>The HTTP engine a request runs on.</summary>
	public enum HttpClientSettings
	{
		CHILKAT,
		ZENNOLIB,
		TLSCLIENT,
	}

	/// <summary>The protocol of a request's proxy.</summary>
	public enum ProxyProtocolV4
	{
		HTTP,
		SOCKS4,
		SOCKS5,
	}
}
