using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using TMS.GUI.LogixConnector;
using Xunit;

namespace CTMS_Trans_timer.Tests
{
	// Runs Module1 as the program does: the real UIProxy and CommonHelper on a MariaDB database made anew from
	// db/schema.sql for each test, and the platform stand-in of stubs/ with its platform.json
	// (group G100; outsourcer 顺达物流, WAIXIE_ID W1; driver U1 bound).
	public class Module1Tests
	{
		/// <summary>
		/// Read after Module1.Main runs; the constructor deletes it so each test sees only the
		/// lines of its own runs.
		/// </summary>
		const string Log = "CTMS_Trans_timer日志.txt";
		const string ServiceUrl = "http://127.0.0.1:18090/tms/server/client/";

		static Module1Tests()
		{
			// Mono reads a test domain's settings from another file: the tests point the program at their own stand-in.
			My.MySettings.Default["ServiceUrl"] = ServiceUrl;
			new Thread(() => TmsService.Program.Main(new[] { "18090" })) { IsBackground = true }.Start();
			for (int i = 0; i < 100 && !Listening(); i++)
			{
				Thread.Sleep(100);
			}
		}

		public Module1Tests()
		{
			var address = new MySqlConnectionStringBuilder(ConfigurationManager.AppSettings["ServerAddress"]);
			string db = address.Database;
			// Connects without a database, so the DROP and CREATE can run even when the database
			// does not exist yet.
			address.Database = "";
			using (var conn = new MySqlConnection(address.ConnectionString))
			{
				conn.Open();
				// Drops, recreates and fills the database in one command, so each test starts from
				// only the tables and rows of schema.sql.
				new MySqlCommand("DROP DATABASE IF EXISTS " + db + "; CREATE DATABASE " + db + "; USE " + db + ";\n"
					+ File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql")), conn).ExecuteNonQuery();
			}
			// Must come before any UIProxy call, the Sql on the next line included.
			UIProxy.SetServerAddress();
			Sql("INSERT INTO GM_CONFIG VALUES ('GmGroupId','G100'),('DriverGroupId','自有司机')");
			File.Delete(Log);
		}

		static bool Listening()
		{
			try
			{
				Held("none");
				return true;
			}
			catch (WebException)
			{
				return false;
			}
		}

		static void Sql(string sql)
		{
			// Fails the test with the statement text as its message when ExeSql returns false.
			Assert.True(UIProxy.ExeSql(sql), sql);
		}

		/// <summary>
		/// Empty driver, appUser or waixie values are stored as NULL through NULLIF; daysAgo moves
		/// TRANS_DATE back from today, so 10 puts R3 outside the range the first test expects to be
		/// sent.
		/// </summary>
		static void Order(string id, string group, string driver = "", string appUser = "", string waixie = "", string status = "未发送", int daysAgo = 0)
		{
			Sql($"INSERT INTO IFM_JOB_TRANS (TRANS_ID,TRANS_DATE,GROUP_NAME,DRIVER,APP_USER_ID,APP_WAIXIE_ID,STATUS,CREATE_BY) VALUES ('{id}',CURDATE()-INTERVAL {daysAgo} DAY,'{group}',"
				+ $"NULLIF('{driver}',''),NULLIF('{appUser}',''),NULLIF('{waixie}',''),'{status}','admin')");
		}

		static void Vehicles(string transId, params string[] carIds)
		{
			foreach (string carId in carIds)
			{
				// Each vehicle gets the VIN "VIN-" plus its car id, e.g. VIN-X1-1.
				Sql($"INSERT INTO IFM_PRE_LIST VALUES ('{carId}','{transId}','VIN-{carId}')");
			}
		}

		// STATUS,B_APP,B_WAIXIE
		static string State(string transId)
		{
			// For example, "已发送,1," means STATUS 已发送, B_APP 1 and an empty B_WAIXIE.
			return UIProxy.GetSingleValBySQL($"SELECT STATUS||','||B_APP||','||B_WAIXIE FROM IFM_JOB_TRANS WHERE TRANS_ID='{transId}'");
		}

		// what the platform holds for the transport in group G100
		static JObject Held(string transId)
		{
			return JObject.Parse(new WebClient { Encoding = Encoding.UTF8 }.DownloadString(ServiceUrl + "api4.php?fun=getTransAndVin&group_id=G100&tms_trans_id=" + transId));
		}

		static string HeldVehicles(string transId)
		{
			return string.Join(",", Held(transId)["vin"].Select(v => (string)v["TMS_CAR_ID"]));
		}

		[Fact]
		public void SyncRunSendsEveryOrderOfTheLastFiveDaysAndCountsThem()
		{
			Order("R1", "远方运输");
			Order("R2", "远方运输", "李四");
			Order("R3", "远方运输", daysAgo: 10);
			Module1.Main();
			Assert.Equal("已发送,1,", State("R1"));
			// R2 names a driver but is not in the driver group, so the test expects it to be sent
			// the plain way like R1.
			Assert.Equal("已发送,1,", State("R2"));
			Assert.Equal("未发送,,", State("R3"));
			// The count covers R1 and R2 only, because R3 is too old.
			Assert.EndsWith("共计：2\r\n", File.ReadAllText(Log));
		}

		[Fact]
		public void OrderOfARegisteredOutsourcerGetsItsWaixieId()
		{
			Order("M1", "顺达物流");
			Module1.Main();
			// GROUP_NAME 顺达物流 matches the outsourcer that platform.json lists with WAIXIE_ID W1.
			Assert.Equal("W1", UIProxy.GetSingleValBySQL("SELECT APP_WAIXIE_ID FROM IFM_JOB_TRANS WHERE TRANS_ID='M1'"));
		}

		[Fact]
		public void OutsourcerOrderIsSentToTheOutsourcersPlatform()
		{
			Order("X1", "顺达物流", waixie: "W1");
			Vehicles("X1", "X1-1", "X1-2");
			Module1.Main();
			JToken trans = Held("X1")["trans"];
			// CAR_NUM 2 is the count of the two vehicles inserted for X1.
			Assert.Equal(new[] { "G100", "admin", "2" }, new[] { "CREATE_GROUP_ID", "SENDER", "CAR_NUM" }.Select(c => (string)trans[c]));
			Assert.Equal("X1-1,X1-2", HeldVehicles("X1"));
			// The outsourcer path sets B_WAIXIE instead of B_APP.
			Assert.Equal("已发送,,1", State("X1"));
		}

		[Fact]
		public void DriverOrderIsSentToTheDriversMiniProgram()
		{
			Order("D1", "自有司机", "张三", "U1");
			Vehicles("D1", "D1-1", "D1-2");
			Module1.Main();
			Assert.Equal("G100", (string)Held("D1")["trans"]["CREATE_GROUP_ID"]);
			Assert.Equal("D1-1,D1-2", HeldVehicles("D1"));
			Assert.Equal("已发送,1,", State("D1"));
		}

		[Fact]
		public void WithoutGmGroupIdTheRunStopsAndMarksNothing()
		{
			Sql("DELETE FROM GM_CONFIG WHERE CONFIG_NAME='GmGroupId'");
			Order("N1", "远方运输");
			// With GmGroupId gone, GetGmConfig gives "", and the test expects Main to throw before
			// it marks any order.
			Assert.Equal("系统还没有和微信小程序对接", Assert.Throws<Exception>(() => Module1.Main()).Message);
			Assert.Equal("未发送,,", State("N1"));
		}

		[Fact]
		public void DriverGroupOrderWithoutABoundDriverIsNotMarked()
		{
			Order("B1", "自有司机", "李四");
			Order("B2", "自有司机");
			Order("B3", "自有司机", "王五", "U9");
			Module1.Main();
			Assert.Equal(new[] { "未发送,,", "未发送,,", "未发送,," }, new[] { "B1", "B2", "B3" }.Select(State));
			Assert.Equal("no transport", (string)Held("B3")["status"]);
		}

		[Fact]
		public void WithoutTheAppTransTemplateTheOrderIsNotMarked()
		{
			// Removes the APP_TRANS template row from GRID_APP.
			Sql("DELETE FROM GRID_APP WHERE INTER_TYPE='APP_TRANS'");
			Order("A1", "远方运输");
			Module1.Main();
			Assert.Equal("未发送,,", State("A1"));
		}

		[Fact]
		public void OrderPastUnsentKeepsItsStatusAndGetsBApp()
		{
			Order("K1", "远方运输", status: "已签收");
			Module1.Main();
			// The status stays 已签收 while B_APP is still set to 1.
			Assert.Equal("已签收,1,", State("K1"));
		}

		[Fact]
		public void VehicleDeletedBeforeTheNextRunIsRemovedFromThePlatformOnBothPaths()
		{
			Order("V1", "顺达物流", waixie: "W1");
			Order("V2", "自有司机", "张三", "U1");
			Vehicles("V1", "V1-1", "V1-2");
			Vehicles("V2", "V2-1", "V2-2");
			Module1.Main();
			Sql("DELETE FROM IFM_PRE_LIST WHERE CAR_ID IN ('V1-2','V2-2')");
			Module1.Main();
			Assert.Equal("V1-1", HeldVehicles("V1"));
			Assert.Equal("V2-1", HeldVehicles("V2"));
		}

		[Fact]
		public void FailedOrderIsLoggedAndTheOthersAreStillSent()
		{
			// Without the APP_VIN template, the plain order F1 is expected to fail while the
			// outsourcer order F2 is still sent.
			Sql("DELETE FROM GRID_APP WHERE INTER_TYPE='APP_VIN'");
			Order("F1", "远方运输");
			Order("F2", "顺达物流", waixie: "W1");
			Module1.Main();
			Assert.Contains("TRANS_ID：F1 失败", File.ReadAllText(Log));
			Assert.Equal("未发送,,", State("F1"));
			Assert.Equal("已发送,,1", State("F2"));
		}
	}
}
