// Stand-in for the WeChat mini-program platform's web service (api4.php and api.php) that CTMS_Trans_timer calls.
// Not the platform: it answers only the five calls Module1 makes, from platform.json (for each group id its
// registered outsourcers and its bound drivers by APP_USER_ID) and from the transports it receives while running.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TmsService
{
	public static class Program
	{
		// Usage: mono TmsService.exe <port>
		public static void Main(string[] args)
		{
			JObject platform = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "platform.json")));
			var held = new Dictionary<string, JObject>(); // "group/transId" -> { "trans": row, "vin": [{ID, TMS_CAR_ID, TRANS_ID}] }
			int nextId = 1;
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/tms/server/client/");
			listener.Start();
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				var q = ctx.Request.QueryString;
				JToken group = platform[q["group_id"] ?? ""];
				string call = Path.GetFileName(ctx.Request.Url.AbsolutePath) + "?" + q["fun"];
				string answer;
				switch (call)
				{
					case "api4.php?getWaixie":
						answer = new JObject(new JProperty("waixieList", group?["waixieList"] ?? new JArray())).ToString(Formatting.None);
						break;
					case "api4.php?getTransAndVin":
						JObject found;
						answer = held.TryGetValue(q["group_id"] + "/" + q["tms_trans_id"], out found)
							? new JObject(new JProperty("status", "ok"), new JProperty("trans", found["trans"]), new JProperty("vin", found["vin"])).ToString(Formatting.None)
							: "{\"status\":\"no transport\"}";
						break;
					case "api.php?checkDriver":
						answer = new JObject(new JProperty("driver", (string)group?["drivers"]?[q["driver_id"] ?? ""] ?? "")).ToString(Formatting.None);
						break;
					case "api4.php?synTransAndVinWaixie":
					case "api.php?synTransAndVin":
						JObject ds = JObject.Parse(new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd());
						JObject trans = (JObject)ds["IFM_JOB_TRANS"][0];
						string key = trans["CREATE_GROUP_ID"] + "/" + trans["TRANS_ID"];
						if (!held.ContainsKey(key))
						{
							held[key] = new JObject(new JProperty("vin", new JArray()));
						}
						held[key]["trans"] = trans;
						JArray vins = (JArray)held[key]["vin"];
						foreach (JObject car in ds["IFM_PRE_LIST"] ?? new JArray())
						{
							bool del = (string)car["B_DEL"] == "1";
							JToken known = vins.FirstOrDefault(v => (string)v["TMS_CAR_ID"] == (string)car["CAR_ID"]);
							if (del)
							{
								known?.Remove();
							}
							else if (known == null)
							{
								vins.Add(new JObject(new JProperty("ID", (nextId++).ToString()), new JProperty("TMS_CAR_ID", car["CAR_ID"]), new JProperty("TRANS_ID", car["TRANS_ID"])));
							}
						}
						answer = call.EndsWith("Waixie") ? "ok" : (string)trans["TRANS_ID"];
						break;
					default:
						ctx.Response.StatusCode = 404;
						answer = "unknown call";
						break;
				}
				Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery + " -> " + answer);
				byte[] data = Encoding.UTF8.GetBytes(answer);
				ctx.Response.OutputStream.Write(data, 0, data.Length);
				ctx.Response.Close();
			}
		}
	}
}
