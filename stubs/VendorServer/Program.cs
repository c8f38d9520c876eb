// Stand-in for the vendor's licensing and news servers, which can't be reached from here.
// Started as: mono VendorServer.exe <port> <news file>; it listens on 127.0.0.1 at that port.
//   POST /trial, /getlicense, /getpassword: the licence server, so it always refuses (403).
//   POST /postfeedback: writes the posted message field to the console and answers 200.
//   GET /news/xml: answers with the news file (an XML array of NewsItem, as XmlSerializer writes it).
using System;
using System.IO;
using System.Net;

namespace VendorServer
{
	class Program
	{
		static void Main(string[] args)
		{
			var port = int.Parse(args[0]);
			var newsFile = args[1];

			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:" + port + "/");

			while (true)
			{
				var context = listener.GetContext();
				var request = context.Request;
				var response = context.Response;
				var route = request.HttpMethod + " " + request.Url.AbsolutePath;
				Console.WriteLine(route);

				switch (route)
				{
					case "POST /trial":
					case "POST /getlicense":
					case "POST /getpassword":
						response.StatusCode = 403;
						response.StatusDescription = "Refused: this stand-in licence server grants no licence";
						break;
					case "POST /postfeedback":
						using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
						{
							foreach (var field in reader.ReadToEnd().Split('&'))
							{
								var pair = field.Split(new[] { '=' }, 2);
								if (pair.Length == 2 && pair[0] == "message")
									Console.WriteLine(WebUtility.UrlDecode(pair[1]));
							}
						}
						break;
					case "GET /news/xml":
						var news = File.ReadAllBytes(newsFile);
						response.ContentType = "application/xml; charset=utf-8";
						response.OutputStream.Write(news, 0, news.Length);
						break;
					default:
						response.StatusCode = 404;
						break;
				}
				response.Close();
			}
		}
	}
}
