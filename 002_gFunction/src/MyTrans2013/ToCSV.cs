using System;
using System.Linq;
using System.Text;

using System.Data;
using System.Windows.Forms;

namespace MyTrans2013
{
    public class ToCSV
    {
        public bool WriteCSV(String xFileName, bool xAppend, DataTable dtTable, String[] xColumnsName)
        {
            try
            {
                System.IO.StreamWriter reader = new System.IO.StreamWriter(xFileName, xAppend, Encoding.Default);
                reader.WriteLine(String.Join(",", xColumnsName));

                String[] strArray = new String[xColumnsName.Length];
                foreach (DataRow r in dtTable.Rows)
                {
                    for (int i = 0; i < strArray.Length; i++)
                        strArray[i] = r.ItemArray.GetValue(i).ToString();
                    reader.WriteLine(String.Join(",", strArray));
                }

                reader.Flush();
                reader.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool WriteCSV(String xFileName, bool xAppend,DataGridView dgData)
        {
            try
            {
                System.IO.StreamWriter reader = new System.IO.StreamWriter(xFileName, xAppend, Encoding.Default);
                //写入标题
                String output = "";
                for (int i = 0; i < dgData.ColumnCount; i++)
                {
                    if (dgData.Columns[i].Visible == true) output = output + dgData.Columns[i].HeaderText + ",";
                }
                if (output.Length > 0)
                {
                    reader.WriteLine(output.Substring(0, output.Length - 1));
                }

                for (int i = 0; i < dgData.Rows.Count; i++)
                {
                    output = "";
                    for (int j = 0; j < dgData.Rows[i].Cells.Count; j++)
                    {
                        if (dgData.Rows[i].Cells[j].Visible==true ) output = output + Convert.ToString(dgData.Rows[i].Cells[j].Value) + ",";
                    }
                    if (output.Length > 0)
                    {
                        reader.WriteLine(output.Substring(0, output.Length - 1));
                    }
                }

                reader.Flush();
                reader.Close();
                return true;
            }
            catch( Exception)
            {
                return false;
            }
        }

    }
}
