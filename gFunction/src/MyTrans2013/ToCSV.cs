/*
 * Exports tabular data to comma-separated text files, either from a DataTable with a header row
 * supplied by the caller or from the visible columns of a DataGridView. Both WriteCSV overloads
 * open a StreamWriter in the system default encoding, write a header line and then one line per
 * row, and pass every value through Field. Any failure is reported as false rather than thrown,
 * and the writer is closed if it had been opened.
 */
using System;
using System.Linq;
using System.Text;

using System.Data;
using System.Windows.Forms;

namespace MyTrans2013
{
    public class ToCSV
    {
        /// <summary>
        /// A CSV field: quoted, with its quotes doubled, when it holds a comma, a quote or a line break.
        /// </summary>
        private static String Field(String value)
        {
            // Values with none of the four characters pass unchanged. For example 42 stays 42,
            // while 5" pipe, a becomes "5"" pipe, a" with its quote doubled and the whole value
            // wrapped in quotes.
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Cells are matched to names by position only: item i is read for each i below
        /// xColumnsName.Length. So the names array must not be longer than the table's column
        /// count, and table columns past its length are not written.
        /// </summary>
        public bool WriteCSV(String xFileName, bool xAppend, DataTable dtTable, String[] xColumnsName)
        {
            System.IO.StreamWriter writer = null;
            try
            {
                // With xAppend true the header line is written again after the existing content,
                // so appending to a file that already has a header repeats that header.
                writer = new System.IO.StreamWriter(xFileName, xAppend, Encoding.Default);
                writer.WriteLine(String.Join(",", xColumnsName.Select(Field)));

                String[] strArray = new String[xColumnsName.Length];
                foreach (DataRow r in dtTable.Rows)
                {
                    for (int i = 0; i < strArray.Length; i++)
                        strArray[i] = Field(r.ItemArray.GetValue(i).ToString());
                    writer.WriteLine(String.Join(",", strArray));
                }

                writer.Flush();
                writer.Close();
                return true;
            }
            catch
            {
                if (writer != null) writer.Close();
                return false;
            }
        }
        /// <summary>
        /// Headers and cells are checked for visibility separately, and only visible ones are
        /// written. Convert.ToString turns a null cell value into an empty field. A row with no
        /// visible cells produces no line at all.
        /// </summary>
        public bool WriteCSV(String xFileName, bool xAppend,DataGridView dgData)
        {
            System.IO.StreamWriter writer = null;
            try
            {
                writer = new System.IO.StreamWriter(xFileName, xAppend, Encoding.Default);
                //写入标题
                String output = "";
                for (int i = 0; i < dgData.ColumnCount; i++)
                {
                    if (dgData.Columns[i].Visible == true) output = output + Field(dgData.Columns[i].HeaderText) + ",";
                }
                if (output.Length > 0)
                {
                    // Each field is written with a trailing comma, and Substring removes the last
                    // one. For example, with visible headers A and C the text is "A,C," and the
                    // line written is "A,C".
                    writer.WriteLine(output.Substring(0, output.Length - 1));
                }

                for (int i = 0; i < dgData.Rows.Count; i++)
                {
                    output = "";
                    for (int j = 0; j < dgData.Rows[i].Cells.Count; j++)
                    {
                        if (dgData.Rows[i].Cells[j].Visible==true ) output = output + Field(Convert.ToString(dgData.Rows[i].Cells[j].Value)) + ",";
                    }
                    if (output.Length > 0)
                    {
                        writer.WriteLine(output.Substring(0, output.Length - 1));
                    }
                }

                writer.Flush();
                writer.Close();
                return true;
            }
            catch( Exception)
            {
                if (writer != null) writer.Close();
                return false;
            }
        }

    }
}
