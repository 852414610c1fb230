/*
 * Holds the data model behind the codec's configuration text: entries that are keys or comment
 * lines, writer states, and an insertion-ordered dictionary. EntryTable keeps every pair twice, in
 * a Hashtable for lookups and in an ArrayList for order, and every mutation updates both so they
 * stay in step. Its enumerators walk the list, so iteration follows insertion order, while
 * Contains goes through the hash. The Initialize hooks ignore their argument and only ask
 * Startup.ModuleInitializer to prepare the runtime.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace App.Reporting
{
internal sealed partial class ColorKeyCodec
{
  internal partial class TextHelpers
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dispose()
    {
      // Nothing is held: the helpers are static.
    }
  }

  internal enum EntryKind
  {
    Key,
    Comment
  }

  internal enum WriterState
  {
    Start,
    BeforeFirstSection,
    Section,
    Closed
  }

  /// <summary>
  /// One line of a section: a key with its value, or an auto-named comment line.
  /// </summary>
  internal sealed class ConfigEntry
  {
    private string value;

    private string comment;

    private EntryKind kind;

    /// <summary>
    /// The values are stored exactly as given; nothing is validated or trimmed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ConfigEntry(string name, string value, EntryKind kind, string comment)
    {
      Name = name;
      this.value = value;
      this.kind = kind;
      this.comment = comment;
    }

    /// <summary>
    /// The setter is private and only the constructor assigns it, so an entry's name is fixed once
    /// the entry is created.
    /// </summary>
    public string Name { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetValue()
    {
      return value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetValue(string value)
    {
      this.value = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDetail(string comment)
    {
      this.comment = comment;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public EntryKind GetKind()
    {
      return kind;
    }
  }

  internal sealed partial class ElementNode
  {
    /// <summary>
    /// The node argument is never read; the call only makes sure the runtime has been prepared.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void InitializeNode(object node)
    {
      Startup.ModuleInitializer.PrepareRuntime();
    }
  }

  internal partial class ConfigParser
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void InitializeCollection(object collection)
    {
      Startup.ModuleInitializer.PrepareRuntime();
    }
  }

  internal sealed partial class EntryTable
  {
    public EntryTable()
    {
      table = new Hashtable();
      entries = new ArrayList();
    }

    /// <summary>
    /// Returns the table itself, so callers that lock SyncRoot are locking the table object.
    /// </summary>
    public object SyncRoot
    {
      get { return this; }
    }

    /// <summary>
    /// Builds a new list on each call, in insertion order; later changes to the table do not show
    /// up in a result already returned.
    /// </summary>
    public ICollection Values
    {
      get
      {
        ArrayList values = new ArrayList();
        for (int i = 0; i < entries.Count; i++)
        {
          values.Add(((DictionaryEntry)entries[i]).Value);
        }
        return values;
      }
    }

    public void Add(object key, object value)
    {
      // Hashtable.Add throws on a duplicate key before the list is touched, so both stores stay in step.
      table.Add(key, value);
      entries.Add(new DictionaryEntry(key, value));
    }

    /// <summary>
    /// Finds the position with a linear scan first; a key that is absent leaves both stores
    /// untouched.
    /// </summary>
    public void Remove(object key)
    {
      int index = IndexOfKey(key);
      if (index < 0)
      {
        return;
      }
      table.Remove(key);
      entries.RemoveAt(index);
    }

    public bool Contains(object key)
    {
      return table.Contains(key);
    }

    public void Clear()
    {
      table.Clear();
      entries.Clear();
    }

    public void CopyTo(Array array, int index)
    {
      entries.CopyTo(array, index);
    }

    /// <summary>
    /// Enumerates the entries as DictionaryEntry items in insertion order.
    /// </summary>
    public IEnumerator CreateEnumerator()
    {
      return new Enumerator(entries);
    }

    IDictionaryEnumerator IDictionary.GetEnumerator()
    {
      return new Enumerator(entries);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new Enumerator(entries);
    }

    /// <summary>
    /// Compares using the stored key's own Equals, one entry at a time, so a removal costs time in
    /// proportion to the entry count.
    /// </summary>
    private int IndexOfKey(object key)
    {
      for (int i = 0; i < entries.Count; i++)
      {
        if (((DictionaryEntry)entries[i]).Key.Equals(key))
        {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// These static helpers take the list or table as object and cast it, so any other type throws
    /// InvalidCastException.
    /// </summary>
    internal static int ListCount(object list)
    {
      return ((ArrayList)list).Count;
    }

    internal static object ListItemAt(object list, int index)
    {
      return ((ArrayList)list)[index];
    }

    internal static void SetListItem(object list, int index, object value)
    {
      ((ArrayList)list)[index] = value;
    }

    internal static void SetTableItem(object table, object key, object value)
    {
      ((Hashtable)table)[key] = value;
    }

    internal static bool TableContainsKey(object table, object key)
    {
      return ((Hashtable)table).Contains(key);
    }

    private sealed class Enumerator : IDictionaryEnumerator
    {
      private readonly ArrayList list;

      /// <summary>
      /// Starts before the first entry; reading Entry before MoveNext indexes -1 and throws.
      /// </summary>
      private int index = -1;

      public Enumerator(ArrayList list)
      {
        this.list = list;
      }

      public DictionaryEntry Entry
      {
        get { return (DictionaryEntry)list[index]; }
      }

      public object Key
      {
        get { return Entry.Key; }
      }

      public object Value
      {
        get { return Entry.Value; }
      }

      public object Current
      {
        get { return Entry; }
      }

      public bool MoveNext()
      {
        // Pre-increment moves first and then tests: with two entries the calls return true, true,
        // false.
        return ++index < list.Count;
      }

      public void Reset()
      {
        index = -1;
      }
    }
  }
}
}
