/*
 * Runs a local HTTP endpoint that a browser-side script posts to, and turns its messages into a
 * displayed comment list and spoken comments. A background receive thread parses each form-encoded
 * POST and dispatches on its method field: init resolves the video and loads its comments,
 * updateCommentList replaces them, updateMovieTime speaks the comments passed since the last
 * position, and alive keeps a cached list from expiring. The info, commentList and movieTimeLast
 * fields are changed on that thread, while control updates are handed to
 * ViewUtil.InvokeInGuiThread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;

using Ixririo.Lib;
using Ixririo.Lib.Net;

using log4net;

namespace DcTalk
{
    public partial class ViewMain : Form
    {

        #region field

        private const string VERSION_MAIN = "01";
        /// <summary>
        /// Width of the backward window, in movieTime units, that is scanned for comments to speak;
        /// see SetMovieTime.
        /// </summary>
        private const int TICK = 200;
        /// <summary>
        /// Served for any request URL ending in crossdomain.xml, allowing access from every domain.
        /// </summary>
        private static readonly byte[] XML_CROSSDOMAIN = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><!DOCTYPE cross-domain-policy SYSTEM \"http://www.adobe.com/xml/dtds/cross-domain-policy.dtd\"><cross-domain-policy><site-control permitted-cross-domain-policies=\"all\" /><allow-access-from domain=\"*\" /></cross-domain-policy>");

        private static readonly ILog logger = LogManager.GetLogger(typeof(ViewMain));
        /// <summary>
        /// Comment lists per movie id, shared by init, updateCommentList, alive and SetInfo; an
        /// entry expires 20 to 30 minutes after it was last touched.
        /// </summary>
        private static TimeoutMap<string, List<Comment>> commentCache = new TimeoutMap<string, List<Comment>>();

        private readonly HttpListener listener;

        /// <summary>
        /// Kept sorted ascending by movieTime, which FindLastCommentIndex and ListComment need for
        /// their early breaks.
        /// </summary>
        private List<Comment> commentList = new List<Comment>();
        private MovieInfo info;
        /// <summary>
        /// Selected index of cmbTarget: 0 accepts both sources, 1 only isNico videos, 2 only the
        /// others, 3 neither.
        /// </summary>
        private int mode;
        /// <summary>
        /// Position from the previous SetMovieTime call, used as the lower bound of the next window
        /// so a comment is not spoken twice during forward playback.
        /// </summary>
        private int movieTimeLast;

        private Dictionary<string, MovieInfo> id2Info = new Dictionary<string, MovieInfo>();

        private string versionMain;
        private string versionScript;
        private bool versionScriptNotifyDone;

        #endregion field


        #region construct

        public ViewMain()
        {
            InitializeComponent();
            ViewUtil.EnableBuffered(dgvComment);

            // Raises SelectedIndexChanged, which sets mode to 0 and calls SetInfo(null), a no-op
            // while info is still null.
            cmbTarget.SelectedIndex = 0;

            // Runs synchronously before the listener starts; on a failed fetch both versions stay
            // null and no notice appears.
            GetVersion();
            if (versionMain != null && VERSION_MAIN != versionMain)
            {
                MessageBoxEx.Show(this,
                    "動画コメントTalk（Windowsアプリ）の新しいバージョンが公開されています。" + "\r\n" +
                    "\r\n" +
                    "現在のバージョン：" + VERSION_MAIN + "\r\n" +
                    "新しいバージョン：" + versionMain,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            DcTalkConfig conf = DcTalkConfig.INSTANCE;
            listener = new HttpListener();
            listener.Prefixes.Add("http://" + conf.mainAddr + ":" + conf.mainPort + "/");
            listener.Start();

            new Thread(HttpReceiveLoop) { Name = "HttpReceiveLoop", IsBackground = true }.Start();
        }

        /// <summary>
        /// Item 0 of the response is the application version and item 1 the script version; a
        /// missing item leaves its field null.
        /// </summary>
        private void GetVersion()
        {
            string ret = NetHttp.Get("http://comment-service.example/download/version/dctalk");
            if (ret == null)
            {
                return;
            }
            List<string> splits = TextUtil.SplitAndTrim(ret);
            if (0 < splits.Count)
            {
                versionMain = splits[0];
            }
            if (1 < splits.Count)
            {
                versionScript = splits[1];
            }
        }

        #endregion construct


        #region receive

        /// <summary>
        /// Handles one request at a time: GetContext blocks until a request arrives, and any
        /// exception is logged before the loop continues.
        /// </summary>
        private void HttpReceiveLoop()
        {
            while (true)
            {
                try
                {
                    HttpListenerContext context = listener.GetContext();
                    HttpListenerRequest req = context.Request;
                    using (HttpListenerResponse res = context.Response)
                    {
                        if (req.Url.ToString().ToLower().EndsWith("crossdomain.xml"))
                        {
                            res.ContentType = "application/xml";
                            res.OutputStream.Write(XML_CROSSDOMAIN, 0, XML_CROSSDOMAIN.Length);
                            res.OutputStream.Flush();
                            res.Close();
                            continue;
                        }

                        Dictionary<string, string> map = ParsePostData(req);

                        string method = DictUtil.GetValue(map, "method");
                        string movieId = DictUtil.GetValue(map, "movieId");
                        if (method == null || movieId == null)
                        {
                            res.OutputStream.WriteByte(0);
                            res.OutputStream.Flush();
                            res.Close();
                            continue;
                        }

                        if (method == "init")
                        {
                            // The script reports its own version here; the notice needs both
                            // versions known and different.
                            string receivedVersion = DictUtil.GetValue(map, "version");
                            if (!versionScriptNotifyDone && receivedVersion != null && versionScript != null && receivedVersion != versionScript)
                            {
                                MessageBoxEx.Show(this,
                                    "動画コメントTalk（ユーザースクリプト）の新しいバージョンが公開されています。" + "\r\n" +
                                    "\r\n" +
                                    "現在のバージョン：" + receivedVersion + "\r\n" +
                                    "新しいバージョン：" + versionScript,
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                                versionScriptNotifyDone = true;
                            }
                            // Only the presence of the isNico key matters, not its value.
                            bool isNico = DictUtil.GetValue(map, "isNico") != null;
                            // This local info shadows the field; the field changes only through
                            // SetInfo.
                            MovieInfo info = UtilMovie.GetMovieInfo(movieId, isNico);
                            if (IsInfoVisible(info))
                            {
                                // Lists for isNico videos start empty and arrive later through
                                // updateCommentList; other lists are fetched now.
                                if (isNico)
                                {
                                    commentList = new List<Comment>();
                                }
                                else
                                {
                                    commentList = UtilMovie.GetCommentListTube(movieId);
                                }
                                // Put must precede SetInfo, which reloads commentList from the
                                // cache and would otherwise get an older or missing entry.
                                commentCache.Put(movieId, commentList);
                                SetInfo(info);
                                id2Info[movieId] = info;
                            }
                        }
                        else if (method == "updateMovieTime")
                        {
                            // int.Parse throws on a missing or non-numeric movieTime; the outer
                            // catch logs it and no reply byte is written.
                            string movieTimeStr = DictUtil.GetValue(map, "movieTime");
                            // A movie id never seen by init gives null here, so nothing happens.
                            MovieInfo info = DictUtil.GetValue(id2Info, movieId);
                            if (IsInfoVisible(info))
                            {
                                // SetInfo first switches the display when another video reports
                                // its time, and returns at once for the current one.
                                SetInfo(info);
                                SetMovieTime(int.Parse(movieTimeStr));
                            }
                        }
                        else if (method == "updateCommentList")
                        {
                            string commentListStr = DictUtil.GetValue(map, "commentListStr");
                            List<Comment> newCommentList = UtilMovie.ParseCommentListNico(commentListStr);
                            // Cached even when not shown, so switching to this video later finds
                            // the list.
                            commentCache.Put(movieId, newCommentList);
                            if (IsInfoVisible(info) && info.id == movieId)
                            {
                                commentList = newCommentList;
                                ViewUtil.InvokeInGuiThread(this, new MethodInvoker(() =>
                                {
                                    ShowCommentList();
                                }));
                            }
                        }
                        else if (method == "alive")
                        {
                            // Keeps the cached list from expiring; unknown ids are ignored.
                            commentCache.UpdateTime(movieId);
                        }

                        // Every handled request gets a single zero byte as its reply.
                        res.OutputStream.WriteByte(0);
                        res.OutputStream.Flush();
                        res.Close();
                    }
                }
                catch (Exception e)
                {
                    logger.Warn("receive failed", e);
                }
            }
        }

        /// <summary>
        /// Splits the body on '&amp;' and each pair on '='; pairs without '=' are skipped, later
        /// duplicates overwrite earlier ones, and only values are URL-decoded, so
        /// method=init&amp;movieId=abc gives method init and movieId abc.
        /// </summary>
        private Dictionary<string, string> ParsePostData(HttpListenerRequest req)
        {
            Dictionary<string, string> ret = new Dictionary<string, string>();
            StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8);
            string body = sr.ReadToEnd();
            string[] splits = body.Split('&');
            foreach (string param in splits)
            {
                string[] paramParts = param.Split('=');
                if (paramParts.Length >= 2)
                {
                    ret[paramParts[0]] = HttpUtility.UrlDecode(paramParts[1]);
                }
            }
            return ret;
        }

        #endregion receive


        #region GUI event

        private void btnBouyomi_Click(object sender, EventArgs e)
        {
            UtilByouyomi.AddTalkTask("棒読みちゃんの動作確認です。");
        }

        private void cmbTarget_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Re-checks the current video against the new mode: a hidden one is cleared, and a
            // visible one hits SetInfo's same-id early return.
            mode = cmbTarget.SelectedIndex;
            if (IsInfoVisible(info))
            {
                SetInfo(info);
            }
            else
            {
                SetInfo(null);
            }
        }

        #endregion GUI event


        #region getter

        private bool IsInfoVisible(MovieInfo info)
        {
            if (info == null)
            {
                return false;
            }
            return (info.isNico && IsModeNico()) || (!info.isNico && IsModeTube());
        }

        private bool IsModeNico() { return mode == 0 || mode == 1; }

        private bool IsModeTube() { return mode == 0 || mode == 2; }

        private string GetMovieTimeStr(int movieTime)
        {
            // movieTime is treated as hundredths of a second: 372345 becomes 3723 seconds, shown
            // as 1:02:03, while 12500 shows as 02:05.
            movieTime /= 100;

            StringBuilder sb = new StringBuilder();
            if (3600 <= movieTime)
            {
                int hour = movieTime / 3600;
                movieTime = movieTime % 3600;
                sb.Append(hour + ":");
            }

            int min = movieTime / 60;
            int sec = movieTime % 60;
            sb.Append(string.Format("{0:D2}:{1:D2}", min, sec));
            return sb.ToString();
        }

        private int FindLastCommentIndex(int movieTime)
        {
            // Returns the last index whose movieTime is at most the given time, or -1; with times
            // 100, 300, 500 and time 300 the result is 1.
            int ret = -1;
            for (int i = 0; i < commentList.Count; i++)
            {
                Comment comment = commentList[i];
                if (movieTime < comment.movieTime)
                {
                    break;
                }
                ret = i;
            }
            return ret;
        }

        private List<Comment> ListComment(int movieTimeStart, int movieTimeEnd)
        {
            List<Comment> ret = new List<Comment>();
            foreach (Comment comment in commentList)
            {
                // Selects comments with start < movieTime <= end; start 1000 and end 1100 take
                // 1100 but not 1000.
                if (comment.movieTime > movieTimeStart)
                {
                    if (movieTimeEnd < comment.movieTime)
                    {
                        break;
                    }
                    ret.Add(comment);
                }
            }
            return ret;
        }

        #endregion getter


        #region setter

        // info null でクリア
        private void SetInfo(MovieInfo info)
        {
            // Returns early for the same video or for null twice, so repeated updateMovieTime
            // calls leave the list and grid untouched.
            if ((this.info == null && info == null) || (this.info != null && info != null && this.info.id == info.id))
            {
                return;
            }

            // Speech is cleared only when the old list could have queued anything.
            if (commentList.Count != 0)
            {
                UtilByouyomi.ClearTalkTask();
            }

            this.info = info;

            string title;
            if (info == null)
            {
                title = "";
                commentList = new List<Comment>();
            }
            else
            {
                title = info.title;
                // Get returns null for an id that was never cached or has expired.
                commentList = commentCache.Get(info.id);
                if (commentList == null)
                {
                    commentList = new List<Comment>();
                }
            }

            ViewUtil.InvokeInGuiThread(this, new MethodInvoker(() =>
            {
                this.txtMovieTitle.Text = title;
                this.txtMovieTime.Text = "";
                ShowCommentList();
            }));
        }

        /// <summary>
        /// Speaks the comments passed since the last reported position, then scrolls the grid. From
        /// movieTimeLast 1000 to 1100 the window is (1000, 1100]; a jump to 5000 scans only (4800,
        /// 5000]; moving back to 500 scans (300, 500].
        /// </summary>
        private void SetMovieTime(int movieTime)
        {
            int movieTimeStart;
            if (movieTimeLast < movieTime)
            {
                movieTimeStart = Math.Max(movieTime - TICK, movieTimeLast);
            }
            else
            {
                movieTimeStart = movieTime - TICK;
            }
            movieTimeLast = movieTime;

            List<Comment> comments = ListComment(movieTimeStart, movieTime);
            if (comments.Count != 0)
            {
                // Pending speech is cleared first, so only this window's comments are queued.
                UtilByouyomi.ClearTalkTask();
                foreach (Comment comment in comments)
                {
                    UtilByouyomi.AddTalkTask(comment.text);
                }
            }

            ViewUtil.InvokeInGuiThread(this, new MethodInvoker(() =>
            {
                this.txtMovieTime.Text = GetMovieTimeStr(movieTime);
                if (this.dgvComment.Rows.Count != 0)
                {
                    int lastCommentIndex = FindLastCommentIndex(movieTime);
                    if (lastCommentIndex == -1)
                    {
                        dgvComment.FirstDisplayedScrollingRowIndex = 0;
                    }
                    else
                    {
                        // Puts the last reached comment on the bottom visible row; with index 10
                        // and 5 rows displayed, row 6 becomes the first.
                        dgvComment.FirstDisplayedScrollingRowIndex = Math.Max(0, lastCommentIndex - dgvComment.DisplayedRowCount(true) + 1);
                    }
                }
            }));
        }


        /// <summary>
        /// Rebuilds every row from commentList with layout suspended, then clears the selection so
        /// no row is highlighted.
        /// </summary>
        private void ShowCommentList()
        {
            dgvComment.SuspendLayout();
            dgvComment.Rows.Clear();
            foreach (Comment x in commentList)
            {
                dgvComment.Rows.Add(new object[] { GetMovieTimeStr(x.movieTime), x.text, x.time });
            }
            dgvComment.ResumeLayout();
            dgvComment.ClearSelection();
        }

        #endregion setter
    }
}
