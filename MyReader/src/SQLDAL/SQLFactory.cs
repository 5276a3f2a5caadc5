/*
 * Runs SQL text against the database named by SQLHelper.CONN_SQL(). Each update call opens its own
 * connection and transaction and commits on success; on any error it rolls back and rethrows, so a
 * failed call leaves nothing applied.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SQLDAL;

namespace SQLDAL
{
	public partial class SQLFactory {		
		public SQLFactory() {
		}
		
		public bool IsCanConnected()
		{
			// The finally block closes the connection whether or not Open succeeded.
			SqlConnection cnn = new SqlConnection();
			try
			{
				cnn.ConnectionString = SQLHelper.CONN_SQL();
				cnn.Open();
				return true;
			}
			catch
			{
				return false;
			}
			finally
			{
				cnn.Close();
			}
		}
		public SqlDataReader GetRecordset(CommandType cmdType, string cmdText, params SqlParameter[] cmdParms){
			// The reader owns its connection and closes it when the reader is closed, so the
			// caller must close the reader.
			return SQLHelper.ExecuteReader(SQLHelper.CONN_SQL(), cmdType, cmdText, cmdParms);
		}

		

		public int UpdateRecordset(string MyText){
			using ( SqlConnection conn = new SqlConnection(SQLHelper.CONN_SQL()) ){
				conn.Open();
				using ( SqlTransaction trans = conn.BeginTransaction() ){
					try{		
						// Passing null as the parameter array makes PrepareCommand add no
						// parameters.
						int val = SQLHelper.ExecuteNonQuery(trans, CommandType.Text, MyText, null);
						trans.Commit();
						return val;
					}catch(Exception xE){
						trans.Rollback();
						throw xE;
					}
				}
			}
		}

		
		public int ExecSQL(string MyText) {
			using ( SqlConnection conn = new SqlConnection(SQLHelper.CONN_SQL()) ){
				conn.Open();
				using ( SqlTransaction trans = conn.BeginTransaction() ){
					try{		
						int val = SQLHelper.ExecuteNonQuery(trans, CommandType.Text, MyText, null);
						trans.Commit();
						return val;
					}catch(Exception xE){
						trans.Rollback();
						throw xE;
					}
				}
			}
		}

		public int ExecSQL(string[] tSQLs) {
			try{
				using ( SqlConnection conn = new SqlConnection(SQLHelper.CONN_SQL()) ){
					conn.Open();
					using ( SqlTransaction trans = conn.BeginTransaction() ){
						int iRowsAffect = 0;
						try{		
							// Null or empty entries are skipped. All others run in one transaction
							// and their affected rows are summed, so one failing statement undoes
							// every earlier one.
							foreach ( string sqltext in tSQLs ){
								if ( string.IsNullOrEmpty(sqltext) )
									continue;
								iRowsAffect += SQLHelper.ExecuteNonQuery(trans, CommandType.Text, sqltext, null);
							}
							trans.Commit();
						}catch(Exception xE){
							trans.Rollback();
							iRowsAffect = 0;
							throw xE;
						}
						return iRowsAffect;
					}
				}
			}catch(Exception){
				throw;
			}
		}


	}
}
