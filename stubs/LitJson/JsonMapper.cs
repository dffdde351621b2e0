// Stand-in for the LitJson library, which no package registry here serves:
// only the two JsonMapper calls that AppConfiguration makes, handed on to
// the framework's JavaScriptSerializer.
using System.Web.Script.Serialization;

namespace LitJson
{
	public class JsonMapper
	{
		public static string ToJson(object obj)
		{
			return new JavaScriptSerializer().Serialize(obj);
		}

		public static T ToObject<T>(string json)
		{
			return new JavaScriptSerializer().Deserialize<T>(json);
		}
	}
}
