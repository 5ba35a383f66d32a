/*
 * Serializable shapes for a request with prompt, count and size, and a response listing URLs.
 */
using System;
using System.Collections.Generic;

namespace AiToolbox.Editor
{
	[Serializable]
	public class ImageRequest
	{
		public string prompt;
		public int n;
		public string size;
	}

	[Serializable]
	public class UrlClass
	{
		public string url;
	}

	[Serializable]
	public class CreateImageResponse
	{
		public int created;
		public List<UrlClass> data;
	}
}
