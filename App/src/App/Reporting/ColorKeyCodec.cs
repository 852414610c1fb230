/*
 * Provides three nested helpers for keyed configuration data. ElementNode is a named node that
 * keeps its entries in an EntryTable keyed by entry name. ConfigParser is a collection of
 * ElementNodes keyed by each node's Name. KeyValueWriter holds formatting settings, and its Indent
 * setter rebuilds a buffer of spaces. Most work goes through small static helpers that cast their
 * object parameters to the concrete types and forward the call. Static and instance constructors
 * run the Bootstrap and Startup initialization before other work on the type.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Reporting
{
internal sealed partial class ColorKeyCodec
{
  internal partial class TextHelpers : IDisposable
  {
    /// <summary>
    /// Casts to StringBuilder and returns the same builder, so calls can be chained; any other
    /// argument type throws InvalidCastException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object AppendChar(object builder, char character)
    {
      return ((StringBuilder)builder).Append(character);
    }

    /// <summary>
    /// Returns the next character as an int, or -1 at end of input, as TextReader.Read does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int ReadChar(object reader)
    {
      return ((TextReader)reader).Read();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Warmup()
    {
      Bootstrap.AppInitializer.Initialize();
    }
  }

  internal sealed partial class ElementNode
  {
    /// <summary>
    /// Holds ConfigEntry objects keyed by entry name, and can also be read by position through
    /// GetEntry.
    /// </summary>
    private EntryTable entries;

    private string name;

    private string nodeValue;

    private int unnamedCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ElementNode(string name, string value)
    {
      // The table is created and the name is set to empty before InitializeNode(this) runs, so
      // that call sees a usable but unnamed node; the real name and value are assigned only
      // afterwards.
      TraceInit();
      entries = new EntryTable();
      this.name = "";
      InitializeNode(this);
      this.name = name;
      nodeValue = value;
    }

    /// <summary>
    /// Chains to the two-argument constructor with a null value, so PrepareRuntime runs once in
    /// TraceInit and again here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ElementNode(string name) : this(name, null)
    {
      Startup.ModuleInitializer.PrepareRuntime();
    }

    public string Name
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return name;
      }
    }

    public string Value
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return nodeValue;
      }
    }

    public int EntryCount
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return CountOf(entries);
      }
    }

    /// <summary>
    /// Returns null both for a missing key and for an entry whose value is null; call HasEntry to
    /// tell the two apart.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string FindValue(string key)
    {
      string result = null;
      if (HasEntry(key))
      {
        ConfigEntry entry = (ConfigEntry)GetByKey(entries, key);
        result = entry.GetValue();
      }
      return result;
    }

    /// <summary>
    /// Index is positional over every entry, including comment-kind entries that GetEntryNames
    /// leaves out.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ConfigEntry GetEntryAt(int index)
    {
      return (ConfigEntry)GetByIndex(entries, index);
    }

    /// <summary>
    /// Walks the table by position and keeps only EntryKind.Key names. For example, entries "a"
    /// (Key), an auto-named comment, and "b" (Key) give ["a","b"] in table order. An empty table
    /// gives a zero-length array.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string[] GetEntryNames()
    {
      ArrayList names = new ArrayList();
      ConfigEntry entry = null;
      for (int i = 0; i < CountOf(entries); i++)
      {
        entry = (ConfigEntry)entries.GetEntry(i);
        if (entry.GetKind() == EntryKind.Key)
        {
          ListAdd(names, entry.Name);
        }
      }
      string[] result = new string[names.Count];
      ListCopyTo(names, result, 0);
      return result;
    }

    /// <summary>
    /// Depends on the table indexer returning null for an absent key instead of throwing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasEntry(string key)
    {
      return !(entries[key] == null);
    }

    /// <summary>
    /// A new key becomes a Key-kind entry. An existing key has both its value and comment
    /// overwritten, even with a null comment, and keeps its original kind.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddOrUpdateEntry(string key, string value, string comment)
    {
      ConfigEntry entry = null;
      if (!HasEntry(key))
      {
        entry = new ConfigEntry(key, value, EntryKind.Key, comment);
        TableAdd(entries, key, entry);
        return;
      }
      entry = (ConfigEntry)GetByKey(entries, key);
      SetEntryValue(entry, value);
      SetEntryDetail(entry, comment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateEntryValue(string key, string value)
    {
      ConfigEntry entry = null;
      if (!HasEntry(key))
      {
        // Entries created through this path start with no comment.
        entry = new ConfigEntry(key, value, EntryKind.Key, null);
        TableAdd(entries, key, entry);
        return;
      }
      entry = (ConfigEntry)GetByKey(entries, key);
      // Only the value changes; an existing entry keeps its comment.
      SetEntryValue(entry, value);
    }

    /// <summary>
    /// The key is a resource prefix followed by the counter, so successive calls end in 0, 1, 2 and
    /// so on. The entry has a null value and Comment kind, so GetEntryNames skips it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddAutoNamedEntry(string comment)
    {
      string key = string.Concat(StringResources.Resolver.GetString(3152), unnamedCount);
      ConfigEntry entry = new ConfigEntry(key, null, EntryKind.Comment, comment);
      TableAdd(entries, key, entry);
      // The counter advances only after TableAdd returns, so if the add throws, the next call
      // reuses the same suffix.
      unnamedCount++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEntry()
    {
      // Adds an auto-named comment entry that has no comment text.
      AddAutoNamedEntry(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEntry(string key)
    {
      // A missing key is ignored instead of being passed to the table.
      if (HasEntry(key))
      {
        TableRemove(entries, key);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ElementNode()
    {
      // Runs the application initializer before the first use of the type.
      Bootstrap.AppInitializer.Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void TraceInit()
    {
      Startup.ModuleInitializer.PrepareRuntime();
    }

    /// <summary>
    /// This and the static helpers below only cast their object arguments to EntryTable, ArrayList
    /// or ConfigEntry and forward the call; an argument of the wrong type throws
    /// InvalidCastException.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int CountOf(object table)
    {
      return ((EntryTable)table).Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetByKey(object table, object key)
    {
      return ((EntryTable)table)[key];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetByIndex(object table, int index)
    {
      return ((EntryTable)table).GetEntry(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int ListAdd(object list, object item)
    {
      return ((ArrayList)list).Add(item);
    }

    /// <summary>
    /// Copies into the destination starting at the given index; GetEntryNames sizes its array to
    /// names.Count and starts at 0, so the copy fills it exactly.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void ListCopyTo(object list, object array, int index)
    {
      ((ArrayList)list).CopyTo((Array)array, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetEntryValue(object entry, object value)
    {
      ((ConfigEntry)entry).SetValue((string)value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SetEntryDetail(object entry, object detail)
    {
      ((ConfigEntry)entry).SetDetail((string)detail);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void TableAdd(object table, object key, object value)
    {
      ((EntryTable)table).Add(key, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void TableRemove(object table, object key)
    {
      ((EntryTable)table).Remove(key);
    }
  }

  internal partial class ConfigParser : ICollection, IEnumerable
  {
    /// <summary>
    /// Maps each node's Name to the node itself; the integer indexer reads the same table by
    /// position.
    /// </summary>
    private EntryTable table;

    public ElementNode this[int index]
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return (ElementNode)GetItemAt(table, index);
      }
    }

    public ElementNode this[string name]
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        // A name that is not present gets whatever the table indexer returns; HasEntry in
        // ElementNode relies on that being null.
        return (ElementNode)GetByKey(table, name);
      }
    }

    public int Count
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return CountOf(table);
      }
    }

    public object SyncRoot
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return table.SyncRoot;
      }
    }

    public bool IsSynchronized
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return IsTableSynchronized(table);
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Add(ElementNode node)
    {
      // The duplicate check runs before the add, so a rejected node leaves the collection
      // unchanged; the exception message comes from a string resource.
      if (TableContains(table, GetSectionName(node)))
      {
        throw new ArgumentException((string)GetString(3172));
      }

      TableAdd(table, GetSectionName(node), node);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Remove(string name)
    {
      // Unlike ElementNode.RemoveEntry, this does not check for the key first and passes it
      // straight to the table.
      table.Remove(name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyTo(Array array, int index)
    {
      TableCopyTo(table, array, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyTo(ElementNode[] array, int index)
    {
      // Both CopyTo overloads end in the table's CopyTo; this one goes through the ICollection
      // interface.
      CollectionCopyTo(table, array, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator GetEnumerator()
    {
      // The enumerator comes from EntryTable.CreateEnumerator and is cast to IEnumerator.
      return (IEnumerator)GetTableEnumerator(table);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ConfigParser()
    {
      // Runtime preparation runs first, then the table is created before
      // InitializeCollection(this), so that call sees an empty but usable collection.
      TraceInit();
      table = new EntryTable();
      InitializeCollection(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static ConfigParser()
    {
      Bootstrap.AppInitializer.Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetItemAt(object table, int index)
    {
      return ((EntryTable)table).GetEntry(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetByKey(object table, object key)
    {
      return ((EntryTable)table)[key];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static int CountOf(object table)
    {
      return ((EntryTable)table).Count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool IsTableSynchronized(object table)
    {
      return ((EntryTable)table).IsSynchronized;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static bool TableContains(object table, object key)
    {
      return ((EntryTable)table).Contains(key);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetString(int index)
    {
      return StringResources.Resolver.GetString(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetSectionName(object node)
    {
      return ((ElementNode)node).Name;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void TableAdd(object table, object key, object value)
    {
      ((EntryTable)table).Add(key, value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void TableCopyTo(object table, object array, int index)
    {
      ((EntryTable)table).CopyTo((Array)array, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void CollectionCopyTo(object table, object array, int index)
    {
      ((ICollection)table).CopyTo((Array)array, index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static object GetTableEnumerator(object table)
    {
      return ((EntryTable)table).CreateEnumerator();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void TraceInit()
    {
      Startup.ModuleInitializer.PrepareRuntime();
    }
  }

  internal partial class KeyValueWriter : IDisposable
  {
    /// <summary>
    /// Kept in step with buffer, which holds exactly this many spaces.
    /// </summary>
    private int indentLevel;

    private bool quoteValues;

    private WriterState state;

    private char separator;

    private char keyValueSeparator;

    private TextWriter writer;

    private string lineTerminator;

    private StringBuilder buffer;

    private Stream stream;

    private bool disposed;

    public int Indent
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return indentLevel;
      }
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        // A negative value is rejected before any field changes, so a failed set leaves the
        // current indent and buffer as they were.
        if (value < 0)
        {
          throw new ArgumentException((string)GetText(3226));
        }

        indentLevel = value;
        // The buffer is cleared and refilled instead of adjusted, so setting Indent to 3 leaves
        // exactly three spaces whatever the earlier value was.
        buffer.Remove(0, buffer.Length);
        for (int i = 0; i < value; i++)
        {
          AppendChar(buffer, ' ');
        }
      }
    }

    public bool QuoteValues
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return quoteValues;
      }
      [MethodImpl(MethodImplOptions.NoInlining)]
      set
      {
        quoteValues = value;
      }
    }

    /// <summary>
    /// Read-only here; nothing in this class assigns state.
    /// </summary>
    public WriterState State
    {
      [MethodImpl(MethodImplOptions.NoInlining)]
      get
      {
        return state;
      }
    }
  }
}
}
