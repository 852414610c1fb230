// Example for App: writes an INI document, builds a section model, prints the machine keys, and with
// "bots <user> <password>" stores the account in the registry and lists/creates/uploads bots on the bot store
// at BOTSTORE_URL; with "form <seconds>" shows ProgressForm for that long.
using System;
using System.IO;
using System.Windows.Forms;
using App.Reporting;
using CyneRex.ProjectPublications;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        var text = new StringWriter();
        // Everything is written into the in-memory StringWriter, which is printed once the writer
        // has been closed.
        var writer = new ColorKeyCodec.KeyValueWriter(text);
        writer.WriteComment("example document");
        writer.WriteSection("General");
        writer.WriteKeyValue("name", "value");
        // QuoteValues is switched on between the two writes, so only the "quoted" entry is written
        // with it; "name" was written before.
        writer.QuoteValues = true;
        writer.WriteKeyValue("quoted", "text", "note");
        writer.WriteEmptyLine();
        writer.Close();
        Console.WriteLine("INI:\n" + text);

        var sections = new ColorKeyCodec.ConfigParser();
        var section = new ColorKeyCodec.ElementNode("General", "section note");
        section.AddOrUpdateEntry("name", "value", null);
        section.AddAutoNamedEntry("a comment");
        section.UpdateEntryValue("name", "changed");
        sections.Add(section);
        // sections[0] and sections["General"] reach the one section added, first by position and
        // then by name; the value of "name" is read after UpdateEntryValue has run.
        Console.WriteLine("Model: {0} section(s); [{1}] keys {2}, entries {3}, name = {4}", sections.Count, sections[0].Name,
            string.Join(",", sections["General"].GetEntryNames()), section.EntryCount, section.FindValue("name"));

        Console.WriteLine("Key: " + ColorKeyCodec.BuildKeyFromFlags(true, true, true, true));
        Console.WriteLine("Alternate key: " + ColorKeyCodec.BuildAlternateKey(true, false, true, false));

        // Bot mode needs exactly three arguments, so "bots" with only a user name falls through to
        // the form check.
        if (args.Length == 3 && args[0] == "bots")
        {
            // CreateSubKey opens the key or creates it, and the using block closes it before the
            // bot store is called.
            using (RegistryKey account = Registry.CurrentUser.CreateSubKey(@"Software\aXvdl8EUMPRIZLlJFOimQphZ1LUjscoi5lVocuOAqlLclnJ9QVlg4CD1ErO7I+"))
            {
                account.SetValue("UserName", args[1]);
                account.SetValue("Password", args[2]);
            }
            // .Result blocks, and a failed call surfaces as an uncaught AggregateException. The
            // returned id is a string, and int.Parse throws FormatException on any non-numeric id.
            string id = BotLoader.Instance.CreateBotAsync("Example bot", "example.xmlz", "created by the example").Result;
            Console.WriteLine("Created bot " + id + "; upload -> version " + BotLoader.Instance.UploadBotContentAsync(int.Parse(id), "<bot/>", "first upload").Result);
            foreach (var bot in BotLoader.Instance.GetBotsAsync().Result)
                Console.WriteLine("Bot {0}: {1} ({2}) v{3} - {4}", bot.Id, bot.Name, bot.FileName, bot.Version, bot.Comment);
        }
        if (args.Length == 2 && args[0] == "form")
        {
            var form = new MessageBoxUi.ProgressForm();
            // The argument is seconds and Interval is milliseconds, so "form 5" gives 5000; "form
            // 0" throws, since a Windows Forms timer needs an interval above zero.
            var timer = new Timer { Interval = int.Parse(args[1]) * 1000 };
            // Closing the form ends Application.Run, which lets Main return 0.
            timer.Tick += (s, e) => form.Close();
            timer.Start();
            Application.Run(form);
        }
        return 0;
    }
}
