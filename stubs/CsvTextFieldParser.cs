// Stand-in for NotVisualBasic.FileIO.CsvTextFieldParser, which the package registry does not serve.
// It keeps only the members that JsonNode and Matrix call and hands the work on to the framework's
// Microsoft.VisualBasic.FileIO.TextFieldParser.
using System.Text;
using Microsoft.VisualBasic.FileIO;

namespace NotVisualBasic.FileIO
{
    public class CsvTextFieldParser : IDisposable
    {
        private readonly TextFieldParser parser;

        public CsvTextFieldParser(Stream stream)
        {
            parser = new TextFieldParser(stream);
        }

        public CsvTextFieldParser(string path)
        {
            parser = new TextFieldParser(path);
        }

        public CsvTextFieldParser(string path, Encoding encoding, bool detectEncoding)
        {
            parser = new TextFieldParser(path, encoding, detectEncoding);
        }

        public string[] Delimiters { get => parser.Delimiters; set => parser.SetDelimiters(value); }

        public bool HasFieldsEnclosedInQuotes { get => parser.HasFieldsEnclosedInQuotes; set => parser.HasFieldsEnclosedInQuotes = value; }

        public bool TrimWhiteSpace { get => parser.TrimWhiteSpace; set => parser.TrimWhiteSpace = value; }

        public bool EndOfData => parser.EndOfData;

        public string[] ReadFields()
        {
            return parser.ReadFields();
        }

        public void Dispose()
        {
            parser.Dispose();
        }
    }
}
