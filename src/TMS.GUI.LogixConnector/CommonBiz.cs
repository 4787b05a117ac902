/*
 * Fills a new DataSet from a SQL query over a connection that UIProxy opens and disposes for each
 * call.
 */
using System.Data;
using MySqlConnector;

namespace TMS.GUI.LogixConnector
{
	public static class CommonBiz
	{
		public static DataSet GetDataBySql(string sql)
		{
			var ds = new DataSet();
			using (var conn = UIProxy.Open())
			{
				new MySqlDataAdapter(sql, conn).Fill(ds);
			}
			return ds;
		}
	}
}
