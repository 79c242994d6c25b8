/*
 * Fetches video titles and comment lists and turns them into sorted Comment lists. Titles come
 * from an XML feed per source and are cached per id for the life of the process, except the 不明
 * placeholder returned on failure. Comment lists from JSON are sorted ascending by movieTime, the
 * order that ViewMain's searches rely on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Xml;
using System.Web;

using Jayrock.Json.Conversion;

using Ixririo.Lib;
using Ixririo.Lib.Net;

namespace DcTalk
{
    internal class UtilMovie
    {
        /// <summary>
        /// Shared across threads; every access holds a lock on the dictionary itself.
        /// </summary>
        private static Dictionary<string, string> titleCache = new Dictionary<string, string>();
        
        internal static MovieInfo GetMovieInfo(string id, bool isNico)
        {
            string title;
            // The lock is released during the network fetch, so one slow request does not block
            // other lookups.
            lock (titleCache)
            {
                title = DictUtil.GetValue(titleCache, id);
            }
            if (title == null)
            {
                if (isNico)
                {
                    title = GetMovieTitleNico(id);
                }
                else
                {
                    title = GetMovieTitleTube(id);
                }
                lock (titleCache)
                {
                    // Caching only real titles lets a later call retry a video whose fetch or
                    // parse failed.
                    if (title != "不明")
                    {
                        titleCache[id] = title;
                    }
                }
            }
            return new MovieInfo(id, title, isNico);
        }

        internal static List<Comment> GetCommentListTube(string movieId)
        {
            List<Comment> ret = GetCommentListTubeInternal(movieId);
            // Subtracting movieTime values orders the earliest first; List.Sort is unstable, so
            // comments that share a movieTime may come out in any order.
            ret.Sort(delegate(Comment cmt1, Comment cmt2) { return cmt1.movieTime - cmt2.movieTime; });
            return ret;
        }

        internal static List<Comment> ParseCommentListNico(string commentListStr)
        {
            // Expects a JSON array of objects with text, movieTime and time fields; time passes
            // through DateTimeUtil.FromLong.
            CommentNico[] commentNicos = (CommentNico[])JsonConvert.Import(typeof(CommentNico[]), commentListStr);
            List<Comment> ret = new List<Comment>();
            foreach (CommentNico commentNico in commentNicos)
            {
                Comment comment = new Comment(commentNico.movieTime, commentNico.text, DateTimeUtil.FromLong(commentNico.time));
                ret.Add(comment);
            }
            ret.Sort(delegate(Comment cmt1, Comment cmt2) { return cmt1.movieTime - cmt2.movieTime; });
            return ret;
        }


        private static string GetMovieTitleNico(string id)
        {
            return GetMovieTitleFromXml(NetHttp.Get("http://ext.nicovideo.jp/api/getthumbinfo/" + id));
        }

        private static string GetMovieTitleFromXml(string xml)
        {
            if (xml == null)
            {
                return "不明";
            }
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the parser from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlElement root = doc.DocumentElement;
            // The first title element anywhere in the document is taken, and its first child node
            // supplies the text.
            XmlNodeList titles = root.GetElementsByTagName("title");
            if (titles.Count == 0)
            {
                return "不明";
            }
            return titles[0].FirstChild.Value;
        }

        private static string GetMovieTitleTube(string id)
        {
            return GetMovieTitleFromXml(NetHttp.Get("http://gdata.youtube.com/feeds/api/videos/" + id));
        }


        private static List<Comment> GetCommentListNico(string threadId, string msUrl)
        {
            msUrl = HttpUtility.UrlDecode(msUrl);
            string postXml =
                "<thread" +
                " thread=\"" + threadId + "\""  +
                " version=\"20061206\"" +
                " res_from=\"-1000\"" +                         // 直近1000件を取得する
                ">";
            byte[] data = Encoding.UTF8.GetBytes(postXml);
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(msUrl);
            http.Method = "POST";
            http.ContentType = "text/xml; charset=UTF-8";
            http.ContentLength = data.Length;
            http.Timeout = 20 * 1000;
            string ret = NetHttp.Post(http, data);
            if (ret == null)
            {
                return new List<Comment>();
            }
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(ret);
            XmlElement root = doc.DocumentElement;
            XmlNodeList chats = root.GetElementsByTagName("chat");
            List<Comment> ret2 = new List<Comment>();
            for (int i = 0; i < chats.Count; i++)
            {
                XmlElement x = (XmlElement)chats[i];
                string dateStr = x.GetAttribute("date") + "000"; // msec
                long date = long.Parse(dateStr);
                string str = x.FirstChild.Value;
                string vposStr = x.GetAttribute("vpos");
                int vpos = int.Parse(vposStr);
                Comment comment = new Comment(vpos, str, DateTimeUtil.FromLong(date));
                ret2.Add(comment);
            }
            return ret2;
        }

        private static List<Comment> GetCommentListTubeInternal(string id)
        {
            string ret = NetHttp.Get("http://comment-service.example/filter/comment_get?movieId=" + id);
            if (ret == null)
            {
                return new List<Comment>();
            }
            // The response is an object whose list field holds rows of strings; each row gives the
            // date at index 1, the text at index 3 and the movie time at index 4, and the other
            // indexes are not read here.
            CommentListTube x = (CommentListTube)JsonConvert.Import(typeof(CommentListTube), ret);
            string[][] datas = x.list;
            List<Comment> ret2 = new List<Comment>();
            foreach (string[] data in datas)
            {
                // long.Parse and int.Parse throw on a malformed row, which aborts the whole list
                // rather than skipping that row.
                long date = long.Parse(data[1]);
                string str = data[3];
                int vpos = int.Parse(data[4]);
                Comment comment = new Comment(vpos, str, DateTimeUtil.FromLong(date));
                ret2.Add(comment);
            }
            return ret2;
        }
    }
}
