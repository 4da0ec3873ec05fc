using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;

namespace BrateLio
{
	public class CSVReader
	{
		/// <summary>
		/// Used for both passes, the line count and the data read, so both decode the file the same
		/// way.
		/// </summary>
		private Encoding usedEncoding = Encoding.Default;

		private string _csvSourceFile = string.Empty;

		private ArrayList alResult = new ArrayList();

		/// <summary>
		/// Header names in column order; addNewRow uses the positions in this list to pair each
		/// value with its key.
		/// </summary>
		private List<string>  columList= new List<string>();
		private List<Dictionary<string, string>> _rows = new List<Dictionary<string, string>>();

		internal event LogMessageDelegate LogMessage;

		#region properties
		public string StrSourceCSVPath { get { return _csvSourceFile; } }
		public List<Dictionary<string, string>> Rows { get { return _rows; } }
		#endregion properties


		#region constructor
		// Constructor
		public CSVReader(string strSourcePath)
		{
			_csvSourceFile = strSourcePath;
		}
		#endregion constructor

		#region publics
		// Functions
		public int getRows(string source)
		{
			int rows = 0;
			using (StreamReader sr = new StreamReader(source, usedEncoding))
			{
				while (sr.ReadLine() != null)
				{
					rows++;
				}
			}

			return rows;
		}


		public bool LoadData()
		{
			// The count from this first pass bounds the read loop below.
			int rows = getRows( _csvSourceFile );

			alResult.Clear();

			string strRow = "";

			using (StreamReader sr = new StreamReader(_csvSourceFile, usedEncoding))
			{
				for (int n = 0; n < rows; n++)
				{
					strRow = sr.ReadLine();
					if (strRow != null && strRow.Length > 0)
					{
						// Every ';' splits the line; quotes are removed only afterwards, by
						// ClearCSVObject.
						string[] columns = strRow.Split(';');

						ClearCSVObject(columns);

						if (n == 0)
						{
							columList.AddRange(columns);
						}
						else
						{
							_rows.Add(addNewRow(columns, columList  ));
						}
					}
				}
			}

			return true;
		}
		#endregion

		private Dictionary<string, string> addNewRow(string[] columns, List<string> columList)
		{
			Dictionary<string, string> myNewRow = new Dictionary<string, string>();

			// A mismatch is only logged. Extra values are dropped, and missing ones leave their
			// keys out; for example, 3 headers and 2 values give a dictionary holding only the
			// first 2 keys.
			if (columns.Length != columList.Count)
			{
				logMessage(this, string.Format("CSV reader reports : found colums '{0}' nr of data items found '{1}',.. trying to continue normal operation",
				 columList.Count, columns.Length));
			}

			for (int index = 0; index < columList.Count; index++)
			{
				if (index < columns.Length)
				{
					// Dictionary.Add throws if two header names are equal, and that exception
					// leaves LoadData.
					myNewRow.Add(columList[index], columns[index]);
				}
			}
			return myNewRow;
		}

		/// <summary>
		/// Works on the array in place: each quote and backslash first becomes '\0', then all '\0'
		/// characters are removed, so "\"Smith\"" becomes Smith.
		/// </summary>
		private void ClearCSVObject(string[] columns)
		{
			for (int i = 0; i < columns.Length; i++)
			{
				// Clear row from "
				char quote = '\"';
				char backs = '\\';
				char empty = '\0';
				columns[i] = columns[i].Replace(quote, empty);
				columns[i] = columns[i].Replace(backs, empty);
				columns[i] = columns[i].Replace("\0", "");
			}
		}

		/// <summary>
		/// Raises LogMessage only when there is a subscriber, and swallows any exception from a
		/// handler so that logging never stops loading.
		/// </summary>
		private void logMessage(Object sender, string msg)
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

	}
}
