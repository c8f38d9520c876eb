/*
 * Serializable news entry holding a timestamp, a title and content text.
 */
using System;

namespace EvdaTec.VisualStudio.Models
{
    [Serializable]
    public class NewsItem
    {
        public DateTime DateTime { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
    }
}
