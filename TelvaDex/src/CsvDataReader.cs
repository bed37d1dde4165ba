/*
 * Stores the file location given to the constructor in a public field.
 */
using System.Windows.Forms;

namespace TelvaDex
{
    class CsvDataReader
    {
        public string _fileLocation;

        public CsvDataReader(string fileLocation)
        {
            _fileLocation = fileLocation;
        }
    }
}
