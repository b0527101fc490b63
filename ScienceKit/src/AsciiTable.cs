using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Text;

namespace ScienceKit
{
	public class AsciiTable
	{
		public string[] HeaderLines;
		public string[] FooterLines;
		public string[] ColumnHeaders;
		
		char columnDelimiter;
		int numDataColumns;
		int numDataLines;

		public double[,] Data;
		public char ColumnDelimiter { get { return columnDelimiter; } }
		public int NumDataColumns { get { return numDataColumns; } }
		public int NumDataLines { get { return numDataLines; } }
		public string Log { get { return log.ToString(); } }

		StringBuilder log = new StringBuilder (512);
		
		public void LoadStream(Stream stream)
		{
			string text = new StreamReader (stream).ReadToEnd ();
			LoadText (text);
		}
		
		public void LoadFile(string Filename)
		{
			LoadText (File.ReadAllText (Filename));
		}
		
		public void LoadText(string Text)
		{
			HeaderLines = null;
			FooterLines = null;
			ColumnHeaders = null;
			columnDelimiter = (char) 0;
			numDataColumns = 0;
			numDataLines = 0;
			Data = null;
			log.Length = 0;
			
			try {
				int i;

				if (Text == "") {
					throw new Exception ("File is empty.");
				}
				
				// Find beginnings and lengths of lines.
				// Keep track of how many "..." we encounter.
				// Skip text in quotation marks, which may contain line breaks.
				List<int> lineStarts = new List<int>();
				List<int> lineLengths = new List<int>();
				int start = 0;
				int numberOfDDP = 0;
				int lineEndings = 0;
				for (i = 0; i < Text.Length; i++) {
					if (Text[i] == '"') {
						// Skip quoted text; quotes can be used to mark text strings that may contain line breaks and tabs.
						do {
							i++;
						}
						while (i < Text.Length && Text[i] != '"');
						if (i == Text.Length)
							throw new Exception("Closing quotation mark missing.");
						numberOfDDP++;
					} else if (Text[i] == '\r') {
						// CR
						lineStarts.Add (start);
						lineLengths.Add (i - start);				
						if (i < Text.Length - 1 && Text[i+1] == '\n') {
							// CR-LF
							i++;
							lineEndings |= 1;
						} else {
							// CR
							lineEndings |= 2;
						}
						start = i + 1;
					} else if (Text[i] == '\n') {
						// LF
						lineStarts.Add (start);
						lineLengths.Add (i - start);
						start = i + 1;
						lineEndings |= 4;
					}
				}
				if (Text.Length > start) {
					lineStarts.Add (start);
					lineLengths.Add (Text.Length - start);
				}

				int numLines = lineStarts.Count;

				log.AppendLine ("Reading file with " + lineStarts.Count + " lines.");
				switch (lineEndings) {
				case 0:
					// a single line without a line break
					break;
				case 1:
					log.AppendLine ("Line endings: CR-LF (Windows)");
					break;
				case 2:
					log.AppendLine ("Line endings: CR");
					break;
				case 4:
					log.AppendLine ("Line endings: LF (Unix, Mac)");
					break;
				default:
					log.AppendLine ("This file has mixed line endings.");
					break;
				}
				log.AppendLine (numberOfDDP + " pairs of quotation marks found in this file.");
				
				// Find column delimiter in a suitable line -- in the line starting 2/3 from the beginning.
				// Strategy: first tab found > first semicolon found > first comma that does not look
				// like a decimal comma > anything else
				bool decimalPoint;
				string delimiterSourceLine;
				
				// The delimiter is taken from the line two thirds into the file, which is usually
				// inside the data block and past any header. With 9 lines this is index 6.
				i = numLines * 2/3;
				delimiterSourceLine = Text.Substring (lineStarts[i], lineLengths[i]);
				log.AppendLine ("Determining column separator using line " + (i+1) + ", which reads:");
				log.AppendLine (delimiterSourceLine.Replace ('\t', ' '));
				
				// Any '.' anywhere in this line means a comma here is taken as a delimiter rather
				// than a decimal comma.
				decimalPoint = delimiterSourceLine.IndexOf (".") >= 0;
				bool beginningOfWord = true;
				bool lineStartedWithComma = false;
				for (i = 0; i < delimiterSourceLine.Length; i++) {
					if (delimiterSourceLine[i] == '"') {
						// skip this quoted text
						do {
							i++;
						} while (delimiterSourceLine[i] != '"');
					} else if (delimiterSourceLine[i] == '\t') {
						columnDelimiter = '\t';
						log.AppendLine ("TAB found at position " + (i+1) + " in this line. Using it as column delimiter.");
						break;
					} else if (delimiterSourceLine[i] == ';') {
						columnDelimiter = ';';
						log.AppendLine ("Semicolon found at position " + (i+1) + " in this line. Using it as column delimiter.");
						break;
					} else if (delimiterSourceLine[i] == ',') {
						// A comma between two digits at the start of a word, in a line without
						// '.', is treated as a decimal comma and skipped. Any other comma becomes
						// the delimiter.
						if ((i == 0 					// comma at beginning of line
						     || i == delimiterSourceLine.Length - 1 		// ... at the end
						     || delimiterSourceLine[i-1] < '0' || delimiterSourceLine[i-1] > '9' 	// non-numeral before comma
						     || delimiterSourceLine[i+1] < '0' || delimiterSourceLine[i+1] > '9'	// no numeral after comma
							) || decimalPoint		// there is sth that looks like a decimal point
						    || !beginningOfWord
						    ) {
							columnDelimiter = ',';
							log.AppendLine ("comma found at position " + (i+1) + " in this line. Using it as column delimiter, because");
						} else if (!lineStartedWithComma) {
							log.AppendLine ("Comma found at position " + (i+1) + " in this line. Looks like a decimal separator, but keep on checking.");
							lineStartedWithComma = true;
						}
						beginningOfWord = false;
					} else if (delimiterSourceLine[i] == ' ') {
						// words are beginning when the current character is a space and the previous character was not
						beginningOfWord = true;
					}
				}
				// If no tab, semicolon or delimiting comma was found, inner spaces act as the
				// delimiter. Otherwise the delimiter stays 0 and every line is read as one column.
				if (columnDelimiter == (char) 0) {
					if (delimiterSourceLine.Trim ().IndexOf (' ') >= 0) {
						// space in the middle of the line
						columnDelimiter = ' ';
						log.AppendLine ("One or more spaces found in this line (after trimming). Using it as column delimiter.");
					} else {
						log.AppendLine ("No column delimiter found in this line. Assuming this file has only one data column.");
					}
				}
				
				// Count columns in this line:
				int numColumns = CountColumns (delimiterSourceLine, 0, delimiterSourceLine.Length);
				log.AppendLine (numColumns + " columns found in this line.");
				
				// Infer if user made a mistake and the table needs transposition:
				bool transposed = (numColumns > numLines * 4);
				if (transposed) {
					log.AppendLine ("File has more than four times as many columns as it has lines: data table will be transposed.");
				} else {
					log.AppendLine ("No transposition required.");					
				}
				
				// Infer numbers of header lines and footer lines: go from beginning until a line with a number appears, and from the end.
				int numHeaderLines	= 0;
				int numFooterLines = 0;
				i = 0;
				// When transposed, header and footer "lines" are leading and trailing fields of
				// the first line, so only line 0 decides how many there are.
				if (transposed) {
					// If table is transposed: find first column which contains number in first line
					// and find last column which contains number in first line
					double[] firstLine = ParseLine (Text, lineStarts[0], lineLengths[0]);
					while (Double.IsNaN (firstLine[i])) {
						i++;
						if (i == firstLine.Length) {
							log.AppendLine ("No number found in first line of file.");
							throw new Exception ("No numerical data found in file.");						
						}
					}
					numHeaderLines = i;
					i = firstLine.Length - 1;
					while (Double.IsNaN (firstLine[i]))
						i--;
					numFooterLines = firstLine.Length - 1 - i;
					
				} else {
					// If table is not transposed: find first line that contains number in first column
					// and find last line that contains number in first column
					while (Double.IsNaN (ParseFirstColumn (Text, lineStarts[i], lineLengths[i]))) {
						i++;
						if (i == numLines) {
							log.AppendLine ("There is no line that contains a number before the column delimiter.");
							throw new Exception ("No numerical data found in file.");
						}
					}
					numHeaderLines = i;
					i = numLines - 1;
					while (Double.IsNaN (ParseFirstColumn (Text, lineStarts[i], lineLengths[i])))
						i--;
					numFooterLines = numLines - 1 - i;
				}
				log.AppendLine ("The file has " + numHeaderLines + " header lines and " + numFooterLines + " footer lines.");
				
				// Find complete data table, and count columns.
				int minColumns = Int32.MaxValue;
				if (transposed) {
					log.AppendLine ("Assuming the table is strictly rectangular (required for transposition).");
					// Transposition assumes every line has the same field count as the sample
					// line. A shorter line would make the indexing below go out of range.
					numDataLines = numColumns - numHeaderLines - numFooterLines;
					numDataColumns = numLines;
					minColumns = numLines;
				} else {
					numDataLines = numLines - numHeaderLines - numFooterLines;
					for (i = numHeaderLines; i < numLines - numFooterLines; i++) {
						int n;
						n = CountColumns (Text, lineStarts[i], lineLengths[i]);
						if (n > numDataColumns)
							numDataColumns = n;
						if (n < minColumns)
							minColumns = n;
					}
				}
				log.AppendLine ("The remaining data table has " + numDataColumns + " columns and " + numDataLines + " lines.");
				if (NumDataColumns != minColumns) {
					log.AppendLine ("Some lines have less columns (" + minColumns + " or more).");
				}
				
				// Now get the actual data.
				Data = new double[numDataColumns, numDataLines];
				HeaderLines = new string[numHeaderLines];
				FooterLines = new string[numFooterLines];
				
				if (transposed) {
					for (i = 0; i < numLines; i++) {
						string[] columnInCurrentLine = SplitLine (Text, lineStarts[i], lineLengths[i]);
						for (int j = numHeaderLines; j < numColumns - numFooterLines; j++) {
							double number;
							// Decimal commas are turned into points before parsing with the
							// invariant culture, so "1,5" and "1.5" both read as 1.5. Unparsable
							// cells become NaN.
							if (Double.TryParse (columnInCurrentLine[j].Replace (',','.'), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out number)) {
								Data[i, j - numHeaderLines] = number;
							} else {
								Data[i, j - numHeaderLines] = Double.NaN;
							}
						}
						if (i == 0) {
							for (int j = 0; j < numHeaderLines; j++) {
								HeaderLines[j] = columnInCurrentLine[j];
							}
							for (int j = 0; j < numFooterLines; j++) {
								FooterLines[j] = columnInCurrentLine[numColumns - numFooterLines + j];
							}							
						} else {
							for (int j = 0; j < numHeaderLines; j++) {
								// Each transposed header field gathers the matching field of every
								// line, joined with the column delimiter.
								HeaderLines[j] += columnDelimiter + columnInCurrentLine[j];
							}
							for (int j = 0; j < numFooterLines; j++) {
								FooterLines[j] += columnDelimiter + columnInCurrentLine[numColumns - numFooterLines + j];
							}
						}
					}					
				} else {				
					for (i = numHeaderLines; i < numLines - numFooterLines; i++) {
						double[] lineData;
						lineData = ParseLine (Text, lineStarts[i], lineLengths[i]);
						// Cells missing from a shorter line are NaN, as unparsable ones are.
						for (int j = 0; j < numDataColumns; j++) {
							Data[j, i - numHeaderLines] = j < lineData.Length ? lineData[j] : Double.NaN;
						}
					}
					for (i = 0; i < numHeaderLines; i++) {
						HeaderLines[i] = Text.Substring (lineStarts[i], lineLengths[i]);
					}
					for (i = 0; i < numFooterLines; i++) {
						FooterLines[i] = Text.Substring (lineStarts[i + numLines - numFooterLines], lineLengths[i + numLines - numFooterLines]);
					}
				}
				if (numHeaderLines > 0) {
					// The last header line supplies the column headers only if it splits into
					// exactly numDataColumns fields.
					string[] columnsInLastHeaderLine = SplitLine (HeaderLines[numHeaderLines - 1]);
					if (columnsInLastHeaderLine.Length == numDataColumns)
						ColumnHeaders = columnsInLastHeaderLine;
				}
				if (ColumnHeaders == null)
					log.AppendLine ("No line with column headers found.");
				else
					log.AppendLine ("Column headers: " + HeaderLines[numHeaderLines - 1].Replace ('\t', ' '));
			}
			catch (Exception x) {
				log.AppendLine ("ERROR: " + x.Message);
				// The error is logged and rethrown. The fields cleared at the start stay partly
				// filled.
				throw;
			}
		}

		double[] ParseLine(string Line, int Start, int Length)
		{
			string[] columns = SplitLine (Line, Start, Length);
			double[] data = new double[columns.Length];
			for (int i = 0; i < columns.Length; i++) {
				if (!Double.TryParse (columns[i].Replace (',','.'), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out data[i])) {
					data[i] = Double.NaN;
				}
			}
			return data;
		}
		
		public string[] SplitLine(string line)
		{
			return SplitLine (line, 0, line.Length);			
		}

		string[] SplitLine(string Text, int Start, int Length)
		{
			// This is only a capacity hint. The list grows as needed.
			int cap = numDataColumns;
			if (cap == 0) cap = 128;
			List<string> columns = new List<string> (cap);
			int colStart = Start;
			int colEnd;
			int lineEnd = Start + Length;
			bool dqmPresent = false;
			
			// With space as the delimiter, runs of spaces count as one separator. Other delimiters
			// keep empty fields.
			while (colStart < lineEnd) {
				if (columnDelimiter == ' ')
					while (colStart < lineEnd && Text[colStart] == ' ') colStart++;
					
				colEnd = colStart;
				while (colEnd < lineEnd && Text[colEnd] != columnDelimiter) {
					if (Text[colEnd] == '"' && colEnd < lineEnd - 1) {
						// search for closing quote
						dqmPresent = true;
						do {
							colEnd++;
						} while (Text[colEnd] != '"' && colEnd < lineEnd - 1);
					}
					colEnd++;
				}
				if (dqmPresent) {
					StringBuilder columnBuilder = new StringBuilder (colEnd - colStart);
					// remove quotation marks, keep doubled ones as a single one
					for (int j = colStart; j < colEnd - 1; j++) {
						if (Text[j] != '"') {
							columnBuilder.Append (Text[j]);
						} else if (Text[j+1] == '"') {
							columnBuilder.Append ('"');
							j++;
						}
					}
					if (Text[colEnd-1] != '"') {
						columnBuilder.Append (Text[colEnd-1]);				
					}
					columns.Add (columnBuilder.ToString ());
				} else {
					columns.Add (Text.Substring (colStart, colEnd - colStart));
				}
				colEnd++;
				dqmPresent = false;
				// A delimiter as the last character adds an empty final field, so "1;2;" gives
				// three fields. CountColumns must follow the same rule.
				if (colEnd == lineEnd) {
					// There is a trailing column delimiter.
					// There should be another column, which is empty: Add one.
					columns.Add ("");
				}
				colStart = colEnd;
			}			
			return columns.ToArray ();
		}
		
		/// <summary>
		/// This must count fields exactly as SplitLine splits them. The table size depends on the
		/// two agreeing.
		/// </summary>
		int CountColumns(string Text, int Start, int Length)
		{
			int count = 0;
			int i = Start;
			int end = Start + Length;
			while (i < end) {
				if (columnDelimiter == ' ')
					while (i < end && Text[i] == ' ') i++;
					
				while (i < end && Text[i] != columnDelimiter) {
					if (Text[i] == '"' && i < end - 1) {
						// search for closing quote
						do {
							i++;
						} while (Text[i] != '"' && i < end - 1);
					}
					i++;
				}
				count++;
				i++;			
				if (i == end) {
					// trailing delimiter => there should be another (empty) column
					count ++;
				}
			}
			return count;
		}
		
		/// <summary>
		/// This parses only the first field, without splitting the whole line. It returns NaN if
		/// that field is not a number.
		/// </summary>
		double ParseFirstColumn(string Text, int Start, int Length)
		{
			int i = Start;
			int end = Start + Length;
			bool dqmPresent = false;
			if (columnDelimiter == ' ')
				while (i < end && Text[i] == ' ') i++;
			while (i < end && Text[i] != columnDelimiter) {
				if (Text[i] == '"' && i < end - 1) {
					// found opening quote, search for closing quote
					dqmPresent = true;
					do {
						i++;
					} while (Text[i] != '"' && i < end - 1);
				}
				i++;
			}
			string data;
			if (dqmPresent) {
				// remove quotation marks, keep doubled ones as a single one
				StringBuilder dataBuilder = new StringBuilder (i - Start);
				for (int j = Start; j < i - 1; j++) {
					if (Text[j] != '"') {
						dataBuilder.Append (Text[j]);
					} else if (Text[j+1] == '"') {
						dataBuilder.Append ('"');
						j++;
					}
				}
				if (Text[i-1] != '"') {
					dataBuilder.Append (Text[i-1]);				
				}						
				data = dataBuilder.ToString ();
			} else {
				data = Text.Substring (Start, i - Start);
			}
			
			double x;
			if (!Double.TryParse (data.Replace (',', '.'), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out x))
				return Double.NaN;
			return x;		
		}		
	}
}
