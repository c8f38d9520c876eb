/*
 * Downloads the news XML from the configured news server and deserializes it into a NewsItem
 * array. The client is disposed in the continuation once the download ends. A failed download
 * writes to debug output and returns an empty array.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Serialization;
using EvdaTec.VisualStudio.Models;

namespace EvdaTec.VisualStudio {
    class NewsReader {
        public Task<NewsItem[]> LoadNews() {
            var client = new WebClient();
            return client.DownloadStringTaskAsync(EvdaTecSettings.NewsServer + "/news/xml").ContinueWith(t => {
                client.Dispose();
                if (!t.IsFaulted) {
                    var xml = t.Result;

                    var xmlSerializer = new XmlSerializer(typeof(NewsItem[]));
                    using (var reader = new StringReader(xml)) {
                        // A deserialization error here still faults the returned task.
                        return (NewsItem[])xmlSerializer.Deserialize(reader);
                    }
                } else {
                    Debug.WriteLine("Unable to load news");
                    Debug.WriteLine(t.Exception?.ToString());
                    return new NewsItem[0];
                }
            });
        }
    }
}
