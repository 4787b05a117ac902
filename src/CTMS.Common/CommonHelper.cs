/*
 * Reads company settings from GM_CONFIG through UIProxy, matching CONFIG_NAME against the GmConfig
 * member's name, so renaming a member changes which row it reads.
 */
using TMS.GUI.LogixConnector;

namespace CTMS.Common
{
	public enum GmConfig
	{
		GmGroupId,      // the company's group id on the mini-program platform
		DriverGroupId   // the GROUP_NAME that stands for the company's own drivers
	}

	public static class CommonHelper
	{
		// The value of the key in GM_CONFIG; "" when it is not set.
		public static string GetGmConfig(GmConfig config)
		{
			return UIProxy.GetSingleValBySQL("SELECT CONFIG_VALUE FROM GM_CONFIG WHERE CONFIG_NAME='" + config + "'");
		}
	}
}
