/*
 * Loads Instructions.dll from the program's own folder by reflection and creates its one concrete
 * ProductInstallInstructionBase subclass. It then fills in the values a host hands over and reads
 * everything back through the base class's public members. Each object is printed by Describe,
 * which lists its properties by reflection, so new action or requirement types print without
 * changes here.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using InstInterface;

// Does the installer host's part: loads Instructions.dll, reads the description, requirements and shortcuts, and prints
// each action list with its start percentages. Nothing is installed.
// Usage: InstructionsExample.exe [<install dir> [<old install dir to update, old style>]]
internal static class Program
{
    private static void Main(string[] args)
    {
        var assembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Instructions.dll"));
        // Single throws InvalidOperationException when the DLL holds no concrete subclass or more
        // than one, so exactly one instruction set must be compiled into it.
        var type = assembly.GetTypes().Single(t => typeof(ProductInstallInstructionBase).IsAssignableFrom(t) && !t.IsAbstract);
        var instruction = (ProductInstallInstructionBase)Activator.CreateInstance(type);
        // These host values are set before any list is read, because the base class expects them
        // to be in place before the lists are asked for.
        instruction.InstallProductPath = args.Length > 0 ? args[0] : @"C:\Program Files\CyneRex\ZenvalorDroid\";
        // A second argument supplies an old-style installed product, so the update and uninstall
        // lists see something to replace; without it UpdatedProduct stays null, as on a fresh
        // install.
        if (args.Length > 1)
            instruction.UpdatedProduct = new InstalledProduct { InstallDir = args[1], OldInstallStyle = true, RegistryPath = @"Software\CyneRex\ZenvalorDroid" };

        // GetCustomParam gives null for a parameter that was never added, and the concatenation
        // then prints nothing after the colon.
        Console.WriteLine("IsNeedProxifierLicense: " + instruction.GetCustomParam("IsNeedProxifierLicense"));
        var description = instruction.ProductDescription;
        Console.WriteLine("Description: " + Describe(description) + (description.Icon != null ? $" Icon={description.Icon.Width}x{description.Icon.Height}" : ""));
        Console.WriteLine("AppData: " + instruction.ProductAppDataPath);
        Console.WriteLine("Requirements:");
        instruction.GetRequirements().ForEach(r => Console.WriteLine("  " + Describe(r)));
        Print("Install", instruction.GetInstallActions());
        Print("Uninstall", instruction.GetUninstallActions());
        Print("Update", instruction.GetUpdateActions());
        Print("Reinstall", instruction.GetReinstallActions());
        Console.WriteLine("Shortcuts:");
        instruction.GetProductShortcuts().ForEach(s => Console.WriteLine("  " + Describe(s)));
        Console.WriteLine("Run after install: " + Describe(instruction.GetRunAfterProcess()));
        // PostActions runs last, after every list and the run-after entry have been read.
        instruction.PostActions();
    }

    private static void Print(string name, System.Collections.Generic.List<InstInterface.InstallerActions.InstallerAction> actions)
    {
        Console.WriteLine(name + " actions:");
        // The ",3" alignment pads the percent to three characters, so 5 prints as "  5%" and 100
        // as "100%"; Describe leaves StartPercent out so it is not shown twice.
        actions.ForEach(a => Console.WriteLine($"  {a.StartPercent,3}% " + Describe(a)));
    }

    // Type name and every set property, lists joined.
    private static string Describe(object value)
    {
        // StartPercent and Icon are printed elsewhere, and delegates such as CustomAction.DoFunc
        // are skipped. Null values and empty collections are dropped, so an unfilled
        // GetFileListAction.PathList does not appear. Non-string sequences print as a list, e.g.
        // PathList {a, b} gives "RemoveFilesAction PathList=[a, b]".
        var properties = value.GetType().GetProperties()
            .Where(p => p.Name != "StartPercent" && p.Name != "Icon" && !typeof(Delegate).IsAssignableFrom(p.PropertyType))
            .Select(p => new { p.Name, Value = p.GetValue(value) })
            .Where(p => p.Value != null && !(p.Value is ICollection c && c.Count == 0))
            .Select(p => p.Name + "=" + (p.Value is IEnumerable e && !(p.Value is string) ? "[" + string.Join(", ", e.Cast<object>()) + "]" : p.Value));
        return value.GetType().Name + " " + string.Join(" ", properties);
    }
}
