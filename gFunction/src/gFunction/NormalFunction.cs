/*
 * Helpers that read and update settings kept in a SQL database, through one shared SQLFactory, and
 * in INI files. GetVersion applies a one-shot INI file to the sVersion table, then builds a
 * display string from the enabled row. Each Have… method detects a table by running a query that
 * returns no rows and treating any exception as absence. CheckTxcode uses HaveTxcode, and
 * inTheHW32List uses GetHW32List. The flag readers use only the first sSystemPara row and fall
 * back to a default when that table is empty.
 */
using System;
using System.Windows.Forms;
using System.Data;

using SQLDAL;
using RWini;

namespace gFunction
{
	public class NormalFunction
	{
		/// <summary>
		/// Data-access object shared by every instance method; the static members never touch it.
		/// </summary>
		SQLFactory dal = new SQLFactory();

		public NormalFunction()
		{
		}

		/// <summary>
		/// 获取当前版本信息
		/// </summary>
		public string GetVersion()
		{
			// The INI file is applied once and then deleted below, so later calls only read the
			// database.
			if(System.IO.File.Exists(@"c:\sVersion.ini"))
			{
				ClassIniFile ini = new ClassIniFile(@"c:\sVersion.ini");

				string xVersion = ini.GetString("sVersion","xVersion","7878").Trim();
				string xRemark = ini.GetString("sVersion","xRemark","标准门标管理软件").Trim();

				// Clearing every flag first means that, after the branch below, only rows whose
				// xVer equals xVersion stay enabled.
				dal.ExecSQL("Update sVersion Set xEnabled = 0");

				DataSet ds = dal.GetDataSet("Select * from sVersion Where xVer = '" + xVersion.Replace("'", "''") + "'");

				// Existing version rows are re-enabled; otherwise a row is inserted with the INI
				// remark. Quotes are doubled to keep each SQL literal intact.
				if(ds.Tables[0].Rows.Count > 0)
				{
					dal.ExecSQL("Update sVersion Set xEnabled = 1 Where xVer = '" + xVersion.Replace("'", "''") + "'");
				}
				else
				{
					dal.ExecSQL("Insert into sVersion(xVer,xRemark,xEnabled) Values('" + xVersion.Replace("'", "''") + "','" + xRemark.Replace("'", "''") + "',1)");
				}

				ds.Dispose();

				System.IO.File.Delete(@"c:\sVersion.ini");
			}

			string rVal = "";
			// With no enabled row the result stays ""; with several, only the first is used.
			DataTable dt = dal.GetDataSet("Select * from sVersion Where xEnabled <> 0 ").Tables[0];
			if(dt.Rows.Count > 0)
			{
				// For example, xVer "7878" with remark "R" gives "7878-R". The switch then swaps
				// the remark for a fixed name plus tspName, and unlisted codes keep the stored
				// remark.
				rVal = dt.Rows[0]["xVer"] + "-" + dt.Rows[0]["xRemark"];
				
				string tspName = " @绿色版";

				// Only the text before the first '-' is matched and kept, so a hyphen inside xVer
				// itself would cut the code short.
				string m_VersionString = rVal.Split('-')[0];

				switch(m_VersionString)
				{
					case "0801":
						rVal = rVal.Split('-')[0] + "-丙方联动门管理软件" + tspName;
						break;
					case "1111":
						rVal = rVal.Split('-')[0] + "-嵌入式一体机管理软件" + tspName;
						break;
					case "2009":
						rVal = rVal.Split('-')[0] + "-标准联动门管理软件" + tspName;
						break;
					case "7878":
						rVal = rVal.Split('-')[0] + "-标准门禁管理软件" + tspName;
						break;
					case "78781":
						rVal = rVal.Split('-')[0] + "-甲方大楼门禁管理软件" + tspName;
						break;
					case "78782"://四方版
						rVal = rVal.Split('-')[0] + "-标准门禁管理软件四方版" + tspName;
						break;
					case "78783":
						rVal = rVal.Split('-')[0] + "-甲方ATM加钞管理软件" + tspName;
						break;
					case "78784":
						rVal = rVal.Split('-')[0] + "-门禁管理软件" + tspName;
						break;
					case "78785":
						rVal = rVal.Split('-')[0] + "-乙方身份识别系统" + tspName;
						break;
					case "78786"://智能柜门禁
						rVal = rVal.Split('-')[0] + "-智能仓管理软件" + tspName;
						break;
					case "78787"://监狱门禁
						rVal = rVal.Split('-')[0] + "-监狱专用门禁管理软件" + tspName;
						break;
					case "7373"://VIP客户室
						rVal = rVal.Split('-')[0] + "-VIP客户室门禁管理软件" + tspName;
						break;
					case "9999"://智能小区版
						rVal = rVal.Split('-')[0] + "-智能小区门禁管理软件" + tspName;
						break;
				}
			}

			dt.Dispose();

			return rVal;
		}

		/// <summary>
		/// 获取公司信息
		/// </summary>
		public string GetCompanyInfo()
		{
			string strCompanyInfo = "";
			// Reads Setup.ini from the startup folder and joins four CompanyInfo keys with '#'.
			// Missing keys become empty, e.g. "ID#Name##" when Tel and About are absent.
			ClassIniFile ini = new ClassIniFile(System.Windows.Forms.Application.StartupPath + @"\Setup.ini");
			strCompanyInfo = ini.GetString("CompanyInfo","CompanyID","");
			strCompanyInfo += "#" + ini.GetString("CompanyInfo","CompanyName","");
			strCompanyInfo += "#" + ini.GetString("CompanyInfo","Tel","");
			strCompanyInfo += "#" + ini.GetString("CompanyInfo","About","");

			return strCompanyInfo;
		}


		/// <summary>
		/// 是否已创建SQL Server表sTimeAreaExpand
		/// </summary>
		/// <returns>true(已创建) false(未创建)</returns>
		public bool HaveExpandTimeArea()
		{
			bool rVal = false;
			// "1<>1" makes the query return no rows, so only the table's existence is tested. Any
			// exception, including a connection failure, yields false.
			string strSQL = "Select * from sTimeAreaExpand Where 1<>1";
			try
			{
				dal.GetDataSet(strSQL);
				rVal = true;
			}
			catch
			{
				rVal = false;
			}

			return rVal;
		}


		/// <summary>
		/// 是否已创建SQL Server表sGroupDoor
		/// </summary>
		/// <returns>true(已创建) false(未创建)</returns>
		public bool HaveGroupDoor()
		{
			bool rVal = false;
			string strSQL = "Select * from sGroupDoor Where 1<>1";
			try
			{
				dal.GetDataSet(strSQL);
				rVal = true;
			}
			catch
			{
				rVal = false;
			}

			return rVal;
		}


		/// <summary>
		/// 是否有某个列
		/// </summary>
		/// <param name="xTableName">表名称</param>
		/// <param name="xColumnName">字段名称</param>
		/// <returns>true(有) false(没有)</returns>
		public bool haveOneColumn(string xTableName, string xColumnName)
		{
			bool rVal = false;

			// Unlike the Have… probes, an exception from a missing table is not caught here and
			// reaches the caller.
			string strSQL = "Select * from " + xTableName + " Where 1<>1";
			
			// The probe reads xTableName's columns, and the column match ignores case.
			using(DataSet ds = dal.GetDataSet(strSQL))
			{
				foreach(System.Data.DataColumn tCol in ds.Tables[0].Columns)
				{
					if (tCol.ColumnName.ToLower().Equals(xColumnName.ToLower()))
					{
						rVal = true;
						break;
					}
				}
			}

			return rVal;
		}
		#region 是否已创建SQL Server表mDuressCard
		public bool HaveDuressCard()
		{
			bool rVal = false;

			try
			{
				string strSQL = "Select * from mDuressCard Where 1<>1";
				dal.GetDataSet(strSQL);
				rVal = true;
			}
			catch
			{
				rVal = false;
			}

			return rVal;
		}
		#endregion

		#region 是否已创建SQL Server表sTxcode
		public bool HaveTxcode()
		{
			bool rVal = false;

			try
			{
				string strSQL = "Select * from sTxcode Where 1<>1";
				dal.GetDataSet(strSQL);
				rVal = true;
			}
			catch
			{
				rVal = false;
			}

			return rVal;
		}
		#endregion

		/// <summary>
		/// 是否首卡开门
		/// </summary>
		public bool enFirstCard()
		{
			DataSet ds=	dal.GetDataSet("Select * from sSystemPara");
			if (ds.Tables[0].Rows.Count>0)
			{
				// Only the first parameter row is read; an empty table gives false below.
				bool enabled = System.Convert.ToBoolean(ds.Tables[0].Rows[0]["EnFirstCard"]);
				ds.Dispose();
				return enabled;
			}
			ds.Dispose();
				return false;
		}


		public bool enClearWarrant()
		{
			DataSet ds=	dal.GetDataSet("Select * from sSystemPara");
			if (ds.Tables[0].Rows.Count>0)
			{
				bool enabled = System.Convert.ToBoolean(ds.Tables[0].Rows[0]["enClearWarrant"]);
				ds.Dispose();
				return enabled;
			}
			ds.Dispose();

			return false;

		}

        /// <summary>
        /// 获取设备加入方式
        /// </summary>
        public int getDeviceJoinType()
        {
            int deviceJoin = 0;
            
            DataSet ds = dal.GetDataSet("Select * from sSystemPara");
            if (ds.Tables[0].Rows.Count > 0)
            {
                // When sSystemPara has no rows, the result stays 0.
                deviceJoin = Convert.ToInt32(ds.Tables[0].Rows[0]["DeviceJoinType"]);
            }
            ds.Dispose();

            return deviceJoin;
        }



		#region 按终端编号识别验证终端采用的卡号处理方式
		public bool CheckTxcode(int xTerminalNum, byte xTxcode)
		{
			bool rVal = false;
			
			if (!HaveTxcode())
			{
				rVal = true;
			}

			string m_CodeModel = "";
			DataSet ds=	dal.GetDataSet("Select * from sTerminal Where TerminalNum = " + xTerminalNum);
			if (ds.Tables[0].Rows.Count>0)
			{
				m_CodeModel = ds.Tables[0].Rows[0]["ModelCode"].ToString();
			}
			ds.Dispose();

			// A terminal with no row, or with a blank ModelCode, accepts any code.
			if (m_CodeModel.Trim().Length == 0)
			{
				rVal = true;
				return rVal;
			}


			DataTable dtTxcodeModel = dal.GetDataSet("Select * from sTxcodeModel Where ModelCode = '" + m_CodeModel.Replace("'", "''") + "'").Tables[0];

			if (dtTxcodeModel.Rows.Count > 0)
			{
				// TxcodeMember is a comma list. Each entry is lower-cased and compared with "0x"
				// plus two lowercase hex digits. For example, xTxcode 10 gives "0x0a", which
				// matches "0x0A" but not " 0x0a", because entries are not trimmed.
				string[] modelList = dtTxcodeModel.Rows[0]["TxcodeMember"].ToString().Split((','));
				foreach(string element in modelList)
				{
					if (element.ToLower().Equals("0x" + xTxcode.ToString("x2")))
					{
						rVal = true;
						break;
					}
				}
			}
			else
			{
				// A ModelCode with no sTxcodeModel row accepts any code.
				rVal = true;
			}

			return rVal;
		}
		#endregion




		#region 获取32位硬件编码
		/// <summary>
		/// If the key is empty, the default list is written back to Setup.ini, so later reads find
		/// it there.
		/// </summary>
		public static string GetHW32List()
		{
			ClassIniFile ini = new ClassIniFile(System.Windows.Forms.Application.StartupPath + @"\Setup.ini");
			string rVal = ini.GetString("HW32","HW32List","");
			
			if (rVal.Length == 0)
			{
				ini.WriteString("HW32","HW32List","700B,710B,7201");

				rVal = "700B,710B,7201";
			}

			return rVal;
		}
		#endregion
		#region 判断32位硬件编码是否合法
		public static bool inTheHW32List(string xHWCode)
		{
			// The match is exact and case-sensitive against untrimmed entries, so a list "700B,
			// 710B" would not accept "710B".
			string[] HW32List = GetHW32List().Split(',');
			bool rVal = false;
			for(int i=0;i<HW32List.Length;i++)
			{
				if (xHWCode.Equals(HW32List[i]))
				{
					rVal = true;
					break;
				}
			}

			return rVal;
		}


		/// <summary>
		/// Overwrites the list that GetHW32List and inTheHW32List read.
		/// </summary>
		public static void SetHW32List(string xHW32List)
		{
			ClassIniFile ini = new ClassIniFile(System.Windows.Forms.Application.StartupPath + @"\Setup.ini");
			ini.WriteString("HW32","HW32List", xHW32List);
		}
		#endregion

		#region 根据人员授权判断是否可操作
		/// <summary>
		/// Checks only the first operator with OperaRole '1'. OperaOperation holds comma-separated
		/// flags indexed by the 1-based OperaSite; e.g. OperaSite 3 with "1,0,1" reads "1" and
		/// returns true. With no such operator, the result is false.
		/// </summary>
		public bool isOperable(int OperaSite)
		{
			DataSet ds =dal.GetDataSet("Select * from sOperator Where OperaRole = '1'");

			if(ds.Tables[0].Rows.Count > 0)
			{
				if(!ds.Tables[0].Rows[0]["OperaOperation"].ToString().Split(',')[OperaSite-1].Equals("1"))
				{
					return false;
				}

				return true;
			}

			ds.Dispose();

			return false;
		}
		#endregion
	}
}
