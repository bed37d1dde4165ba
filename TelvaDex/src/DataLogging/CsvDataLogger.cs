/*
 * Adds the current time to the front of each row and appends the row to a CSV file through a
 * CsvDataWriter. Construction first moves earlier OI_datalog_file files into the archive
 * directory. It then names a time-stamped file, and the writer writes the headings to it at once.
 * After more than 50000 rows, the writer is pointed at a fresh file and the headings are written
 * again.
 */
using System;
using System.Collections.Generic;
using System.IO;
namespace TelvaDex.DataLogging
{
	public class CsvDataLogger
	{
		public string _currentFileName;
		public string _currentDirectory;
		public string _logFileStringAdder { get; set; }
		private int _logcount = 0;
		private CsvDataWriter _csvDataWriter;
		public string _archiveFileLocation;
		private List<string> _listOfHeadings;
		public CsvDataLogger(List<string> listOfHeadings, string archiveFileLoc, string currentDirectory, string logFileAdder, string delimiter, string logFileName)
		{
			_listOfHeadings = listOfHeadings;
			_archiveFileLocation = archiveFileLoc;
			_currentDirectory = currentDirectory;
			archiveLastDatalogFiles(_currentDirectory);
			_logFileStringAdder = logFileAdder;
			_currentFileName = _currentDirectory;
			// Date and time parts are appended without padding, so month 3 adds 3, not 03.
			string fileName = DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString()
					+ DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString()
					+ DateTime.Now.Millisecond.ToString() + logFileName + _logFileStringAdder;
			fileName = fileName + ".CSV";
			_currentFileName = _currentFileName +  "\\" + fileName;
			_csvDataWriter = new CsvDataWriter(_currentFileName, listOfHeadings, delimiter);

		}
		public void writeDataWithTimestamp(List<string> listOfData)
		{
			// The default time format depends on the current culture. If it contains the
			// delimiter, the writer quotes it.
			string timestamp = DateTime.Now.ToString();
			List<string> tempList = new List<string>();
			tempList.Add(timestamp);
			tempList.AddRange(listOfData);
			// The timestamp takes one column, so listOfData may hold at most one fewer item than
			// there are headings, or writeData throws.
			_csvDataWriter.writeData(tempList);
			_logcount++;
			// The count reaches 50001 on the 50001st row, so each file holds 50001 data rows
			// before rolling over.
			if (_logcount > 50000)
			{
				_logcount = 0;
				createNewLogFile();
			}
		}
		public void createNewLogFile()
		{
			string oldFileAddress = Path.GetFileName(_currentFileName);
			_currentFileName = _currentDirectory;
			// Rolled files use the fixed OI_datalog_file name, which the archive search in the
			// constructor matches.
			_currentFileName = _currentFileName + "\\" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + DateTime.Now.Day.ToString()
					+ DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString()
					+ DateTime.Now.Millisecond.ToString() +  "_OI_datalog_file" +_logFileStringAdder + ".CSV";
			string file_path = Path.Combine(_archiveFileLocation, oldFileAddress);
			_csvDataWriter._fileLocation = _currentFileName;
			_csvDataWriter.writeHeadings(_listOfHeadings);
		}
		private void archiveLastDatalogFiles(string currentDirectory)
		{
			// GetFiles is outside the try, so a missing directory throws from the constructor.
			// Inside the try, the first failed move silently ends archiving.
			string[] fileNames = System.IO.Directory.GetFiles(currentDirectory, "*OI_datalog_file*");
			try
			{
				foreach (string fileName in fileNames)
				{
					string fileOnly = Path.GetFileName(fileName);
					File.Move(fileName, _archiveFileLocation + "\\" + fileOnly);
				}
			}
			catch
			{
			}
		}
	}
}
