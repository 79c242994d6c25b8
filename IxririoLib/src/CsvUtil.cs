/*
 * Writes and reads comma-separated files in Shift_JIS. WriteCsv marks every header cell with a
 * leading "#", and ReadCsv drops any row whose first field starts with "#", so a file written here
 * reads back as its data rows only. The row writer quotes a field only when it needs to and ends
 * each row with CRLF.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace Ixririo.Lib {
    public class CsvUtil {

        public static void WriteCsv(string path, string[] header, List<string[]> rowList) {
            using (var writer = new StreamWriter(path, false,
                    Encoding.GetEncoding("Shift_JIS"))) {
                // Edits the caller's header array in place. Cells that already start with "#" are
                // left alone, so writing the same header twice does not produce "##".
                for (int i = 0; i < header.Length; i++) {
                    if (!header[i].StartsWith("#")) {
                        header[i] = "#" + header[i];
                    }
                }
                WriteCsv(writer, header);
                foreach (string[] row in rowList) {
                    WriteCsv(writer, row);
                }
                writer.Flush();
            }
        }
        public static List<string[]> ReadCsv(string path) {
            using (var parser = new TextFieldParser(path,
                    Encoding.GetEncoding("Shift_JIS"))) {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(",");
                var list = new List<string[]>();
                while (!parser.EndOfData) {
                    string[] row = parser.ReadFields();
                    // Skips the header and any other "#" row; a data row whose first value begins
                    // with "#" is dropped the same way.
                    if (row.Length == 0 || row[0].StartsWith("#")) {
                        continue;
                    }
                    list.Add(row);
                }
                return list;
            }
        }

        public static void WriteCsv(StreamWriter writer, string[] row) {
            int size = row.Length;
            for (int i = 0; i < size; i++) {
                string str = row[i];
                // A field is quoted when it holds a quote, comma, CR or LF, or has a leading or
                // trailing space or tab, so that its exact content survives parsing.
                if (str.IndexOf('\"') != -1 ||
                        str.IndexOf(',') != -1 ||
                        str.IndexOf('\r') != -1 ||
                        str.IndexOf('\n') != -1 ||
                        str.StartsWith(" ") ||
                        str.StartsWith("\t") ||
                        str.EndsWith(" ") ||
                        str.EndsWith("\t")) {
                    // Inner quotes are doubled before wrapping: a"b is written as "a""b".
                    if (str.IndexOf('\"') != -1) {
                        str = str.Replace("\"", "\"\"");
                    }
                    str = "\"" + str + "\"";
                }
                writer.Write(str);
                if (i != size - 1) {
                    writer.Write(',');
                }
            }
            writer.Write("\r\n");
        }

    }

}
