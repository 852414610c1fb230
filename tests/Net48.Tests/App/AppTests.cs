/*
 * Exercises pieces of the App program. These are the ColorKeyCodec key/value text writer and its
 * states, the section and entry model, the ordered entry table, the layout of the generated keys,
 * and BotLoader working against a local BotStoreServer. The writer tests make a fixed sequence of
 * calls and compare the exact text. The model tests check that names, positions and values stay
 * consistent through adds, updates and removes. The loader test sets a server URL and a registry
 * account before it uses the shared loader, and removes the account afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using App.Reporting;
using CyneRex.ProjectPublications;
using Microsoft.Win32;
using Xunit;

namespace Net48.Tests
{
    public class KeyValueWriterTests
    {
        [Fact]
        public void WritesCommentsSectionsKeysAndEmptyLines()
        {
            var text = new StringWriter();
            var w = new ColorKeyCodec.KeyValueWriter(text);
            w.WriteComment("top");
            // A comment written before any section leaves the writer in the BeforeFirstSection
            // state.
            Assert.Equal(ColorKeyCodec.WriterState.BeforeFirstSection, w.State);
            w.WriteSection("S", "note");
            // Indent prefixes the following key lines. With QuoteValues set, the value is written
            // in quotes and the third argument follows it as a trailing comment, as the expected
            // text shows.
            w.Indent = 2;
            w.WriteKeyValue("k", "v\n1");
            w.QuoteValues = true;
            w.WriteKeyValue("p", "n", "c");
            w.Indent = 0;
            // An empty line after a section keeps the writer in the Section state.
            w.WriteEmptyLine();
            Assert.Equal(ColorKeyCodec.WriterState.Section, w.State);
            Assert.Equal(";320top3284" + "3292S3298320;320note3284" + "  k320=320v\n13284" + "  p320=320\"n\"320;320c3284" + "3284", text.ToString());
        }

        [Fact]
        public void KeyBeforeSectionNegativeIndentAndClosedWriterAreRefused()
        {
            var w = new ColorKeyCodec.KeyValueWriter(new StringWriter());
            // An empty line before any section does not open one, so a key written now still
            // throws.
            w.WriteEmptyLine();
            Assert.Throws<InvalidOperationException>(() => w.WriteKeyValue("k", "v"));
            Assert.Throws<ArgumentException>(() => w.Indent = -1);
            // After Close the state is Closed and any further write throws
            // InvalidOperationException.
            w.Close();
            Assert.Equal(ColorKeyCodec.WriterState.Closed, w.State);
            Assert.Throws<InvalidOperationException>(() => w.WriteSection("S"));
        }

        [Fact]
        public void DisposeClosesTheBaseStreamOfAStreamWriter()
        {
            var stream = new MemoryStream();
            var w = new ColorKeyCodec.KeyValueWriter(new StreamWriter(stream));
            // GetBaseStream returns the stream behind a StreamWriter, and disposing the writer
            // closes that stream, so it can no longer be written.
            Assert.Same(stream, w.GetBaseStream());
            w.Dispose();
            Assert.False(stream.CanWrite);
        }
    }

    public class ConfigModelTests
    {
        [Fact]
        public void SectionEntriesAddUpdateFindRemoveAndAutoNamedComments()
        {
            var s = new ColorKeyCodec.ElementNode("S");
            s.AddOrUpdateEntry("a", "1", "c");
            s.AddEntry();
            s.AddAutoNamedEntry("note");
            s.UpdateEntryValue("b", "2");
            // Updating an existing name replaces its value in place. The count stays at four, and
            // only a and b come back from GetEntryNames, since the blank entry and the comment are
            // not listed.
            s.AddOrUpdateEntry("a", "3", null);
            Assert.Equal(4, s.EntryCount);
            Assert.Equal(new[] { "a", "b" }, s.GetEntryNames());
            Assert.Equal("3", s.FindValue("a"));
            Assert.Equal("31520", s.GetEntryAt(1).Name);
            // The entry added by AddAutoNamedEntry is a comment entry.
            Assert.Equal(ColorKeyCodec.EntryKind.Comment, s.GetEntryAt(2).GetKind());
            s.RemoveEntry("a");
            // Removing a missing name is ignored. Removing a shifts the later entries down, so b
            // moves from position 3 to 2.
            s.RemoveEntry("missing");
            Assert.Null(s.FindValue("a"));
            Assert.Equal("b", s.GetEntryAt(2).Name);
        }

        [Fact]
        public void SectionsByNameAndPositionAndADuplicateNameIsRefused()
        {
            var c = new ColorKeyCodec.ConfigParser();
            c.Add(new ColorKeyCodec.ElementNode("one"));
            c.Add(new ColorKeyCodec.ElementNode("two"));
            // Adding a second section with an existing name throws ArgumentException.
            var e = Assert.Throws<ArgumentException>(() => c.Add(new ColorKeyCodec.ElementNode("one")));
            Assert.Equal("3172", e.Message);
            c.Remove("one");
            // After the removal the remaining section can be reached by position and by name.
            // Enumeration yields DictionaryEntry items keyed by section name.
            Assert.Single(c);
            Assert.Equal("two", c[0].Name);
            Assert.Same(c[0], c["two"]);
            foreach (DictionaryEntry d in c) Assert.Equal("two", d.Key);
        }

        [Fact]
        public void TableIndexerOverwriteKeepsOrderAndBothStoresInStep()
        {
            // Assigning an existing key through the indexer overwrites the value but keeps the
            // key's first position. So index 0 returns 3, the keys stay a then b, and the count
            // stays 2.
            IDictionary t = new ColorKeyCodec.EntryTable();
            t["a"] = 1;
            t["b"] = 2;
            t["a"] = 3;
            var table = (ColorKeyCodec.EntryTable)t;
            Assert.Equal(3, table.GetEntry(0));
            Assert.Equal(3, t["a"]);
            Assert.Equal(new object[] { "a", "b" }, new ArrayList(t.Keys).ToArray());
            Assert.Equal(2, t.Count);
            // The IDictionary indexer treats 0 as a key, not a position, so it returns null.
            Assert.Null(t[0]);
        }
    }

    public class HardwareKeyTests
    {
        // 996 and 990 are hidden strings; with them as their ids each segment reads "996996990".
        [Theory]
        [InlineData(true, true, true, true, "996996990")]
        [InlineData(false, false, false, false, "1004")]
        public void KeysHaveTheDocumentedShape(bool a, bool b, bool c, bool d, string first)
        {
            // A cleared first flag starts from the stored string 1004 in place of the first segment.
            string shape = "^" + first + "(996996990){3}996996$";
            // Both key builders are matched against the same pattern, so they must produce the
            // same layout for the same flags.
            Assert.Matches(shape, ColorKeyCodec.BuildKeyFromFlags(a, b, c, d));
            Assert.Matches(shape, ColorKeyCodec.BuildAlternateKey(a, b, c, d));
        }
    }

    public class BotLoaderTests
    {
        /// <summary>
        /// Registry path under the current user that the test writes the account values to; the
        /// whole subtree is deleted at the end.
        /// </summary>
        private const string AccountKey = @"Software\aXvdl8EUMPRIZLlJFOimQphZ1LUjscoi5lVocuOAqlLclnJ9QVlg4CD1ErO7I+";

        /// <summary>
        /// Binding to port 0 lets the system pick a free port, which is read back and then
        /// released. Another process could take it before the server binds it.
        /// </summary>
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ListsCreatesAndUploadsWithTheRegistryAccount()
        {
            int port = FreePort();
            using (var server = new BotStore.BotStoreServer(port, new Dictionary<string, string> { { "alice", "secret" } }))
            {
                server.Start();
                // The loader is pointed at the local server through the BOTSTORE_URL environment
                // variable. The variable is set for the whole test process and is not reset here.
                Environment.SetEnvironmentVariable("BOTSTORE_URL", "http://127.0.0.1:" + port + "/BotStore.asmx");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AccountKey))
                {
                    k.SetValue("UserName", "alice");
                    k.SetValue("Password", "secret");
                }
                try
                {
                    // The loader is reached through its shared Instance after the URL and the
                    // account values are in place.
                    var loader = BotLoader.Instance;
                    Assert.Empty(loader.GetBotsAsync().Result);
                    string id = loader.CreateBotAsync("Bot", "bot.xmlz", "new").Result;
                    // The first upload returns "1" as a string. The listing then shows version 1
                    // and the upload's comment, not the one given at creation.
                    Assert.Equal("1", loader.UploadBotContentAsync(int.Parse(id), "<bot/>", "up").Result);
                    var bot = Assert.Single(loader.GetBotsAsync().Result);
                    Assert.Equal(new object[] { int.Parse(id), "Bot", "bot.xmlz", "up", 1 }, new object[] { bot.Id, bot.Name, bot.FileName, bot.Comment, bot.Version });
                }
                finally
                {
                    // The account subtree is removed even when an assertion fails.
                    Registry.CurrentUser.DeleteSubKeyTree(AccountKey);
                }
            }
        }
    }
}
