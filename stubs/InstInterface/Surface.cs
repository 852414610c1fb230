// Stand-in for the installer host's SDK (InstInterface): descriptions, shortcuts and the host services an instruction
// set calls. They hold values and log to standard error; nothing is installed or changed on the machine.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace InstInterface
{
    public enum ProductTypeEnum { Software }

    public enum ShortcutDestinationEnum { User, Global }

    public class ProductDescription
    {
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string TypeID { get; set; }
        public string BuildId { get; set; }
        public DateTime BuildDate { get; set; }
        public string Version { get; set; }
        public string Locale { get; set; }
        public ProductTypeEnum ProductType { get; set; }
        public string UninstallIconName { get; set; }
        public string HelpLink { get; set; }
        public string URLInfoAbout { get; set; }
        public string URLUpdateInfo { get; set; }
        /// <summary>Size shown in the programs list.</summary>
        public int ProductSize { get; set; }
        public Image Icon { get; set; }
    }

    public class ProductShortcut
    {
        public ShortcutDestinationEnum Destination { get; set; }
        public string Name { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }
    }

    public class RunAfterProcessDesc
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Checked { get; set; }
    }

    public static class Logger
    {
        public enum MessageStatus { INFO, WARNING, ERROR }

        public static void Write(string message)
        {
            Write(message, MessageStatus.INFO);
        }

        public static void Write(string message, MessageStatus status)
        {
            Console.Error.WriteLine("[" + status + "] " + message);
        }
    }

    public static class InstructionProcessor
    {
        /// <summary>The host shows this to the user; here it is logged.</summary>
        public static void InstallProcessError(string caption, string message)
        {
            Logger.Write(caption + ": " + message, Logger.MessageStatus.ERROR);
        }
    }

    public static class ErrorReporting
    {
        /// <summary>The host turns Windows Error Reporting off for the listed programs; here it is logged.</summary>
        public static void DisableErrorReporting(List<string> programs)
        {
            Logger.Write("DisableErrorReporting: " + string.Join(", ", programs.ToArray()));
        }
    }
}
