/*
 * Runs once as a console job that pushes recent transport orders from the IFM_JOB_TRANS table to a
 * remote HTTP service rooted at the ServiceUrl setting. Main logs a timestamp, sets the UIProxy
 * server address, then SynTrans walks every order dated within the last five days. For each order
 * it first fills APP_WAIXIE_ID from the service's waixie list when GROUP_NAME matches, then posts
 * the order through SendWaixieOne or SendWeiXinOne and writes status flags back to the database
 * and to the in-memory row. Both senders build a DataSet of the order and its vehicle rows, add
 * vehicles the service holds but local data lacks, serialize it to JSON and POST it.
 */
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;
using CTMS.Common;

namespace CTMS_Trans_timer
{
	[StandardModule]
	internal sealed class Module1
	{
		[STAThread]
		public static void Main()
		{
			writeLog("\r\n" + Conversions.ToString(System.DateTime.Now));
			// Called before SynTrans, which reaches the database only through UIProxy.
			TMS.GUI.LogixConnector.UIProxy.SetServerAddress();
			SynTrans();
		}

		public static void SynTrans()
		{
			string cgid = CTMS.Common.CommonHelper.GetGmConfig(GmConfig.GmGroupId);
			// An empty group id stops the whole run with an exception before any order is read,
			// while the senders return a message for the same case.
			if (Operators.CompareString(cgid, "", false) == 0)
			{
				throw new Exception("系统还没有和微信小程序对接");
			}

			// Fetched once per run and reused for every order; it is null only for an empty group
			// id, which the check above already rules out.
			System.Data.DataTable waixieList = getWaixieList();

			string driverGroupName = CTMS.Common.CommonHelper.GetGmConfig(GmConfig.DriverGroupId);
			// The filter is appended to the query UIProxy builds, so an order dated six days ago
			// is skipped. No status filter is applied, so every order in the window is processed
			// again on each run.
			var transSet = TMS.GUI.LogixConnector.UIProxy.GetDataSet("IFM_JOB_TRANS", " and TRANS_DATE+5>SYSDATE ");
			foreach (System.Data.DataRow dr in transSet.Tables["IFM_JOB_TRANS"].Rows)
			{
				// Each order has its own try block, so a failing HTTP call or update is logged and
				// the loop continues with the next order.
				try
				{
					// The waixie id is filled only when it is empty, the order is not in the
					// driver group, and the list has a row with the same GROUP_NAME. Single quotes
					// are doubled so a name like A'B stays a valid filter literal.
					if (Operators.CompareString(dr["APP_WAIXIE_ID"].ToString(), "", false) == 0 && Operators.CompareString(dr["GROUP_NAME"].ToString(), driverGroupName, false) != 0 && waixieList.Select("GROUP_NAME='" + dr["GROUP_NAME"].ToString().Replace("'", "''") + "'").Length > 0)
					{
						// With duplicate GROUP_NAME rows in the list, the first match wins.
						System.Data.DataRow row = waixieList.Select("GROUP_NAME='" + dr["GROUP_NAME"].ToString().Replace("'", "''") + "'")[0];
						dr["APP_WAIXIE_ID"] = RuntimeHelpers.GetObjectValue(row["WAIXIE_ID"]);
						TMS.GUI.LogixConnector.UIProxy.ExeSql("UPDATE IFM_JOB_TRANS SET  APP_WAIXIE_ID=" + SqlText(dr["APP_WAIXIE_ID"].ToString()) + " where trans_id =" + SqlText(dr["TRANS_ID"].ToString()));
						// The newly set APP_WAIXIE_ID also steers the branch below in this same
						// pass.
						dr.AcceptChanges();
					}

					// Orders with a waixie id go to the waixie endpoint; all others take the app
					// and driver path.
					if (Operators.CompareString(dr["APP_WAIXIE_ID"].ToString(), "", false) != 0)
					{
						string strWaixie = SendWaixieOne(dr["TRANS_ID"].ToString());
						// Only the exact reply ok counts as success, and the sender strips
						// brackets, so a body of [ok] matches too. The row changes only when both
						// the post and the SQL update succeed.
						if (Operators.CompareString(strWaixie, "ok", false) == 0 && TMS.GUI.LogixConnector.UIProxy.ExeSql("UPDATE IFM_JOB_TRANS SET STATUS = '已发送',B_WAIXIE=1  where trans_id =" + SqlText(dr["TRANS_ID"].ToString())))
						{
							dr["STATUS"] = "已发送";
							dr["B_WAIXIE"] = 1;
							dr.AcceptChanges();
						}
					}
					else
					{
						// Returns either a local message or the service reply; the code below
						// treats a reply equal to the TRANS_ID as a successful sync.
						string strSend = SendWeiXinOne(dr["TRANS_ID"].ToString());
						if (Operators.CompareString(strSend, "", false) != 0 || Operators.CompareString(dr["APP_USER_ID"].ToString(), "", false) == 0)
						{
							bool sent = Operators.CompareString(strSend, dr["TRANS_ID"].ToString(), false) == 0;
							// This holds when the reply is empty, APP_USER_ID is empty, and the
							// group is not the driver group. An empty reply for an order with a
							// bound user, or for a driver-group order, is never marked.
							bool noDriverBinding = !(Operators.CompareString(strSend, "", false) != 0 || Operators.CompareString(dr["APP_USER_ID"].ToString(), "", false) != 0 || Operators.CompareString(dr["GROUP_NAME"].ToString(), driverGroupName, false) == 0);
							if (sent || noDriverBinding)
							{
								// Only an order still in the 未发送 status changes status; any other
								// status is kept and only B_APP is set.
								if (Operators.CompareString(dr["STATUS"].ToString(), "未发送", false) == 0)
								{
									if (TMS.GUI.LogixConnector.UIProxy.ExeSql("UPDATE IFM_JOB_TRANS SET STATUS = '已发送',B_APP=1  where trans_id =" + SqlText(dr["TRANS_ID"].ToString())))
									{
										dr["STATUS"] = "已发送";
										dr["B_APP"] = 1;
										dr.AcceptChanges();
									}
								}
								else
								{
									if (TMS.GUI.LogixConnector.UIProxy.ExeSql("UPDATE IFM_JOB_TRANS SET B_APP=1  where trans_id =" + SqlText(dr["TRANS_ID"].ToString())))
									{
										dr["B_APP"] = 1;
										dr.AcceptChanges();
									}
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// The row keeps its previous STATUS and flags, so the log line is the only
					// trace of the failure.
					writeLog("TRANS_ID：" + dr["TRANS_ID"].ToString() + " 失败：" + ex.Message);
				}
			}
			// The count covers every order read, not only those sent.
			writeLog("共计：" + Conversions.ToString(transSet.Tables["IFM_JOB_TRANS"].Rows.Count));
		}

		/// <summary>
		/// Asks the service which vehicles it holds for one order and returns the vin array, or
		/// null when status is not ok. Both senders use it to add vehicles that are missing
		/// locally.
		/// </summary>
		public static JArray GetAppVin(string transID, string cgid)
		{
			System.Uri u = new System.Uri(My.MySettings.Default.ServiceUrl + "api4.php?fun=getTransAndVin&group_id=" + cgid + "&tms_trans_id=" + transID);
			System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.CreateDefault(u);
			httpWebRequest.Method = "GET";
			System.Net.HttpWebResponse webRep = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
			System.IO.Stream respStream = webRep.GetResponseStream();
			var sr = new System.IO.StreamReader(respStream);
			string respText = sr.ReadToEnd();
			webRep.Close();

			JObject jo = (JObject)JsonConvert.DeserializeObject(respText);
			JValue statusJS = (JValue)jo.GetValue("status");
			if (Operators.CompareString(statusJS.ToString(), "ok", false) == 0)
			{
				return (JArray)jo.GetValue("vin");
			}

			return null;
		}

		/// <summary>
		/// Downloads the waixie list for the configured group into a DataTable that SynTrans
		/// filters by GROUP_NAME. Returns null when the group id is empty.
		/// </summary>
		public static System.Data.DataTable getWaixieList()
		{
			string cgid = CTMS.Common.CommonHelper.GetGmConfig(GmConfig.GmGroupId);
			if (Operators.CompareString(cgid, "", false) == 0)
			{
				return null;
			}

			System.Uri u = new System.Uri(My.MySettings.Default.ServiceUrl + "api4.php?fun=getWaixie&group_id=" + cgid);
			System.Net.HttpWebRequest httpWebRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.CreateDefault(u);
			httpWebRequest.Method = "GET";
			System.Net.HttpWebResponse webRep = (System.Net.HttpWebResponse)httpWebRequest.GetResponse();
			System.IO.Stream respStream = webRep.GetResponseStream();
			var sr = new System.IO.StreamReader(respStream);
			string respText = sr.ReadToEnd();
			webRep.Close();

			JObject jo = (JObject)JsonConvert.DeserializeObject(respText);
			JArray waixieList = (JArray)jo.GetValue("waixieList");

			System.Data.DataTable dtWaixie = new System.Data.DataTable("WAIXIE");

			// Column names match the JSON keys copied below and the GROUP_NAME filter used in
			// SynTrans.
			System.Data.DataColumn idc = new System.Data.DataColumn("WAIXIE_ID");
			System.Data.DataColumn nameC = new System.Data.DataColumn("GROUP_NAME");
			System.Data.DataColumn titleC = new System.Data.DataColumn("GROUP_TITLE");
			System.Data.DataColumn addressC = new System.Data.DataColumn("GROUP_ADDRESS");
			System.Data.DataColumn telC = new System.Data.DataColumn("GROUP_TEL");

			dtWaixie.Columns.Add(idc);
			dtWaixie.Columns.Add(nameC);
			dtWaixie.Columns.Add(titleC);
			dtWaixie.Columns.Add(addressC);
			dtWaixie.Columns.Add(telC);
			foreach (JObject jObject in waixieList)
			{
				System.Data.DataRow dr = dtWaixie.NewRow();
				dr["WAIXIE_ID"] = jObject["WAIXIE_ID"];
				dr["GROUP_NAME"] = jObject["GROUP_NAME"];
				dr["GROUP_TITLE"] = jObject["GROUP_TITLE"];
				dr["GROUP_ADDRESS"] = jObject["GROUP_ADDRESS"];
				dr["GROUP_TEL"] = jObject["GROUP_TEL"];

				dtWaixie.Rows.Add(dr);
			}
			dtWaixie.AcceptChanges();
			return dtWaixie;
		}

		/// <summary>
		/// Posts one order to the waixie endpoint. It returns a local message when the group id is
		/// empty, the order is missing or the order has no waixie id, and otherwise returns the
		/// service reply with every [ and ] removed.
		/// </summary>
		public static string SendWaixieOne(string transID)
		{
			string cgid = CTMS.Common.CommonHelper.GetGmConfig(GmConfig.GmGroupId);
			if (Operators.CompareString(cgid, "", false) == 0)
			{
				return "系统还没有和微信小程序对接";
			}

			var ds = TMS.GUI.LogixConnector.UIProxy.GetDataSet("IFM_JOB_TRANS", " AND TRANS_ID=" + SqlText(transID));
			if (ds.Tables[0].Rows.Count == 0)
			{
				return "未发现对应数据";
			}

			System.Data.DataRow dr = ds.Tables[0].Rows[0];
			// The value is trimmed, so a blank id counts as unassigned. An empty GROUP_NAME and a
			// group with no registered waixie return different messages.
			if (Operators.CompareString(dr["APP_WAIXIE_ID"].ToString().Trim(), "", false) == 0)
			{
				if (Operators.CompareString(dr["GROUP_NAME"].ToString(), "", false) == 0)
				{
					return "未指派外协";
				}
				else
				{
					return "外协没有注册外协平台，暂无法发送";
				}
			}

			// These columns exist only in the payload and are filled on the single order row
			// below.
			ds.Tables[0].Columns.Add("CREATE_GROUP_ID");
			ds.Tables[0].Columns.Add("SENDER");
			ds.Tables[0].Columns.Add("CAR_NUM");
			ds.Merge(TMS.GUI.LogixConnector.UIProxy.GetDataSet("IFM_PRE_LIST", " AND TRANS_ID=" + SqlText(transID)).Tables[0]);
			ds.Tables["IFM_JOB_TRANS"].Rows[0]["CREATE_GROUP_ID"] = cgid;
			ds.Tables["IFM_JOB_TRANS"].Rows[0]["SENDER"] = RuntimeHelpers.GetObjectValue(ds.Tables["IFM_JOB_TRANS"].Rows[0]["CREATE_BY"]);
			// CAR_NUM counts only local vehicle rows, because service-only vehicles are added
			// later.
			ds.Tables["IFM_JOB_TRANS"].Rows[0]["CAR_NUM"] = ds.Tables["IFM_PRE_LIST"].Rows.Count;
			ds.Tables["IFM_PRE_LIST"].Columns.Add("B_DEL");

			JArray vins = GetAppVin(transID, cgid);
			if (vins != null)
			{
				foreach (JObject jvin in vins)
				{
					// A service vehicle gets a row only when no local row has the same CAR_ID. For
					// example, local cars A and B with service cars B and C add a single row for C
					// with B_DEL set to 1.
					if (ds.Tables["IFM_PRE_LIST"].Select("CAR_ID='" + jvin["TMS_CAR_ID"].ToString().Replace("'", "''") + "'").Length == 0)
					{
						System.Data.DataRow drvin = ds.Tables["IFM_PRE_LIST"].NewRow();
						drvin["CAR_ID"] = jvin["TMS_CAR_ID"].ToString();
						drvin["B_DEL"] = "1";
						ds.Tables["IFM_PRE_LIST"].Rows.Add(drvin);
						ds.Tables["IFM_PRE_LIST"].AcceptChanges();
					}
				}
			}

			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
			string strPost = JsonConvert.SerializeObject(ds, settings);

			string url = My.MySettings.Default.ServiceUrl + "api4.php?fun=synTransAndVinWaixie";
			System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

			var data = Encoding.UTF8.GetBytes(strPost);

			//请求方式设置为POST
			request.Method = "POST";
			// The body is the raw JSON text rather than form fields.
			request.ContentType = "application/x-www-form-urlencoded";

			// HttpWebRequest needs the byte length set before the request stream is opened.
			request.ContentLength = data.Length;
			//开始上传
			var reqStream = request.GetRequestStream();
			reqStream.Write(data, 0, data.Length);
			reqStream.Close();

			System.Net.HttpWebResponse webRep = (System.Net.HttpWebResponse)request.GetResponse();
			string result = new System.IO.StreamReader(webRep.GetResponseStream()).ReadToEnd();
			webRep.Close();
			return result.Replace("[", "").Replace("]", "");
		}

		/// <summary>
		/// Posts one order to the app endpoint, using two SQL statements stored in GRID_APP. It
		/// returns local messages for missing config, a missing order or driver problems, and
		/// otherwise the service reply without brackets.
		/// </summary>
		public static string SendWeiXinOne(string transID)
		{
			string cgid = CTMS.Common.CommonHelper.GetGmConfig(GmConfig.GmGroupId);
			if (Operators.CompareString(cgid, "", false) == 0)
			{
				return "系统还没有和微信小程序对接";
			}

			string driverGroupName = CTMS.Common.CommonHelper.GetGmConfig(GmConfig.DriverGroupId);
			var ds = TMS.GUI.LogixConnector.UIProxy.GetDataSet("IFM_JOB_TRANS", " AND TRANS_ID=" + SqlText(transID));
			if (ds.Tables[0].Rows.Count == 0)
			{
				return "未发现对应数据";
			}

			System.Data.DataRow tranRow = ds.Tables[0].Rows[0];

			// The service check runs only when APP_USER_ID is set. Without an app user, a
			// driver-group order returns a message and any other order is sent without a check.
			bool needCheckDriver = true;
			if (Operators.CompareString(tranRow["APP_USER_ID"].ToString().Trim(), "", false) == 0)
			{
				needCheckDriver = false;
				if (Operators.CompareString(tranRow["DRIVER"].ToString(), "", false) != 0 && Operators.CompareString(tranRow["APP_USER_ID"].ToString(), "", false) == 0 && Operators.CompareString(tranRow["GROUP_NAME"].ToString(), driverGroupName, false) == 0)
				{
					return "司机车辆信息没有绑定小程序，暂无法发送";
				}
				else if (Operators.CompareString(tranRow["DRIVER"].ToString(), "", false) == 0 && Operators.CompareString(tranRow["GROUP_NAME"].ToString(), driverGroupName, false) == 0)
				{
					return "未指派司机";
				}
			}

			if (needCheckDriver)
			{
				System.Uri checkUri = new System.Uri(My.MySettings.Default.ServiceUrl + "api.php?fun=checkDriver&group_id=" + cgid + "&driver_id=" + tranRow["APP_USER_ID"].ToString());
				System.Net.HttpWebRequest checkRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.CreateDefault(checkUri);
				checkRequest.Method = "GET";
				System.Net.HttpWebResponse checkResponse = (System.Net.HttpWebResponse)checkRequest.GetResponse();
				System.IO.Stream checkStream = checkResponse.GetResponseStream();
				var checkReader = new System.IO.StreamReader(checkStream);
				string checkText = checkReader.ReadToEnd();
				checkResponse.Close();

				JObject driverInfo = (JObject)JsonConvert.DeserializeObject(checkText);
				// An empty driver value in the reply stops the send.
				if (Operators.CompareString(driverInfo.GetValue("driver").ToString(), "", false) == 0)
				{
					return "司机绑定信息失效，请核实司机小程序绑定情况";
				}
			}

			string sql = TMS.GUI.LogixConnector.UIProxy.GetSingleValBySQL("SELECT INTER_SQL FROM GRID_APP WHERE INTER_TYPE='APP_TRANS'");
			// The placeholders are replaced with raw text, not quoted through SqlText.
			sql = sql.Replace("{transID}", transID).Replace("{cgid}", cgid);
			var ds1 = TMS.GUI.LogixConnector.UIProxy.ExecuteQuery("CommonBiz", "GetDataBySql", new object[] { sql });
			if (ds1 == null)
			{
				return "小程序数据发送没有配置";
			}
			// Renamed so both payloads use the same table names.
			ds1.Tables[0].TableName = "IFM_JOB_TRANS";

			sql = TMS.GUI.LogixConnector.UIProxy.GetSingleValBySQL("SELECT INTER_SQL FROM GRID_APP WHERE INTER_TYPE='APP_VIN'");
			sql = sql.Replace("{transID}", transID);
			var dt = TMS.GUI.LogixConnector.UIProxy.ExecuteQuery("CommonBiz", "GetDataBySql", new object[] { sql }).Tables[0];
			dt.TableName = "IFM_PRE_LIST";
			// Added only when the stored query does not already return B_DEL.
			if (!dt.Columns.Contains("B_DEL"))
			{
				dt.Columns.Add("B_DEL");
			}

			JArray vins = GetAppVin(transID, cgid);
			if (vins != null)
			{
				foreach (JObject jvin in vins)
				{
					if (dt.Select("CAR_ID='" + jvin["TMS_CAR_ID"].ToString().Replace("'", "''") + "'").Length == 0)
					{
						System.Data.DataRow drvin = dt.NewRow();
						drvin["CAR_ID"] = jvin["TMS_CAR_ID"].ToString();
						// Unlike the waixie path, rows added here also carry the TRANS_ID from the
						// service.
						drvin["TRANS_ID"] = jvin["TRANS_ID"].ToString();
						drvin["B_DEL"] = "1";
						dt.Rows.Add(drvin);
						dt.AcceptChanges();
					}
				}
			}

			// Adds the vehicle table to the order DataSet, so both tables are serialized together.
			ds1.Merge(dt);

			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.StringEscapeHandling = StringEscapeHandling.EscapeNonAscii;
			string strPost = JsonConvert.SerializeObject(ds1, settings);

			string url = My.MySettings.Default.ServiceUrl + "api.php?fun=synTransAndVin";
			System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

			var data = Encoding.UTF8.GetBytes(strPost);

			//请求方式设置为POST
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";

			request.ContentLength = data.Length;
			//开始上传
			var reqStream = request.GetRequestStream();
			reqStream.Write(data, 0, data.Length);
			reqStream.Close();

			System.Net.HttpWebResponse webRep = (System.Net.HttpWebResponse)request.GetResponse();
			string result = new System.IO.StreamReader(webRep.GetResponseStream()).ReadToEnd();
			webRep.Close();
			return result.Replace("[", "").Replace("]", "");
		}

		public static void writeLog(string msg)
		{
			Console.WriteLine(msg);
			// The path is relative, so the file lands in the process's current directory; each
			// call appends one line.
			System.IO.File.AppendAllText("CTMS_Trans_timer日志.txt", msg + "\r\n");
		}

		private static string SqlText(string value)
		{
			// Null becomes an empty literal and single quotes are doubled, so a'b becomes 'a''b'.
			return "'" + (value ?? "").Replace("'", "''") + "'";
		}
	}
}
