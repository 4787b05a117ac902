/*
 * Gives the application its MySQL access. SetServerAddress must run first: it stores the
 * connection string from app settings, and every later call opens a fresh connection with it.
 * Queries come back as DataSets or as one string, and statements report success as a bool.
 * ExecuteQuery calls a static method of a class in this namespace, chosen by name.
 */
using System;
using System.Configuration;
using System.Data;
using MySqlConnector;

namespace TMS.GUI.LogixConnector
{
	public static class UIProxy
	{
		private static string serverAddress;

		public static void SetServerAddress()
		{
			serverAddress = ConfigurationManager.AppSettings["ServerAddress"];
		}

		internal static MySqlConnection Open()
		{
			var conn = new MySqlConnection(serverAddress);
			conn.Open();
			return conn;
		}

		public static DataSet GetDataSet(string tableName, string condition)
		{
			DataSet ds = CommonBiz.GetDataBySql("SELECT * FROM " + tableName + " WHERE 1=1 " + condition);
			ds.Tables[0].TableName = tableName;
			return ds;
		}

		public static bool ExeSql(string sql)
		{
			try
			{
				using (var conn = Open())
				{
					new MySqlCommand(sql, conn).ExecuteNonQuery();
				}
				return true;
			}
			catch (MySqlException)
			{
				// Only MySQL errors become false; any other exception still propagates.
				return false;
			}
		}

		public static string GetSingleValBySQL(string sql)
		{
			using (var conn = Open())
			{
				// A NULL value or an empty result both become "" through Convert.ToString.
				return Convert.ToString(new MySqlCommand(sql, conn).ExecuteScalar());
			}
		}

		// Calls the business method methodName of the business object bizName; null when the call fails.
		public static DataSet ExecuteQuery(string bizName, string methodName, object[] args)
		{
			try
			{
				return (DataSet)Type.GetType(typeof(UIProxy).Namespace + "." + bizName).GetMethod(methodName).Invoke(null, args);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
