/*
 * Provides one shared object that reads a username and password once, then sends them with every
 * call it makes to a bot store SOAP client. Callers get it through Instance and await the list,
 * create or upload methods, which pass their arguments straight through and return the service's
 * result.
 */
using System;
using System.Threading.Tasks;
using CyneRex.ProjectPublications.BotStoreServiceReference;
using CyneRex.ProjectPublications.SmartSoapClients;

namespace CyneRex.ProjectPublications
{
  public class BotLoader
  {
    private string username;
    private string password;
    private SmartBotStoreSoapClient _client;

    /// <summary>
    /// Lazy creates the single instance on first access to Instance, so the client is built and the
    /// registry is read only once.
    /// </summary>
    private static readonly Lazy<BotLoader> _instance = new Lazy<BotLoader>(() => new BotLoader());

    private BotLoader()
    {
      _client = new SmartBotStoreSoapClient();
      // The username and password fields are filled by ref here and reused unchanged by all three
      // service calls.
      Global.UserAuthInfo.GetAuthInfoFromRegistry("aXvdq7TFMPRSLDjOFUkiAquQ3NZurxqq8mSgmfQFatBtomI7DUjn8XD3PoA7D+", ref username, ref password);
    }

    public static BotLoader Instance
    {
      get { return _instance.Value; }
    }

    public async Task<BotInfo[]> GetBotsAsync()
    {
      return await _client.GetBotListAsync(username, password);
    }

    public async Task<string> CreateBotAsync(string botName, string fileName, string comment)
    {
      return await _client.CreateBotAsync(username, password, botName, fileName, comment);
    }

    public async Task<string> UploadBotContentAsync(int botId, string botContent, string comment)
    {
      return await _client.UploadBotContentAsync(username, password, botId, botContent, comment);
    }
  }
}
