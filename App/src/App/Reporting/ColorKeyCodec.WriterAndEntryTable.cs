/*
 * Writes line-based text made of section headers, key/value lines and comment lines to a
 * TextWriter, and keeps an insertion-ordered key/value table. The writer tracks a state: Start,
 * then BeforeFirstSection after a blank or comment line, then Section after a header, and Closed
 * after Close. Key/value lines are accepted only in the Section state. Every line goes through
 * WriteLineInternal, then WriteInternal, which puts the buffer contents in front and the line
 * terminator after it. The static helpers wrap framework calls behind object-typed parameters.
 * EntryTable stores each pair twice, in a Hashtable for lookup and in an ArrayList of
 * DictionaryEntry for order, and changes both together.
 */
using System;  
using System.Collections;  
using System.IO;  
using System.Text;  
using System.Runtime.CompilerServices;  

namespace App.Reporting
{
	internal sealed partial class ColorKeyCodec
	{
		internal partial class KeyValueWriter : IDisposable
		{
			/// <summary>
			/// The separator opens comment lines and trailing notes; the constructor sets it to
			/// ';'.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public char GetSeparator()
			{
				return this.separator;
			}

			/// <summary>
			/// Each line reads this field when it is written, so a change only affects lines
			/// written afterwards.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SetSeparator(char value)
			{
				this.separator = value;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public char GetKeyValueSeparator()
			{
				return this.keyValueSeparator;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SetKeyValueSeparator(char value)
			{
				this.keyValueSeparator = value;
			}

			/// <summary>
			/// This is null unless the constructor was given a StreamWriter.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public Stream GetBaseStream()
			{
				return this.stream;
			}

			/// <summary>
			/// InitializeLookup runs before any field is set. The base stream of a StreamWriter is
			/// kept so that Dispose can close it as well.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public KeyValueWriter(TextWriter textWriter)
			{
				ColorKeyCodec.KeyValueWriter.InitializeLookup();
				this.separator = ';';
				this.keyValueSeparator = '=';
				this.lineTerminator = (string)ColorKeyCodec.KeyValueWriter.GetText(3284);
				this.buffer = new StringBuilder();
				this.writer = textWriter;
				StreamWriter streamWriter = textWriter as StreamWriter;
				if (streamWriter != null)
				{
					this.stream = (Stream)ColorKeyCodec.KeyValueWriter.GetStreamBase(streamWriter);
				}
			}

			/// <summary>
			/// Close marks the writer Closed, so every later write method throws through
			/// EnsureNotClosed. It does not set the disposed flag.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Close()
			{
				ColorKeyCodec.KeyValueWriter.CloseWriter(this.writer);
				this.state = ColorKeyCodec.WriterState.Closed;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Flush()
			{
				ColorKeyCodec.KeyValueWriter.FlushWriter(this.writer);
			}

			/// <summary>
			/// This returns whatever the wrapped writer reports; for a StringWriter that is the
			/// text written so far.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public override string ToString()
			{
				return this.writer.ToString();
			}

			/// <summary>
			/// Writes a section header, which is the only kind of line (with its overload) that
			/// moves the writer into the Section state. Key/value lines are refused until one of
			/// them has run.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteSection(string name)
			{
				this.EnsureNotClosed();
				this.state = ColorKeyCodec.WriterState.Section;
				this.WriteLineInternal((string)ColorKeyCodec.KeyValueWriter.ConcatThree(StringResources.Resolver.BVbCN2uCM(3292), name, ColorKeyCodec.KeyValueWriter.GetText(3298)));
			}

			/// <summary>
			/// A section header followed by an optional note; a null comment adds nothing after the
			/// header.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteSection(string name, string comment)
			{
				this.EnsureNotClosed();
				this.state = ColorKeyCodec.WriterState.Section;
				this.WriteLineInternal((string)ColorKeyCodec.KeyValueWriter.ConcatFour(ColorKeyCodec.KeyValueWriter.GetText(3292), name, ColorKeyCodec.KeyValueWriter.GetText(3298), this.FormatComment(comment)));
			}

			/// <summary>
			/// This throws unless a section header has been written. The line is the name,
			/// GetText(320), the key/value separator (default '='), GetText(320) again, and then
			/// the value after Quote.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteKeyValue(string name, string value)
			{
				this.EnsureWritable();
				object[] array = new object[5];
				array[0] = name;
				array[1] = ColorKeyCodec.KeyValueWriter.GetText(320);
				array[2] = this.keyValueSeparator;
				array[3] = ColorKeyCodec.KeyValueWriter.GetText(320);
				array[4] = this.Quote(value);
				this.WriteLineInternal((string)ColorKeyCodec.KeyValueWriter.ConcatArray(array));
			}

			/// <summary>
			/// Same layout as WriteKeyValue(name, value), with the comment as a trailing note.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteKeyValue(string key, string value, string comment)
			{
				this.EnsureWritable();
				object[] array = new object[6];
				array[0] = key;
				array[1] = StringResources.Resolver.BVbCN2uCM(320);
				array[2] = this.keyValueSeparator;
				array[3] = StringResources.Resolver.BVbCN2uCM(320);
				array[4] = this.Quote(value);
				array[5] = this.FormatComment(comment);
				this.WriteLineInternal((string)ColorKeyCodec.KeyValueWriter.ConcatArray(array));
			}

			/// <summary>
			/// A blank line is allowed in any state except Closed. From Start it moves the writer
			/// only to BeforeFirstSection, so it does not allow key/value lines.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteEmptyLine()
			{
				this.EnsureNotClosed();
				if (this.state == ColorKeyCodec.WriterState.Start)
				{
					this.state = ColorKeyCodec.WriterState.BeforeFirstSection;
				}
				this.WriteLineInternal("");
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void WriteComment(string comment)
			{
				this.EnsureNotClosed();
				if (this.state == ColorKeyCodec.WriterState.Start)
				{
					this.state = ColorKeyCodec.WriterState.BeforeFirstSection;
				}
				// A null comment writes an empty line rather than a bare separator.
				if (comment == null)
				{
					this.WriteLineInternal("");
					return;
				}
				// The separator char is boxed and turned into text by string.Concat. With the
				// default settings, the line starts with ';'.
				this.WriteLineInternal((string)ColorKeyCodec.KeyValueWriter.ConcatObjects(this.separator, ColorKeyCodec.KeyValueWriter.GetText(320), comment));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void Dispose()
			{
				ColorKeyCodec.KeyValueWriter.DisposeWriter(this, true);
			}

			/// <summary>
			/// The disposed flag makes repeated calls do nothing. The text writer is closed first,
			/// then the captured base stream. Finalization is suppressed only when disposing is
			/// true, which is the value Dispose() passes.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			protected virtual void Dispose(bool disposing)
			{
				if (this.disposed)
				{
					return;
				}
				ColorKeyCodec.KeyValueWriter.CloseWriter(this.writer);
				if (this.stream != null)
				{
					this.stream.Close();
				}
				this.disposed = true;
				if (disposing)
				{
					ColorKeyCodec.KeyValueWriter.SuppressFinalization(this);
				}
			}

			/// <summary>
			/// When quoting is on, the quotes are added before RemoveMarkers, so the removal runs
			/// over the whole quoted text. A null value then becomes "" because string.Concat
			/// treats null as empty. Without quoting, a null value reaches string.Replace and
			/// throws NullReferenceException.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private string Quote(string value)
			{
				if (this.quoteValues)
				{
					return this.RemoveMarkers((string)ColorKeyCodec.KeyValueWriter.ConcatObjects('"', value, '"'));
				}
				return this.RemoveMarkers(value);
			}

			/// <summary>
			/// Start and BeforeFirstSection both throw InvalidOperationException, so only Section
			/// lets a key/value line through.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private void EnsureWritable()
			{
				this.EnsureNotClosed();
				switch (this.state)
				{
					case ColorKeyCodec.WriterState.Start:
					case ColorKeyCodec.WriterState.BeforeFirstSection:
						throw new InvalidOperationException((string)ColorKeyCodec.KeyValueWriter.GetText(3304));
					case ColorKeyCodec.WriterState.Closed:
						throw new InvalidOperationException((string)ColorKeyCodec.KeyValueWriter.GetText(3366));
					case ColorKeyCodec.WriterState.Section:
						return;
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void EnsureNotClosed()
			{
				if (this.state == ColorKeyCodec.WriterState.Closed)
				{
					throw new InvalidOperationException(StringResources.Resolver.BVbCN2uCM(3366));
				}
			}

			/// <summary>
			/// A null comment returns an empty string, so the overloads with a comment then write
			/// exactly the same line as the overloads without one. Otherwise the result is
			/// GetText(320), the separator, GetText(320) and the value.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			private string FormatComment(string value)
			{
				if (value == null)
				{
					return "";
				}
				object[] array = new object[4];
				array[0] = StringResources.Resolver.BVbCN2uCM(320);
				array[1] = this.separator;
				array[2] = ColorKeyCodec.KeyValueWriter.GetText(320);
				array[3] = value;
				return (string)ColorKeyCodec.KeyValueWriter.ConcatArray(array);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void WriteInternal(string value)
			{
				// The current contents of the buffer go in front of every write, and the buffer is
				// not cleared here.
				ColorKeyCodec.KeyValueWriter.WriteText(this.writer, ColorKeyCodec.KeyValueWriter.ConcatStrings(this.buffer.ToString(), value));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private void WriteLineInternal(string value)
			{
				// The terminator is the resource text that the constructor loads, not a platform
				// newline.
				this.WriteInternal((string)ColorKeyCodec.KeyValueWriter.ConcatStrings(value, this.lineTerminator));
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			private string RemoveMarkers(string value)
			{
				// Every occurrence of the GetText(3410) text is removed from the value, quotes
				// included if they were added.
				return (string)ColorKeyCodec.KeyValueWriter.ReplaceText(value, ColorKeyCodec.KeyValueWriter.GetText(3410), "");
			}

			/// <summary>
			/// The CLR runs this once, before the type is first used, so resources are set up
			/// before any GetText call.
			/// </summary>
			[MethodImpl(MethodImplOptions.NoInlining)]
			static KeyValueWriter()
			{
				ColorKeyCodec.KeyValueWriter.InitializeResources();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object GetText(int id)
			{
				// Every fixed piece of text in the output and in the exception messages is looked
				// up here by its numeric id.
				return StringResources.Resolver.BVbCN2uCM(id);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object AppendChar(object builder, char value)
			{
				return ((StringBuilder)builder).Append(value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool IsTrue()
			{
				return true;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static bool IsFalse()
			{
				return false;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void InitializeLookup()
			{
				Startup.ModuleInitializer.PrepareRuntime();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object GetStreamBase(object streamWriter)
			{
				// The cast throws InvalidCastException when the argument is not a StreamWriter.
				// The other object-typed helpers below cast their arguments in the same way.
				return ((StreamWriter)streamWriter).BaseStream;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void CloseWriter(object textWriter)
			{
				((TextWriter)textWriter).Close();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void FlushWriter(object textWriter)
			{
				((TextWriter)textWriter).Flush();
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ConcatThree(object first, object second, object third)
			{
				return string.Concat((string)first, (string)second, (string)third);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ConcatFour(object first, object second, object third, object fourth)
			{
				return string.Concat((string)first, (string)second, (string)third, (string)fourth);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ConcatArray(object values)
			{
				// string.Concat(object[]) turns each element into text and treats null elements as
				// empty. This lets the key/value arrays mix strings, chars and null comments.
				return string.Concat((object[])values);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ConcatObjects(object first, object second, object third)
			{
				return string.Concat(first, second, third);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void DisposeWriter(object instance, bool disposing)
			{
				((ColorKeyCodec.KeyValueWriter)instance).Dispose(disposing);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void SuppressFinalization(object instance)
			{
				GC.SuppressFinalize(instance);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ConcatStrings(object first, object second)
			{
				return string.Concat((string)first, (string)second);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void WriteText(object textWriter, object value)
			{
				((TextWriter)textWriter).Write((string)value);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static object ReplaceText(object text, object oldValue, object newValue)
			{
				return ((string)text).Replace((string)oldValue, (string)newValue);
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			internal static void InitializeResources()
			{
				Bootstrap.AppInitializer.kLjw4iIsCLsZtxc4lksN0j();
			}
		}

		internal sealed partial class EntryTable : IDictionary, ICollection, IEnumerable
		{
			/// <summary>
			/// The Hashtable serves lookups by key, and entries records insertion order. Every
			/// setter shown updates both, so the table and the list stay in step.
			/// </summary>
			private Hashtable table;

			private ArrayList entries;

			public int Count
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					// Count comes from the ordered list, not from the Hashtable.
					return ListCount(this.entries);
				}
			}

			public bool IsFixedSize
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return false;
				}
			}

			public bool IsReadOnly
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return false;
				}
			}

			public bool IsSynchronized
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					return false;
				}
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public object GetEntry(int index)
			{
				// This returns only the Value part of the entry at the given position in insertion
				// order.
				return ((DictionaryEntry)ListItemAt(this.entries, index)).Value;
			}

			[MethodImpl(MethodImplOptions.NoInlining)]
			public void SetEntry(int index, object value)
			{
				// The index is checked against Count before either store is touched.
				if (index < 0 || index >= this.Count)
				{
					throw new ArgumentOutOfRangeException(StringResources.Resolver.BVbCN2uCM(3416));
				}
				// The key is kept and only the value is replaced. For example, with [(a,1),(b,2)],
				// SetEntry(1,5) gives [(a,1),(b,5)] and table[b] = 5.
				DictionaryEntry entry = (DictionaryEntry)ListItemAt(this.entries, index);
				object key = entry.Key;
				SetListItem(this.entries, index, new DictionaryEntry(key, value));
				SetTableItem(this.table, key, value);
			}

			public object this[object key]
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					// A missing key returns null, because that is how the Hashtable indexer
					// behaves.
					return this.table[key];
				}
				[MethodImpl(MethodImplOptions.NoInlining)]
				set
				{
					// A new key goes through Add and so is placed at the end. An existing key
					// keeps its position: IndexOfKey finds it, and the list entry is replaced in
					// place.
					if (!TableContainsKey(this.table, key))
					{
						this.Add(key, value);
						return;
					}
					SetTableItem(this.table, key, value);
					SetListItem(this.entries, this.IndexOfKey(key), new DictionaryEntry(key, value));
				}
			}

			public ICollection Keys
			{
				[MethodImpl(MethodImplOptions.NoInlining)]
				get
				{
					// This builds a new snapshot in insertion order on every call, so later
					// changes to the table do not show up in a list already returned.
					ArrayList keys = new ArrayList();
					for (int i = 0; i < ListCount(this.entries); i++)
					{
						keys.Add(((DictionaryEntry)this.entries[i]).Key);
					}
					return keys;
				}
			}
		}
	}
}
