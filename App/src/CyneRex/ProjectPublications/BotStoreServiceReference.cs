/*
 * Talks to a SOAP 1.1 bot store over HTTP by building the envelopes by hand with LINQ to XML. Each
 * public operation passes its name and its extra argument elements to CallAsync. CallAsync wraps
 * the username, the password and those arguments in the envelope, posts it and returns the
 * operation's Result element. GetBotListAsync maps that element's BotInfo children into objects,
 * and the other operations read it as a string. SmartBotStoreSoapClient picks the endpoint from
 * the environment once and forwards every call.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CyneRex.ProjectPublications.BotStoreServiceReference
{
  public class BotInfo
  {
    public int Id { get; set; }
    public string Name { get; set; }
    public string FileName { get; set; }
    public string Comment { get; set; }
    public int Version { get; set; }
  }

  /// <summary>
  /// SOAP 1.1 client of the bot store service (document/literal, namespace http://tempuri.org/). A SOAP fault is
  /// thrown as an InvalidOperationException carrying the fault string.
  /// </summary>
  public class BotStoreSoapClient : IDisposable
  {
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Tns = "http://tempuri.org/";
    /// <summary>
    /// One HttpClient per client instance, reused for every call until Dispose.
    /// </summary>
    private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };
    private readonly string endpoint;

    public BotStoreSoapClient(string endpoint)
    {
      this.endpoint = endpoint;
    }

    public async Task<BotInfo[]> GetBotListAsync(string username, string password)
    {
      XElement result = await CallAsync("GetBotList", username, password).ConfigureAwait(false);
      // The explicit int conversion throws when an Id or Version element is missing, while a
      // missing string element becomes null.
      return result.Elements(Tns + "BotInfo").Select(b => new BotInfo
      {
        Id = (int)b.Element(Tns + "Id"),
        Name = (string)b.Element(Tns + "Name"),
        FileName = (string)b.Element(Tns + "FileName"),
        Comment = (string)b.Element(Tns + "Comment"),
        Version = (int)b.Element(Tns + "Version"),
      }).ToArray();
    }

    public async Task<string> CreateBotAsync(string username, string password, string botName, string fileName, string comment)
    {
      // Casting the Result element to string yields its text, or null when the Response holds no
      // Result element.
      return (string)await CallAsync("CreateBot", username, password, new XElement(Tns + "botName", botName),
        new XElement(Tns + "fileName", fileName), new XElement(Tns + "comment", comment)).ConfigureAwait(false);
    }

    public async Task<string> UploadBotContentAsync(string username, string password, int botId, string botContent, string comment)
    {
      // The id is written with the invariant culture so the digits never pick up culture-specific
      // formatting.
      return (string)await CallAsync("UploadBotContent", username, password, new XElement(Tns + "botId", botId.ToString(CultureInfo.InvariantCulture)),
        new XElement(Tns + "botContent", botContent), new XElement(Tns + "comment", comment)).ConfigureAwait(false);
    }

    private async Task<XElement> CallAsync(string operation, string username, string password, params XElement[] args)
    {
      // The username and password always come first in the operation element, followed by args in
      // the order given.
      var request = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
        new XElement(Soap + "Body", new XElement(Tns + operation,
          new XElement(Tns + "username", username), new XElement(Tns + "password", password), args))));
      using (var msg = new HttpRequestMessage(HttpMethod.Post, endpoint))
      {
        msg.Headers.Add("SOAPAction", "\"" + Tns.NamespaceName + operation + "\"");
        msg.Content = new StringContent(request.ToString(SaveOptions.DisableFormatting), Encoding.UTF8, "text/xml");
        // The HTTP status is never checked: the body is parsed either way, which is how a fault
        // sent with an error status still reaches the Fault check.
        using (var resp = await http.SendAsync(msg).ConfigureAwait(false))
        {
          // A body that is not XML makes XDocument.Parse throw.
          XElement body = XDocument.Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false)).Root.Element(Soap + "Body");
          // The fault's faultstring child is looked up without a namespace.
          XElement fault = body.Element(Soap + "Fault");
          if (fault != null)
            throw new InvalidOperationException((string)fault.Element("faultstring"));
          return body.Element(Tns + operation + "Response").Element(Tns + operation + "Result");
        }
      }
    }

    public void Dispose()
    {
      http.Dispose();
    }
  }
}

namespace CyneRex.ProjectPublications.SmartSoapClients
{
  using CyneRex.ProjectPublications.BotStoreServiceReference;

  /// <summary>
  /// The bot store client on the endpoint of the setting BOTSTORE_URL (environment), by default
  /// http://127.0.0.1:8731/BotStore.asmx.
  /// </summary>
  public class SmartBotStoreSoapClient
  {
    private readonly BotStoreSoapClient inner;

    public SmartBotStoreSoapClient()
    {
      // The variable is read once, at construction; only an unset variable falls back to the local
      // default, and an empty value is used as it is.
      inner = new BotStoreSoapClient(Environment.GetEnvironmentVariable("BOTSTORE_URL") ?? "http://127.0.0.1:8731/BotStore.asmx");
    }

    public Task<BotInfo[]> GetBotListAsync(string username, string password)
    {
      return inner.GetBotListAsync(username, password);
    }

    public Task<string> CreateBotAsync(string username, string password, string botName, string fileName, string comment)
    {
      return inner.CreateBotAsync(username, password, botName, fileName, comment);
    }

    public Task<string> UploadBotContentAsync(string username, string password, int botId, string botContent, string comment)
    {
      return inner.UploadBotContentAsync(username, password, botId, botContent, comment);
    }
  }
}
