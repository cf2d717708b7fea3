/*
 * Reads a delimited text file into a list of rows, each a list of field strings, with the caller's
 * separator. ParseVB uses the VisualBasic TextFieldParser, which handles quoted fields and skips
 * lines that start with '#'. Parse reads the file itself as UTF-8 and supports quoted values that
 * run across several lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace HttpCommander
{
    public static class CSVHelper
    {
        public static List<List<String>> ParseVB(String path, char separator)
        {
            List<List<String>> items = new List<List<String>>();
            using (TextFieldParser tfp = new TextFieldParser(path))
            {
                tfp.CommentTokens = new string[] { "#" };
                tfp.SetDelimiters(new string[] { separator.ToString() });
                tfp.HasFieldsEnclosedInQuotes = true;

                List<String> line = new List<String>();
                while (!tfp.EndOfData)
                {
                    // A fresh list per record, so rows already stored in items are never shared or
                    // changed.
                    line = new List<String>();
                    string[] fields = tfp.ReadFields();
                    foreach (string f in fields)
                    {
                        line.Add(f);
                    }

                    items.Add(line);
                }
            }

            return items;
        }
        /// <summary>
        /// Empty lines are skipped. A field that starts with a quote but does not end with one
        /// opens a value that continues on the following lines, joined with "\r\n". For example,
        /// the lines a,"b and c",d give one row: a, b\r\nc, d.
        /// </summary>
        public static List<List<String>> Parse(String path, char separator)
        {
            List<List<String>> items = new List<List<String>>();
            List<String> values = new List<String>();

            StreamReader sr = null;

            try
            {
                sr = new StreamReader(path, Encoding.UTF8);
                string line, value = null;
                // True while a quoted value is open across lines; fields and the row are not
                // stored until it closes.
                bool VConstIsOpen = false;
                while (sr.Peek() >= 0)
                {
                    line = sr.ReadLine();                        
                    if (!string.IsNullOrEmpty(line))
                    {
                        if (VConstIsOpen)
                        {
                            int quote = line.IndexOf("\"");
                            // The first quote closes the value unless it starts a doubled quote,
                            // so a continuation line beginning with "" keeps the value open.
                            if (quote >= 0 && quote != line.IndexOf("\"\""))
                            {
                                value += "\r\n" + line.Substring(0, quote);
                                VConstIsOpen = false;                                    
                                values.Add(value);
                                line = line.Substring(quote + 1);
                                // The closing quote ended the line, so the row is complete and no
                                // further splitting is done.
                                if (line.Length == 0)
                                {
                                    items.Add(values);
                                    values = new List<String>();
                                    continue;
                                }
                                // Skips the separator right after the closing quote so the next
                                // field does not come out as an empty string.
                                if (line[0] == separator)
                                {
                                    line = line.Substring(1);
                                }
                            }
                            else if (line.IndexOf(separator) < 0)
                            {
                                value += "\r\n" + line;
                                continue;
                            }
                        }

                        string[] strArr = line.Split(separator);

                        foreach (string t in strArr)
                        {
                            value = t;
                            if (value.IndexOf("\"") == 0)
                            {
                                value = t.Substring(1, value.Length - 1);
                                // Drops a trailing quote, so "x" becomes x; with no closing quote
                                // the field opens a multi-line value instead.
                                if (value.LastIndexOf("\"") == value.Length - 1 && value.Length > 0)
                                {
                                    value = value.Substring(0, value.Length - 1);
                                }
                                else
                                {
                                    VConstIsOpen = true;
                                }
                            }
                            if (!VConstIsOpen)
                            {
                                values.Add(value);
                            }
                        }
                        // The row is stored only when no quoted value is left open at the end of
                        // the line.
                        if (!VConstIsOpen)
                        {
                            items.Add(values);
                            values = new List<String>();
                        }
                    }
                }
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }

            return items;

        }
    }
}
