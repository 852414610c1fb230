// Stand-in for the bot store SOAP service (the service behind BotStoreServiceReference in App). SOAP 1.1 on
// http://127.0.0.1:<port>/BotStore.asmx: GetBotList, CreateBot, UploadBotContent, each with username/password.
// Accounts come from the command line (--account=user:pass); bots are kept per account in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BotStore
{
    public sealed class BotStoreServer : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tns = "http://tempuri.org/";
        private class Bot { public int Id, Version; public string Name, FileName, Comment, Content; }

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> accounts;
        private readonly Dictionary<string, List<Bot>> bots = new Dictionary<string, List<Bot>>();
        private int nextId;

        public BotStoreServer(int port, IDictionary<string, string> accounts)
        {
            this.accounts = new Dictionary<string, string>(accounts);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                XElement reply;
                try { lock (bots) reply = Handle(XDocument.Load(ctx.Request.InputStream).Root.Element(Soap + "Body").Elements().First()); }
                catch (Exception e) { reply = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Client"), new XElement("faultstring", e.Message)); }
                byte[] bytes = Encoding.UTF8.GetBytes(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                    new XElement(Soap + "Body", reply)).ToString(SaveOptions.DisableFormatting));
                ctx.Response.StatusCode = reply.Name == Soap + "Fault" ? 500 : 200;
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private XElement Handle(XElement call)
        {
            Func<string, string> arg = n => (string)call.Element(Tns + n);
            string user = arg("username"), pass;
            if (user == null || !accounts.TryGetValue(user, out pass) || pass != arg("password"))
                throw new UnauthorizedAccessException("Wrong username or password");
            List<Bot> list;
            if (!bots.TryGetValue(user, out list)) bots[user] = list = new List<Bot>();
            object result;
            switch (call.Name.LocalName)
            {
                case "GetBotList":
                    result = list.Select(b => new XElement(Tns + "BotInfo", new XElement(Tns + "Id", b.Id), new XElement(Tns + "Name", b.Name),
                        new XElement(Tns + "FileName", b.FileName), new XElement(Tns + "Comment", b.Comment), new XElement(Tns + "Version", b.Version)));
                    break;
                case "CreateBot":
                    var bot = new Bot { Id = ++nextId, Name = arg("botName"), FileName = arg("fileName"), Comment = arg("comment") };
                    list.Add(bot);
                    result = bot.Id;
                    break;
                case "UploadBotContent":
                    int id = (int)call.Element(Tns + "botId");
                    Bot target = list.FirstOrDefault(b => b.Id == id);
                    if (target == null) throw new ArgumentException("No bot " + id);
                    target.Content = arg("botContent");
                    target.Comment = arg("comment");
                    result = ++target.Version;
                    break;
                default:
                    throw new NotSupportedException(call.Name.LocalName);
            }
            return new XElement(Tns + call.Name.LocalName + "Response", new XElement(Tns + call.Name.LocalName + "Result", result));
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>BotStore.exe --port=8731 --account=user:pass [--account=...]</summary>
        public static void Main(string[] args)
        {
            int port = 8731;
            var accounts = new Dictionary<string, string>();
            foreach (string a in args)
            {
                if (a.StartsWith("--port=")) port = int.Parse(a.Substring(7));
                else if (a.StartsWith("--account=")) { string[] p = a.Substring(10).Split(new[] { ':' }, 2); accounts[p[0]] = p[1]; }
            }
            using (var server = new BotStoreServer(port, accounts))
            {
                server.Start();
                Console.WriteLine("BotStore stand-in on http://127.0.0.1:" + port + "/BotStore.asmx; Ctrl+C stops it");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
