/*
 * Holds a method name, SQL text and its string parameters together.
 */
using System.Collections.Generic;
using System.Data.Common;


namespace NordeRia.Library.Hub
{
	public class PostBody
	{
		public string Method { get; set; }
		public string SQL { get; set; }
		public List<string> SqlParams { get; set; }
	}
}
