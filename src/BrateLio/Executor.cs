/*
 * Runs one CSV-to-Word merge. Settings come from the add key/value elements of an XML config file.
 * Execute turns on file logging, validates the paths, loads the CSV through CSVReader and hands
 * its rows to MailMerger, which uses either Word's own mail merge or per-row field filling,
 * depending on DoMailMerge. Messages from the reader and the merger are routed through
 * HandleLogMessage into a timestamped log file, and the most recent message stays available
 * through GetLastError.
 */
using System;
using System.IO;
using System.Xml;

namespace BrateLio
{
	public class Executor
	{
		#region atributen
		private string _configFile;

		private string _logFile;

		private string _csvFile;

		private string _dotTemplateWordFile;

		private string _targetWordFile;

		private string _MsWordVersion;


		private MailMerger _mailMerger;

		/// <summary>
		/// Set from the isMailMerge config key. True selects MailMerger.StartMailMerge and false
		/// selects StartBasic.
		/// </summary>
		private bool _doMailMerge = false;

		/// <summary>
		/// Stays false until Execute. Before that, LogMessageToFile only records _lastErr.
		/// </summary>
		private bool _LogToFile = false;

		/// <summary>
		/// The last message passed to LogMessageToFile, kept even when file logging is off.
		/// GetLastError reads it and resets it.
		/// </summary>
		private string _lastErr = "";
		#endregion

		/// <summary>
		/// Loaded by VerifyConfigFile and searched by ReadSetting. It stays null when no config
		/// file was read, and ReadSetting's catch then returns an empty string.
		/// </summary>
		private XmlDocument doc;


		/// <summary>
		/// Chains to the parameterless constructor first, so every field is "" before
		/// ReadConfigFile tests its length.
		/// </summary>
		public Executor(string configFile) : this()
		{
			_configFile = configFile;
			ReadConfigFile();
		}


		public Executor()
		{
			_logFile = "";
			_csvFile = "";
			_dotTemplateWordFile = "";
			_targetWordFile = "";
			_MsWordVersion = "";
		}


		#region properties
		public string ConfigFile
		{
			get
			{
				return _configFile;
			}
		}

		public string LogFile
		{
			get
			{
				return _logFile;
			}
			set
			{
				_logFile = value;
			}
		}

		public string CsvFile
		{
			get
			{
				return _csvFile;
			}
			set
			{
				_csvFile = value;
			}
		}

		public string DotTemplateWordFile
		{
			get
			{
				return _dotTemplateWordFile;
			}
			set
			{
				_dotTemplateWordFile = value;
			}
		}

		public string TargetWordFile
		{
			get
			{
				return _targetWordFile;
			}
			set
			{
				_targetWordFile = value;
			}
		}

		public string MsWordVersion
		{
			get
			{
				return _MsWordVersion;
			}
			set
			{
				_MsWordVersion = value;
			}
		}

		public bool DoMailMerge
		{
			get
			{
				return _doMailMerge;
			}
			set
			{
				_doMailMerge = value;
			}
		}
		#endregion

		#region public functions


		/// <summary>
		/// Appends one line to the log file, creating the file and its directory if needed. Any
		/// write error is swallowed, so logging never throws.
		/// </summary>
		public void LogMessageToFile(string msg)
		{
			_lastErr = msg;
			if (!_LogToFile)
				return;// don't log

			CreatePathIfNotExist(_logFile);
			StreamWriter sw = null;
			try
			{

				if (!File.Exists(_logFile))
				{
					sw = File.CreateText(_logFile);
				}
				else
				{
					sw = File.AppendText(_logFile);
				}

				// Uses the current culture's general date/time pattern and ends the message with a
				// period.
				string logLine = String.Format("{0:G}: {1}.", System.DateTime.Now, msg);
				sw.WriteLine(logLine);
			}
			catch
			{
			}

			finally
			{
				if (sw != null)
					sw.Close();
			}
		}


		public bool Execute()
		{
			_LogToFile = true;
			bool returnType = validate();
			if (!returnType)
			{
				LogMessageToFile("Validatie step GEFAALD, rede: zie hierboven.");
				return false;
			}
			else
			{
				returnType = startMerging();
				if (!returnType)
				{
					LogMessageToFile("Merging csv-data met Word GEFAALD, rede: zie hierboven.");
					return false;
				}
				else
					return true;
			}
		}
		#endregion

		private bool validate()
		{
			bool validateSucces = true;
			// The log file is created before the existence check, so a log file that does not
			// exist yet still passes validation.
			CreatePathIfNotExist(_logFile);
			validateSucces &= FileExsistAndHasFullPath(_logFile, "Log File");
			validateSucces &= FileExsistAndHasFullPath(_csvFile, "CSV File");
			validateSucces &= FileExsistAndHasFullPath(_dotTemplateWordFile, "Word Template");
			// The target only needs an absolute path and a file name, because it is created by the
			// merge.
			validateSucces &= FileHasFullPathAndFile(_targetWordFile, "target word file");

			return validateSucces;
		}

		private bool startMerging()
		{
			bool returnType = false;
			try
			{
				// load csv file
				CSVReader objCSV = new CSVReader(_csvFile);
				// Subscribed before LoadData, so column-count mismatches found while loading reach
				// the log.
				objCSV.LogMessage += new LogMessageDelegate(HandleLogMessage);
				objCSV.LoadData();

				_mailMerger = new MailMerger(objCSV, _dotTemplateWordFile, _targetWordFile);
				_mailMerger.LogMessage += new LogMessageDelegate(HandleLogMessage);
				if (_doMailMerge)
					returnType = _mailMerger.StartMailMerge(_MsWordVersion);
				else
					returnType = _mailMerger.StartBasic(_MsWordVersion);

			}
			catch (Exception e)
			{
				// If an exception escapes the merge, the Word instance is quit and released so it
				// does not stay running.
				if (_mailMerger != null)
					_mailMerger.CloseWord();
				LogMessageToFile(e.ToString());
			}
			if (returnType)
				LogMessageToFile("Brivatro MailMerge succesvol afgerond.");
			else
				LogMessageToFile("Brivatro MailMerge heeft fouten gegenereerd.");
			return returnType;
		}

		#region validation helper functions
		internal bool FileExsistAndHasFullPath(string file, string entityName)
		{
			if (!File.Exists(file))
			{
				LogMessageToFile(String.Format("Kan de :'{0}' niet vinden op het opgegeven pad  : '{1}'", entityName, file));
				return false;
			}
			// The existence check runs first. An existing file given by a relative path still
			// fails in FileHasFullPath.
			return FileHasFullPath(file, entityName);
		}

		internal bool FileHasFullPathAndFile(string file, string entityName)
		{
			if (FileHasFullPath(file, entityName))
			{
				// The file-name part is empty when the path ends in a separator, for example
				// "C:\out\".
				if (Path.GetFileName(file).Length == 0)
				{
					LogMessageToFile(
						String.Format("Geef aub een filenaam voor :'{0}' Deze '{1}' blijkt namenlijk geen filename te hebben.", entityName, file));
					return false;
				}
			}
			else
				return false;
			return true;
		}

		internal bool FileHasFullPath(string file, string entityName)
		{
			// GetFullPath leaves the directory of a rooted path unchanged, but a relative path
			// such as "data\x.csv" gains the current directory, and a bare "x.csv" has a directory
			// of "", so in both cases the comparison fails.
			if (Path.GetDirectoryName(file) != Path.GetDirectoryName(Path.GetFullPath(file)))
			{
				LogMessageToFile(String.Format("Het pad : '{0}'\r\n is relatief, of er was geen pad opgegeven.", file));
				return false;
			}
			return true;
		}
		#endregion

		private void ReadConfigFile()
		{
			// Values of 0 or 1 characters count as unset. With the config constructor every field
			// is still "" here, so each one is read from the file, and properties set afterwards
			// replace them.
			if (_configFile.Length > 1)
			{
				VerifyConfigFile(_configFile);

				if (_logFile.Length <= 1)
					_logFile = ReadSetting ("LogFile");
				if (_csvFile.Length <= 1)
					_csvFile = ReadSetting ("SourcePathCSVFile");
				if (_dotTemplateWordFile.Length <= 1)
					_dotTemplateWordFile = ReadSetting ("SourcePathDotFile");
				if (_targetWordFile.Length <= 1)
					_targetWordFile = ReadSetting ("DestionationPathWordFile");
				if (_MsWordVersion.Length <= 1)
				{
					_MsWordVersion = ReadSetting ("WordVersion");
				}
				// Convert.ToBoolean throws FormatException for any text other than true or false.
				// A missing isMailMerge key yields "", which throws out of the constructor.
				_doMailMerge = Convert.ToBoolean(ReadSetting ("isMailMerge"));
			}
			return;
		}

		private void VerifyConfigFile(string path)
		{
			// This exception, and the rewrapped load error below, leave the constructor.
			if (!File.Exists(path))
				throw new Exception("Configuration File not found");

			try
			{
				doc = new XmlDocument();
				doc.Load(path);
				GetPath(path);
			}
			catch (Exception e)
			{
				// Rewraps any load or parse error as a plain Exception that carries the full text
				// of the original.
				throw new Exception(e.ToString());
			}
		}

		/// <summary>
		/// Creates the directory and an empty file when the file is missing. Errors are swallowed,
		/// so the validation that follows reports a file that could not be created as missing.
		/// </summary>
		private void CreatePathIfNotExist(string filename)
		{
			StreamWriter sw = null;
			try
			{
				if (!File.Exists(filename))
				{
					if (!Directory.Exists(GetPath(filename)))
					{
						Directory.CreateDirectory(GetPath(filename));
					}
					sw = File.CreateText(filename);
				}
			}
			catch
			{
			}
			finally
			{
				if (sw != null)
				{
					sw.Close();
					sw=null;
				}
			}
		}

		#region privates
		private string GetPath(string filename)
		{
			// Returns everything before the last name segment; for example, "C:\logs\run.log"
			// gives "C:\logs\".
			return filename.Substring(0, filename.Length - GetFileName(filename).Length);
		}

		private void HandleLogMessage(object sender, string log)
		{
			LogMessageToFile(String.Format("Source :'{0}'\r\nMessage : {1}", sender, log));
		}

		private string ReadSetting(string key)
		{
			try
			{
				// Scans every add element anywhere in the document, and the first one whose key
				// matches wins. An element without a key attribute causes a null reference, which
				// the catch turns into an empty string.
				XmlNodeList nodeList = doc.GetElementsByTagName("add");
				foreach (XmlElement element in nodeList)
				{
					XmlAttribute att = element.Attributes["key"];
					if (att.Value == key)
					{
						return element.Attributes["value"].Value;
					}
				}

				return string.Empty;
			}
			catch
			{
				return string.Empty;
			}
		}

		private string GetFileName(string filename)
		{
			// Splits on backslash and slash and drops empty parts. With no parts at all, for
			// example for "", the index becomes -1 and throws.
			string[] filenameParts = filename.Split(new string[] { @"\", "//", "/" }, StringSplitOptions.RemoveEmptyEntries);
			return filenameParts[filenameParts.Length - 1];
		}
		#endregion


		internal string GetLastError()
		{
			string retVal = _lastErr;
			_lastErr = "";
			return retVal;
		}
	}
}
