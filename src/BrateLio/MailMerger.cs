/*
 * Fills a Word template with CSV data through Word COM interop, using one Word instance created in
 * the constructor and shared by every call until CloseWord quits and releases it. StartMailMerge
 * hands the CSV path to Word's own mail merge, saves the main document under the destination name
 * and closes the other open documents. StartBasic instead builds one document per CSV row: it
 * replaces each MERGEFIELD in the body, headers and footers with that row's value, after applying
 * the field's \* text format and its \b and \f surrounding-text switches, and saves each document.
 * Both methods catch errors, store the text in Message and raise LogMessage.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace BrateLio
{
	/// <summary>
	/// Shared by the events of CSVReader and MailMerger and by Executor.HandleLogMessage.
	/// </summary>
	delegate void LogMessageDelegate(Object sender, string log);

	public class MailMerger
	{
		#region atributen
		/// <summary>
		/// The same list object as the reader's Rows. Only StartBasic reads it.
		/// </summary>
		private List<Dictionary<string, string>> _rows;
		/// <summary>
		/// Typed as object because Word's interop methods take these arguments by ref.
		/// </summary>
		private object _fileNameDot;
		private object _fileNameDestination;
		private string _message;
		private string _fileNameCSV;
		private Word.ApplicationClass _WordApp;

		object _readOnly = false;
		object _isVisible = true;
		/// <summary>
		/// Passed for optional COM parameters so that Word uses its default values.
		/// </summary>
		object _missing = System.Reflection.Missing.Value;
		private int LastRow = -1;

		internal event LogMessageDelegate LogMessage;
			

		#endregion

		public MailMerger(CSVReader objCSVReader, string dotTemplateWordFile, string fileNameDestination)
		{
			_rows = objCSVReader.Rows;
			_fileNameCSV = objCSVReader.StrSourceCSVPath;
			_fileNameDot = dotTemplateWordFile;
			_fileNameDestination = fileNameDestination;
			// Each MailMerger starts its own Word instance, which is freed only by CloseWord.
			_WordApp = new Word.ApplicationClass();
		}

		private MailMerger()
		{

		}

		#region properties
		public string Message
		{
			get
			{
				return _message;
			}
		}

		public string FileNameCSV
		{
			get
			{
				return _fileNameCSV;
			}
		}
		#endregion

		#region merge helpers
		public bool StartMailMerge(string version)
		{
			object visible = false;
			_WordApp.Visible = false;
			try
			{
				object newTemplate = false;

				// Creates a hidden document from the template. newTemplate false makes it a
				// document rather than a new template.
				Word.Document doc = _WordApp.Documents.Add(
						ref _fileNameDot, ref newTemplate,
						ref _missing, ref visible);

				// Form letters produce one merged letter per record.
				doc.MailMerge.MainDocumentType = Word.WdMailMergeMainDocType.wdFormLetters;

				object oTrue = true;
				object oFalse = false;
				object oSubType = false;
				object oEncoding = 4; // 4 = Unicode machine code page
				// "2000" selects OpenDataSource2000, which has a shorter parameter list. Any other
				// version string uses OpenDataSource.
				switch (version)
				{
					case "2000":
						doc.MailMerge.OpenDataSource2000(
						_fileNameCSV, ref oEncoding,
						ref oFalse, ref oFalse, ref oTrue, ref oFalse,
						ref _missing, ref _missing, ref oFalse, ref _missing,
						ref _missing, ref _missing, ref _missing, ref oSubType);
						break;
					default:
						doc.MailMerge.OpenDataSource(
						_fileNameCSV, ref oEncoding,
						ref oFalse, ref oFalse, ref oTrue, ref oFalse,
						ref _missing, ref _missing, ref oFalse, ref _missing,
						ref _missing, ref _missing, ref _missing, ref _missing, ref _missing, ref oSubType);
						break;
				}
				doc.MailMerge.DataSource.FirstRecord = 1;
				// The merged letters go into a new document, not into the main document.
				doc.MailMerge.Destination = Word.WdMailMergeDestination.wdSendToNewDocument;
				doc.MailMerge.HighlightMergeFields = false;
				doc.MailMerge.ViewMailMergeFieldCodes = 0;
				doc.MailMerge.Execute(ref oFalse);

				// Saves the main document under the destination name. Its Name then contains that
				// name, so CloseAllDocumentsExcept leaves it open and closes every other document
				// without saving.
				SaveFile(-1, doc);

				CloseAllDocumentsExcept(_fileNameDestination.ToString(), _WordApp);
				_WordApp.Visible = true;

				// show word document
				if (version != "2000")
				{
					// Showing the Mail Merge task pane and command bar is optional. Failures are
					// ignored so that they cannot turn a finished merge into a failure.
					try
					{
						doc.Activate();
						_WordApp.TaskPanes[Word.WdTaskPanes.wdTaskPaneMailMerge].Visible = true;
						_WordApp.CommandBars["Mail Merge"].Visible = true;
					}
					catch (System.Exception)
					{
					}
				}

				// Releases only this document reference. Word itself stays running and visible.
				if (System.Runtime.InteropServices.Marshal.IsComObject(doc))
					System.Runtime.InteropServices.Marshal.ReleaseComObject(doc);
				doc = null;
				

				return true;
			}
			catch (Exception e)
			{
				_message = e.Message;
				logMessage(this, _message);
				return false;
			}
		}

		public void CloseWord()
		{
			object oFalse = false;

			try
			{
				if (_WordApp != null)
				{
					// Quits without saving any open document.
					_WordApp.Quit(ref oFalse, ref _missing, ref _missing);
				}
			}
			catch (System.Exception)
			{
			}
			finally
			{
				// Runs whether Quit succeeded or threw, so the COM reference is always released
				// and cleared.
				if (_WordApp != null)
				{
					if (System.Runtime.InteropServices.Marshal.IsComObject(_WordApp))
						System.Runtime.InteropServices.Marshal.ReleaseComObject(_WordApp);

					_WordApp = null;
				}
			}
		}
		#endregion

		private void CloseAllDocumentsExcept(string doNotClose, Word.ApplicationClass oWordApp)
		{
			object pFalse = false;
			// Matching is by substring of the name without its extension: "out" keeps "out.doc"
			// and also "layout.doc".
			string justDocName = Path.GetFileNameWithoutExtension(doNotClose);

			Word.Documents docs = oWordApp.Documents;
			foreach (Word.Document doc in docs)
			{
				bool leaveDocOpen = doc.Name.Contains(justDocName);
				if (!leaveDocOpen)
				{
					doc.Close(ref pFalse, ref _missing, ref _missing);
				}
			}
		}
		#region alternative mail merge service
		/// <summary>
		/// Turns a field code into a column name. For " MERGEFIELD Name \* Upper ", removing "
		/// MERGEFIELD" and all spaces gives "Name\*Upper", and cutting at the backslash gives
		/// "Name". Because spaces are removed, "First Name" becomes "FirstName".
		/// </summary>
		public string GetFieldName(string name)
		{
			string returnName = name.Replace(" MERGEFIELD", "");
			returnName = returnName.Replace(" ", "");
			int startPosSwitch = returnName.IndexOf("\\");
			if (startPosSwitch > -1)
			{
				returnName = returnName.Remove(startPosSwitch);
			}
			returnName = returnName.Replace("\"", "");
			return returnName;
		}

		public bool StartBasic(string version)
		{
			_WordApp.Visible = false;
			object visible = true;
			try
			{
				// One document per row. With no rows, nothing is created, Word stays hidden and
				// the method returns true.
				for (int i = 0; i < _rows.Count; i++)
				{
					// Removes semicolons from the template path on every pass; the result is
					// stored back into the field.
					_fileNameDot = System.Convert.ToString(_fileNameDot).Replace(";", "");
					Word.Document doc = _WordApp.Documents.Add(
							ref _fileNameDot, ref _missing,
							ref _missing, ref visible);

					// Handles the body fields, then the even-page, first-page and primary headers
					// and footers of each section.
					foreach (Word.Section wordSection in doc.Sections)
					{
						changeFields(_WordApp, _rows[i], wordSection.Range.Fields);

						// fields of any document headers
						Word.HeaderFooter HeaderFooter = wordSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages];
						HeaderFooter.Range.Select();
						changeFields(_WordApp, _rows[i], HeaderFooter.Range.Fields);

						HeaderFooter = wordSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage];
						HeaderFooter.Range.Select();
						changeFields(_WordApp, _rows[i], HeaderFooter.Range.Fields);

						HeaderFooter = wordSection.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
						HeaderFooter.Range.Select();
						changeFields(_WordApp, _rows[i], HeaderFooter.Range.Fields);

						HeaderFooter = wordSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages];
						HeaderFooter.Range.Select();
						changeFields(_WordApp, _rows[i], HeaderFooter.Range.Fields);

						HeaderFooter = wordSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage];
						HeaderFooter.Range.Select();
						changeFields(_WordApp, _rows[i], HeaderFooter.Range.Fields);

						HeaderFooter = wordSection.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary];
						HeaderFooter.Range.Select();
						changeFields(_WordApp, _rows[i], HeaderFooter.Range.Fields);
					}


					doc.Activate();

					// Resets and hides the Header and Footer command bar after the header and
					// footer ranges were selected above.
					_WordApp.CommandBars["Header and Footer"].Reset();
					_WordApp.CommandBars["Header and Footer"].Visible = false;
					_WordApp.CommandBars["Header and Footer"].Enabled = false;

					// /* CLOSE FIELDCODES IN WORD */
					_WordApp.ActiveDocument.ActiveWindow.View.Type = Word.WdViewType.wdPrintView;


					// With several rows, each document is saved as a numbered file. A single row
					// is saved under the exact destination name.
					if (_rows.Count > 1)
						SaveFile(i, doc); // save it with an index
					else
						SaveFile(-1, doc); // save infinitive time

				}
				if (_rows.Count > 0)
					_WordApp.Visible = true;
				return true;
			}
			catch (Exception e)
			{
				_message = e.Message;
				logMessage(this, _message);
				return false;
			}
		}

		/// <summary>
		/// Deletes the field and returns true only when its source contains the name and the value
		/// is empty.
		/// </summary>
		public bool VerifyText(string FieldSource, string FieldName, string FieldText, Word.Field objField)
		{
			if (FieldSource.Contains(FieldName) && FieldText.Length == 0)
			{
				objField.Delete();
				return true;
			}
			else
				return false;
		}

		/// <summary>
		/// i is the zero-based row index, or -1 for no index. For destination "C:\out\letter.doc"
		/// and i = 0, the last four characters are cut and the file is saved as
		/// "C:\out\letter-1.doc".
		/// </summary>
		private void SaveFile(int i, Word.Document oWordDoc)
		{
			object oSaveAs = null;
			if (i > -1)
			{
				i++;
				oSaveAs = _fileNameDestination.ToString().Remove(_fileNameDestination.ToString().Length - 4) + "-" + i.ToString() + ".doc";
			}
			else
				oSaveAs = _fileNameDestination.ToString();

			oWordDoc.SaveAs(
				ref oSaveAs, ref _missing, ref _missing,
				ref _missing, ref _missing, ref _missing, ref _missing,
				ref _missing, ref _missing, ref _missing, ref _missing,
				ref _missing, ref _missing, ref _missing, ref _missing, ref _missing);
		}

		private void CloseActiveWordApplication()
		{
			// Attaches to whichever Word instance is already running and quits it without saving.
			// GetActiveObject throws if none is running.
			Word.Application WordApp = (Word.Application)System.Runtime.InteropServices.Marshal.GetActiveObject("Word.Application");
			object doNotSave = false;
			if (WordApp != null)
			{
				WordApp.Quit(ref doNotSave, ref _missing, ref _missing);
				System.Runtime.InteropServices.Marshal.ReleaseComObject(WordApp);
				_WordApp = null;
			}
		}

		#endregion


		#region privates
		/// <summary>
		/// Raises LogMessage only when there is a subscriber, and swallows exceptions thrown by
		/// handlers.
		/// </summary>
		private void logMessage(object sender, string msg)
		{
			try
			{
				if (LogMessage != null)
				{
					LogMessage(sender, msg);
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Only fields whose code begins with " MERGEFIELD", including Word's leading space, are
		/// touched. A field whose column is absent or empty in the row is deleted and leaves
		/// nothing behind.
		/// </summary>
		private void changeFields(Word.ApplicationClass wordApp, Dictionary<string, string> row, Word.Fields fields)
		{
			foreach (Word.Field myField in fields)
			{
				Word.Range rngFieldCode = myField.Code;
				String fieldText = rngFieldCode.Text;

				// ONLY GETTING THE MAILMERGE FIELDS
				if (fieldText.StartsWith(" MERGEFIELD"))
				{
					// Now I have all the information needed
					bool succes = InsertText(row, myField, wordApp);
					if (!succes)
					{
						// delete the specified mergefield
						myField.Delete();
					}
				}
			}
		}


		private bool InsertText(Dictionary<string, string> row, Word.Field myField, Word.ApplicationClass wordApp)
		{
			string fieldNameToUse = GetFieldName(myField.Code.Text);
			if (row.ContainsKey(fieldNameToUse))
			{
				if (row[fieldNameToUse].Length > 0)
				{
					// Typing over the selected field replaces the whole field with the formatted
					// text.
					myField.Select();
					wordApp.Selection.TypeText( FormatText(myField, row [fieldNameToUse]) );
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Applies the switches after the first backslash of the field code. For the field
		/// MERGEFIELD Name \* Upper \b "Dear " and the value Smith, Upper gives SMITH, and \b
		/// supplies "Dear ", which translate unquotes, so the result is "Dear SMITH".
		/// </summary>
		private string FormatText(Word.Field objField, string FieldText)
		{
			Word.Range rngCode = objField.Code;
			string codetext = rngCode.Text;

			string[] splitCode = codetext.Split(new char[] { '\\' }, 2);
			string FieldFrontText = "";
			// merge with the procent syntax
			// http://support.microsoft.com/?kbid=211487

			if (splitCode.Length > 1)
			{
				FieldFrontText = splitCode[1];
				if (splitCode[1].StartsWith("*"))
				{
					FieldFrontText = splitCode[1].Remove(0, 1).Trim();
					// is there a UPPER command
					if (FieldFrontText.StartsWith("Upper"))
					{
						// upper all characters
						FieldText = FieldText.ToUpper();
						FieldFrontText = FieldFrontText.Remove(0, 5);
					}
					// TEXTFORMAT=LOWER
					if (FieldFrontText.StartsWith("Lower"))
					{
						// lower all characters
						FieldText = FieldText.ToLower();
						FieldFrontText = FieldFrontText.Remove(0, 5);
					}
					// TEXTFORMAT=FirstCap
					if (FieldFrontText.StartsWith("FirstCap"))
					{
						StringBuilder sb = new StringBuilder(FieldText);
						// The value is never empty here, because InsertText only calls this method
						// with a non-empty value.
						sb[0] = char.ToUpper(sb[0]);
						FieldText = sb.ToString();
						FieldFrontText = FieldFrontText.Remove(0, 8);
					}
				}

				// determine how many back/front text exist
				string theRest = FieldFrontText.Trim();
				// Only text left after a \* switch still starts with a backslash; without \*, the
				// split above has already removed it.
				if (theRest.StartsWith("\\"))
				{
					theRest = theRest.Remove(0, 1);
				}

				if (theRest.StartsWith("b"))
				{
					// processing backtext implementation (inserting '*' before the FieldText
					FieldFrontText = theRest.Remove(0, 1).Trim();
					// The \b text may be followed by \f text, so it is split on "\f". The first
					// part goes before the value and the second part after it.
					string[] backFrontHandling = FieldFrontText.Split(new string[] { "\\f" }, StringSplitOptions.RemoveEmptyEntries);
					FieldText = translate(backFrontHandling[0].Trim()) + FieldText;
					// now de backtext is perfect, but did we also have a frontend?
					if (backFrontHandling.Length == 2)
						FieldText = FieldText + translate(backFrontHandling[1].Trim());
				}

				// Reached on its own only when no \b came first, in which case the whole remainder
				// is appended after the value.
				if (theRest.StartsWith("f"))
				{
					FieldFrontText = theRest.Remove(0, 1).Trim();
					FieldText = FieldText + translate(FieldFrontText);
				}

			}

			return FieldText;
		}

		/// <summary>
		/// Regex.Unescape turns escape sequences such as \t into characters. When the text starts
		/// with a quote, its first and last characters are dropped, so "\"Dear \"" becomes Dear
		/// followed by a space.
		/// </summary>
		private string translate(string s)
		{
			// need te expand matching pockets
			s = System.Text.RegularExpressions.Regex.Unescape(s);
			if (s.StartsWith("\""))
			{
				s = s.Remove(s.Length - 1, 1);
				s = s.Remove(0, 1);
			}
			return s;
		}

		#endregion
	}
}
