/*
 * Writes CSV rows by appending delimiter-joined strings to a file, opening and closing it for
 * every row. The heading count set at construction limits how many values a data row may carry.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TelvaDex.DataLogging
{
    public class CsvDataWriter
    {
        public string _fileLocation;
        public int _numberofColumns { get; set; }
        public string _delimiter { get; set; }
        public CsvDataWriter(string fileLocation, List<string> columnHeadings, string Delimiter)
        {
            _fileLocation = fileLocation;
            _delimiter = Delimiter;
            _numberofColumns = columnHeadings.Count;
            writeHeadings(columnHeadings);
        }

        public void writeHeadings(List<string> ColumnHeadings)
        {
            string temp = "";
            foreach (string heading in ColumnHeadings)
            {
                // Every item is followed by the delimiter, so headings A and B with a comma give
                // A,B, with a trailing comma.
                temp = temp + heading + _delimiter;
            }
            writeRow(temp);
        }

        private void writeRow(string stringToWrite)
        {
            // Append mode creates the file if it is absent and adds to its end otherwise.
            using (StreamWriter writer = new StreamWriter(_fileLocation, true))
            {
                writer.WriteLine(stringToWrite);
            }
        }

        public void writeData(List<string> values)
        {
            // Fewer values than headings are allowed; only extra values throw.
            if (values.Count > _numberofColumns)
        {
                throw new Exception();
            }
        string stringToWrite = "";
        foreach (string value in values)
        {
            string valueWithCommaCheck = value;
                switch (value)
                {
                    // Null values skip quoting and add an empty field. With a comma delimiter, 1
                    // and a,b give 1,"a,b",.
                    case string v when v != null && v.Contains(_delimiter):
                        valueWithCommaCheck = '"' + valueWithCommaCheck + '"';
                        break;
                }
                stringToWrite = stringToWrite + valueWithCommaCheck + _delimiter;
        }
        writeRow(stringToWrite);
        }
    }
}
