/*
 * Runs BrateLio end to end with Word documents held as plain text files, so each saved .doc can be
 * compared line by line. xUnit builds a fresh instance for each test, so the constructor gives
 * every test its own temp folder with a four-column, two-row CSV and a template whose fields use
 * switches, and Dispose deletes that folder. Tests configure an Executor through NewExecutor and
 * check the saved files and the log, go through Program.Main with a settings file, or call
 * MailMerger helpers directly.
 */
using System;
using System.IO;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace BrateLio.Tests
{
	public class ExecutorTests : IDisposable
	{
		private string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private string _log;
		private string _csv;
		private string _dot;
		private string _target;

		public ExecutorTests()
		{
			Directory.CreateDirectory(_dir);
			_log = Path.Combine(_dir, "log", "BrateLio.log");
			_csv = Write("klanten.csv", "Aanhef;Naam;Plaats;Leeg\n\"beste\";\"Jansen\";UTRECHT;\nmevrouw;de Vries+Co;Gouda;\n");
			// Each field tests a switch: in the body \b and \f put text before and after Naam,
			// Leeg is empty in both rows and Onbekend is no CSV column; the header upper-cases
			// Naam and the footer lower-cases Plaats with a suffix.
			_dot = Write("brief.dot", "[header]\n{ MERGEFIELD Naam \\* Upper }\n[body]\n"
				+ "{ MERGEFIELD Aanhef \\* FirstCap } { MERGEFIELD Naam \\b \"heer \" \\f \",\" }{ MERGEFIELD Leeg }{ MERGEFIELD Onbekend }\n"
				+ "[footer]\n{ MERGEFIELD Plaats \\* Lower \\f \" (NL)\" }\n");
			_target = Path.Combine(_dir, "brief.doc");
		}

		public void Dispose()
		{
			Directory.Delete(_dir, true);
		}

		private string Write(string name, string text)
		{
			string path = Path.Combine(_dir, name);
			File.WriteAllText(path, text);
			return path;
		}

		private Executor NewExecutor(bool mailMerge, string version)
		{
			Executor executor = new Executor();
			executor.LogFile = _log;
			executor.CsvFile = _csv;
			executor.DotTemplateWordFile = _dot;
			executor.TargetWordFile = _target;
			executor.MsWordVersion = version;
			executor.DoMailMerge = mailMerge;
			return executor;
		}

		[Fact]
		public void BasicMergeOfSeveralRowsFillsOneDocumentPerRow()
		{
			Assert.True(NewExecutor(false, "2003").Execute());

			// A saved document is its body, then [header] and [footer] with their text; row 1
			// turns "beste" into "Beste", wraps Naam as "heer Jansen,", leaves nothing for Leeg
			// and Onbekend and makes UTRECHT "utrecht (NL)". Each of the two rows goes to
			// brief-N.doc beside the target, which is not written.
			Assert.Equal(new[] { "Beste heer Jansen,", "[header]", "JANSEN", "[footer]", "utrecht (NL)" },
				File.ReadAllLines(Path.Combine(_dir, "brief-1.doc")));
			Assert.Equal(new[] { "Mevrouw heer de Vries+Co,", "[header]", "DE VRIES+CO", "[footer]", "gouda (NL)" },
				File.ReadAllLines(Path.Combine(_dir, "brief-2.doc")));
			Assert.False(File.Exists(_target));
			Assert.EndsWith("Brivatro MailMerge succesvol afgerond..", File.ReadAllText(_log).Trim());
		}

		[Fact]
		public void BasicMergeOfOneShortRowSavesTheTargetAndLogsTheCsvWarning()
		{
			// Overwrites the CSV so its only data row holds two of the four values.
			Write("klanten.csv", "Aanhef;Naam;Plaats;Leeg\nbeste;Jansen\n");

			Assert.True(NewExecutor(false, "2003").Execute());

			// With a single row the target itself is saved, and the missing Plaats leaves the
			// footer empty, without the \f suffix.
			Assert.Equal(new[] { "Beste heer Jansen,", "[header]", "JANSEN", "[footer]", "" }, File.ReadAllLines(_target));
			Assert.False(File.Exists(Path.Combine(_dir, "brief-1.doc")));
			Assert.Contains("CSV reader reports : found colums '4' nr of data items found '2'", File.ReadAllText(_log));
		}

		[Theory]
		[InlineData("2003")]
		[InlineData("2000")]
		public void WordMailMergeSavesTheMainDocumentWithItsDataSource(string version)
		{
			Assert.True(NewExecutor(true, version).Execute());

			// In a Word mail merge the fields stay as codes and the data source is stored:
			// lines[0] is the [datasource] line, then the body, [header] and, at lines[3], the
			// header field.
			string[] lines = File.ReadAllLines(_target);
			Assert.Equal("[datasource] " + _csv, lines[0]);
			Assert.Equal("{ MERGEFIELD Naam \\* Upper }", lines[3]);
			Assert.EndsWith("Brivatro MailMerge succesvol afgerond..", File.ReadAllText(_log).Trim());
		}

		[Fact]
		public void MergeThatFailsInWordLogsTheReason()
		{
			// The target folder does not exist, so saving brief-1.doc fails and the log names
			// MailMerger as the source; the pattern expects \r\n line ends in the log.
			_target = Path.Combine(_dir, "geen", "brief.doc");

			Assert.False(NewExecutor(false, "2003").Execute());

			string log = File.ReadAllText(_log);
			Assert.Matches("Source :'BrateLio.MailMerger'\r\nMessage : .*brief-1.doc(.|\n)*GEFAALD", log);
		}

		/// <summary>
		/// A missing absolute template, a relative target and a target naming only a folder each
		/// stop the run at validation, before any .doc is written.
		/// </summary>
		[Theory]
		[InlineData("dot", "/geen/brief.dot", "Kan de :'Word Template' niet vinden op het opgegeven pad  : '/geen/brief.dot'")]
		[InlineData("target", "brief.doc", "Het pad : 'brief.doc'\r\n is relatief")]
		[InlineData("target", "/tmp/", "Geef aub een filenaam voor :'target word file'")]
		public void ValidationRefusesBadPathsAndMergesNothing(string setting, string path, string reason)
		{
			Executor executor = NewExecutor(false, "2003");
			if (setting == "dot")
				executor.DotTemplateWordFile = path;
			else
				executor.TargetWordFile = path;

			Assert.False(executor.Execute());

			string log = File.ReadAllText(_log);
			Assert.Contains(reason, log);
			Assert.Contains("Validatie step GEFAALD, rede: zie hierboven.", log);
			Assert.Empty(Directory.GetFiles(_dir, "*.doc"));
		}

		[Fact]
		public void StartRunsTheSettingsFileAndReportsTheLastMessage()
		{
			string settings = Write("BrateLio.config", "<configuration><appSettings>"
				+ "<add key=\"LogFile\" value=\"" + _log + "\"/><add key=\"SourcePathCSVFile\" value=\"" + _csv + "\"/>"
				+ "<add key=\"SourcePathDotFile\" value=\"" + _dot + "\"/><add key=\"DestionationPathWordFile\" value=\"" + _target + "\"/>"
				+ "<add key=\"WordVersion\" value=\"2003\"/><add key=\"isMailMerge\" value=\"true\"/></appSettings></configuration>");
			// Console output is captured and restored in finally, so a failing assert cannot leave
			// later tests writing into the StringWriter.
			TextWriter console = Console.Out;
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			try
			{
				Assert.Equal(0, Program.Main(new[] { settings }));
				// A settings file that does not exist gives exit code 1 and its own message.
				Assert.Equal(1, Program.Main(new[] { Path.Combine(_dir, "geen.config") }));
			}
			finally
			{
				Console.SetOut(console);
			}

			// Main prints the message with one dot while the log ends with two; dropping \r lets
			// the check hold for either line end.
			Assert.Equal("Brivatro MailMerge succesvol afgerond.\nConfiguration File not found\n", output.ToString().Replace("\r", ""));
			Assert.StartsWith("[datasource] " + _csv, File.ReadAllText(_target));
		}

		[Fact]
		public void MailMergerHelpersForCallers()
		{
			MailMerger merger = new MailMerger(new CSVReader(_csv), _dot, _target);
			// GetFieldName drops the MERGEFIELD keyword, the quotes and the switches.
			Assert.Equal("Naam", merger.GetFieldName(" MERGEFIELD \"Naam\" \\* Upper "));

			// The template is opened directly so VerifyText acts on real fields: it returns true
			// only for a Leeg field with an empty value, false for Naam with a value, and
			// afterwards Leeg is gone from the text while Onbekend is kept.
			object template = _dot, missing = Type.Missing;
			Word.Document doc = new Word.ApplicationClass().Documents.Add(ref template, ref missing, ref missing, ref missing);
			foreach (Word.Field field in doc.Sections[0].Range.Fields)
			{
				string code = field.Code.Text;
				Assert.Equal(code.Contains("Leeg"), merger.VerifyText(code, "Leeg", "", field));
				Assert.False(merger.VerifyText(code, "Naam", "Jansen", field));
			}
			Assert.DoesNotContain("Leeg", doc.Sections[0].Range.Text);
			Assert.Contains("Onbekend", doc.Sections[0].Range.Text);

			// CloseWord is called twice; the second call must not throw.
			merger.CloseWord();
			merger.CloseWord();
		}
	}
}
