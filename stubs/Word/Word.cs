// Stand-in for Microsoft Word and its interop assembly (Microsoft.Office.Interop.Word, with Microsoft.Office.Core).
// Word cannot run here, so this holds only the types and members that BrateLio calls.
// A document is a plain text file; a field is written as in Word's field-code view, { MERGEFIELD Naam \* Upper },
// the text between the braces being its code. A line [header] starts the primary header, [footer] the primary footer,
// [body] the body; text before any of them is body. A main document with a data source is saved with a first line
// [datasource] PATH. Command bars, task panes, views and visibility are plain state.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Office.Core
{
	public class CommandBar
	{
		public bool Visible { get; set; }
		public bool Enabled { get; set; }

		public void Reset()
		{
			// the stand-in keeps no customisation to undo
		}
	}

	public class CommandBars
	{
		private Dictionary<string, CommandBar> _bars = new Dictionary<string, CommandBar>();

		public CommandBar this[string name]
		{
			get
			{
				if (!_bars.ContainsKey(name))
					_bars[name] = new CommandBar();
				return _bars[name];
			}
		}
	}
}

namespace Microsoft.Office.Interop.Word
{
	public enum WdMailMergeMainDocType { wdFormLetters }
	public enum WdMailMergeDestination { wdSendToNewDocument }
	public enum WdTaskPanes { wdTaskPaneMailMerge }
	public enum WdHeaderFooterIndex { wdHeaderFooterPrimary, wdHeaderFooterFirstPage, wdHeaderFooterEvenPages }
	public enum WdViewType { wdPrintView }

	public interface Application
	{
		void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument);
	}

	public class ApplicationClass : Application
	{
		public ApplicationClass()
		{
			Documents = new Documents(this);
			Selection = new Selection();
			CommandBars = new Microsoft.Office.Core.CommandBars();
			TaskPanes = new Dictionary<WdTaskPanes, TaskPane>();
			TaskPanes[WdTaskPanes.wdTaskPaneMailMerge] = new TaskPane();
		}

		public bool Visible { get; set; }
		public Documents Documents { get; private set; }
		public Document ActiveDocument { get; internal set; }
		public Selection Selection { get; private set; }
		public Microsoft.Office.Core.CommandBars CommandBars { get; private set; }
		public Dictionary<WdTaskPanes, TaskPane> TaskPanes { get; private set; }

		/// <summary>
		/// Quit in this stub only closes the open documents and ignores its arguments, while Word
		/// also ends the application.
		/// </summary>
		public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
		{
			foreach (Document doc in Documents)
				doc.Close(ref SaveChanges, ref OriginalFormat, ref RouteDocument);
		}
	}

	public class TaskPane
	{
		public bool Visible { get; set; }
	}

	public class Documents : IEnumerable
	{
		private ApplicationClass _app;
		private int _added = 0;
		private int _merged = 0;
		internal List<Document> Open = new List<Document>();

		internal Documents(ApplicationClass app)
		{
			_app = app;
		}

		/// <summary>
		/// Add here reads the template path as a plain text file and ignores the other arguments,
		/// where Word builds the document from a real template.
		/// </summary>
		public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
		{
			return Show(new Document(_app, "Document" + ++_added, File.ReadAllLines(Template.ToString())));
		}

		// a merge to a new document opens Word's merged result, which the stand-in leaves empty
		internal Document AddMergeResult()
		{
			return Show(new Document(_app, "Letters" + ++_merged, new string[0]));
		}

		private Document Show(Document doc)
		{
			Open.Add(doc);
			_app.ActiveDocument = doc;
			return doc;
		}

		// a snapshot, so that documents can be closed while they are enumerated
		public IEnumerator GetEnumerator()
		{
			return Open.ToArray().GetEnumerator();
		}
	}

	public class Document
	{
		private ApplicationClass _app;
		private Range _header;
		private Range _footer;

		internal Document(ApplicationClass app, string name, string[] lines)
		{
			_app = app;
			Name = name;
			Dictionary<string, StringBuilder> parts = new Dictionary<string, StringBuilder>();
			parts["[body]"] = new StringBuilder();
			parts["[header]"] = new StringBuilder();
			parts["[footer]"] = new StringBuilder();
			StringBuilder part = parts["[body]"];
			foreach (string line in lines)
			{
				if (parts.ContainsKey(line.Trim()))
					part = parts[line.Trim()];
				else
					part.AppendLine(line);
			}
			_header = new Range(app, parts["[header]"].ToString());
			_footer = new Range(app, parts["[footer]"].ToString());
			// Sections is a zero-based array with one section, while Word's Sections collection is
			// indexed from 1.
			Sections = new Section[] { new Section(new Range(app, parts["[body]"].ToString()), _header, _footer) };
			MailMerge = new MailMerge(app);
			ActiveWindow = new Window();
		}

		public string Name { get; private set; }
		public Section[] Sections { get; private set; }
		public MailMerge MailMerge { get; private set; }
		public Window ActiveWindow { get; private set; }

		public void Activate()
		{
			_app.ActiveDocument = this;
		}

		/// <summary>
		/// Only FileName is used and plain text is always written, while Word applies the other
		/// arguments, such as the file format.
		/// </summary>
		public void SaveAs(ref object FileName, ref object o2, ref object o3, ref object o4, ref object o5, ref object o6,
			ref object o7, ref object o8, ref object o9, ref object o10, ref object o11, ref object o12, ref object o13,
			ref object o14, ref object o15, ref object o16)
		{
			StringBuilder text = new StringBuilder();
			if (MailMerge.DataSource != null)
				text.AppendLine("[datasource] " + MailMerge.DataSource.Name);
			text.Append(Sections[0].Range.Text);
			text.AppendLine("[header]").Append(_header.Text);
			text.AppendLine("[footer]").Append(_footer.Text);
			File.WriteAllText(FileName.ToString(), text.ToString());
			Name = Path.GetFileName(FileName.ToString());
		}

		public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
		{
			_app.Documents.Open.Remove(this);
			if (_app.ActiveDocument == this)
				_app.ActiveDocument = _app.Documents.Open.LastOrDefault();
		}
	}

	public class Window
	{
		public Window()
		{
			View = new View();
		}

		public View View { get; private set; }
	}

	public class View
	{
		public WdViewType Type { get; set; }
	}

	public class Section
	{
		internal Section(Range body, Range header, Range footer)
		{
			Range = body;
			Headers = Part(header);
			Footers = Part(footer);
		}

		public Range Range { get; private set; }
		public Dictionary<WdHeaderFooterIndex, HeaderFooter> Headers { get; private set; }
		public Dictionary<WdHeaderFooterIndex, HeaderFooter> Footers { get; private set; }

		// only the primary header and footer have text: those of even and first pages stay empty
		private static Dictionary<WdHeaderFooterIndex, HeaderFooter> Part(Range primary)
		{
			Dictionary<WdHeaderFooterIndex, HeaderFooter> part = new Dictionary<WdHeaderFooterIndex, HeaderFooter>();
			part[WdHeaderFooterIndex.wdHeaderFooterPrimary] = new HeaderFooter(primary);
			part[WdHeaderFooterIndex.wdHeaderFooterFirstPage] = new HeaderFooter(new Range(primary.App, ""));
			part[WdHeaderFooterIndex.wdHeaderFooterEvenPages] = new HeaderFooter(new Range(primary.App, ""));
			return part;
		}
	}

	public class HeaderFooter
	{
		internal HeaderFooter(Range range)
		{
			Range = range;
		}

		public Range Range { get; private set; }
	}

	public class Range
	{
		internal ApplicationClass App;
		// the text of this part: strings, and the fields between them
		internal List<object> Content = new List<object>();

		internal Range(ApplicationClass app, string text)
		{
			App = app;
			int start, end;
			// A field ends at the first closing brace, so a nested field is cut short here, while
			// Word keeps nested fields whole.
			while ((start = text.IndexOf('{')) > -1 && (end = text.IndexOf('}', start)) > -1)
			{
				Content.Add(text.Substring(0, start));
				Content.Add(new Field(this, text.Substring(start + 1, end - start - 1)));
				text = text.Substring(end + 1);
			}
			Content.Add(text);
		}

		public Fields Fields
		{
			get
			{
				return new Fields(Content.OfType<Field>().ToList());
			}
		}

		public string Text
		{
			get
			{
				StringBuilder text = new StringBuilder();
				foreach (object part in Content)
					text.Append(part is Field ? "{" + ((Field)part).Code.Text + "}" : part);
				return text.ToString();
			}
		}

		public void Select()
		{
			// only a selected field is typed over
		}
	}

	public class Fields : IEnumerable
	{
		private List<Field> _fields;

		internal Fields(List<Field> fields)
		{
			_fields = fields;
		}

		// a snapshot, so that fields can be replaced while they are enumerated
		public IEnumerator GetEnumerator()
		{
			return _fields.GetEnumerator();
		}
	}

	public class Field
	{
		private Range _owner;
		private string _code;

		internal Field(Range owner, string code)
		{
			_owner = owner;
			_code = code;
		}

		/// <summary>
		/// Code gives a detached copy, so changing it leaves the field as it was, unlike Word,
		/// where Code is the field's own code range.
		/// </summary>
		public Range Code
		{
			get
			{
				return new Range(null, _code);
			}
		}

		public void Select()
		{
			_owner.App.Selection.Field = this;
		}

		public void Delete()
		{
			_owner.Content.Remove(this);
		}

		internal void Replace(string text)
		{
			_owner.Content[_owner.Content.IndexOf(this)] = text;
		}
	}

	public class Selection
	{
		internal Field Field;

		/// <summary>
		/// TypeText only replaces the field last picked by Field.Select and throws if none was,
		/// while Word types at any selection.
		/// </summary>
		public void TypeText(string Text)
		{
			Field.Replace(Text);
		}
	}

	public class MailMerge
	{
		private ApplicationClass _app;

		internal MailMerge(ApplicationClass app)
		{
			_app = app;
		}

		public WdMailMergeMainDocType MainDocumentType { get; set; }
		public MailMergeDataSource DataSource { get; private set; }
		public WdMailMergeDestination Destination { get; set; }
		public bool HighlightMergeFields { get; set; }
		public int ViewMailMergeFieldCodes { get; set; }

		/// <summary>
		/// Every argument but Name is ignored, where Word uses them, for instance for the
		/// connection.
		/// </summary>
		public void OpenDataSource(string Name, ref object o2, ref object o3, ref object o4, ref object o5, ref object o6,
			ref object o7, ref object o8, ref object o9, ref object o10, ref object o11, ref object o12, ref object o13,
			ref object o14, ref object o15, ref object o16)
		{
			Attach(Name);
		}

		public void OpenDataSource2000(string Name, ref object o2, ref object o3, ref object o4, ref object o5, ref object o6,
			ref object o7, ref object o8, ref object o9, ref object o10, ref object o11, ref object o12, ref object o13,
			ref object o14)
		{
			Attach(Name);
		}

		private void Attach(string name)
		{
			if (!File.Exists(name))
				throw new FileNotFoundException("Word could not open the data source.", name);
			DataSource = new MailMergeDataSource(name);
		}

		public void Execute(ref object Pause)
		{
			_app.Documents.AddMergeResult();
		}
	}

	public class MailMergeDataSource
	{
		internal MailMergeDataSource(string name)
		{
			Name = name;
		}

		internal string Name { get; private set; }
		public int FirstRecord { get; set; }
	}
}
