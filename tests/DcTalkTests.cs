/*
 * Tests the DcTalk window and its helpers. ViewFixture starts the host process, writes a temporary
 * ini naming the listener port and the bouyomi address and port, and builds ViewMain on its own
 * STA thread, waiting until the window is shown. The tests then post form bodies to the window's
 * HTTP listener and read its controls through Invoke. All DcTalkTests share that one window, while
 * DcTalkStartTests cover a start without an ini, ConfigReader and TimeoutMap on their own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DcTalk;
using Ixririo.Lib;
using Xunit;

namespace Tests
{
    /// <summary>ViewMain built as Program builds it, from an ini of the test's, with the stand-in hosts as proxy.</summary>
    public sealed class ViewFixture : IDisposable
    {
        /// <summary>
        /// MainPort is written to the ini as the window's listener port. BouyomiPort comes from
        /// HostsProcess, so the window's speech shows up in the Hosts lines that Spoken reads.
        /// </summary>
        public const int MainPort = 29248, BouyomiPort = HostsProcess.BouyomiPort;
        public readonly HostsProcess Hosts;
        public ViewMain View;
        /// <summary>
        /// The count of dialog texts before the window is built, so a test can look only at dialogs
        /// raised from then on.
        /// </summary>
        public readonly int DialogsAtStart;

        public ViewFixture()
        {
            Hosts = HostsProcess.UseAsProxy();

            // The section name matches the config class, as ConfigReader expects. mainAddr is left
            // out, so its default stays, and StartShowsWindowWithIniValues expects that default to
            // be "localhost".
            string ini = Path.Combine(Path.GetTempPath(), "dctalk_" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(ini, "[DcTalkConfig]\r\nmainPort=" + MainPort + "\r\nbouyomiAddr=127.0.0.1\r\nbouyomiPort=" + BouyomiPort + "\r\n");
            DialogsAtStart = Dialogs.Texts.Count;
            var ready = new ManualResetEvent(false);
            Exception error = null;
            // The window gets its own thread because Application.Run blocks until the window
            // closes. An exception is stored and ready is set at once, so the constructor fails
            // through Assert.Null instead of waiting out the 30 seconds.
            var gui = new Thread(() => {
                try
                {
                    MessageBoxEx.Init("動画コメントTalk");
                    ConfigReader.ReadConfigFile(new DcTalkConfig(), ini);
                    View = new ViewMain();
                    View.Shown += (s, e) => ready.Set();
                    Application.Run(View);
                }
                catch (Exception e) { error = e; ready.Set(); }
            }) { IsBackground = true };
            gui.SetApartmentState(ApartmentState.STA);
            gui.Start();
            Assert.True(ready.WaitOne(30000), "window did not open");
            Assert.Null(error);
        }

        /// <summary>
        /// Control.Invoke runs f on the window's thread and waits for its result, so every read or
        /// change of a control goes through here.
        /// </summary>
        public T Gui<T>(Func<T> f) { return (T)View.Invoke(f); }

        /// <summary>
        /// Controls.Find with true searches nested controls too; indexing [0] throws when no
        /// control has that name.
        /// </summary>
        public T Find<T>(string name) where T : Control { return Gui(() => (T)View.Controls.Find(name, true)[0]); }

        /// <summary>POSTs a user script's body to the window's listener; waits until the window has drawn it.</summary>
        public byte[] Post(string body)
        {
            byte[] ret = Http.Send(MainPort, "POST", "/", body);
            // An empty Invoke returns only after the window's thread has handled everything queued
            // before it, so controls read next reflect the post.
            Gui(() => 0);
            return ret;
        }

        public string Title { get { return Gui(() => Find<TextBox>("txtMovieTitle").Text); } }
        public string Time { get { return Gui(() => Find<TextBox>("txtMovieTime").Text); } }
        public List<string> Rows(int column)
        {
            return Gui(() => Find<DataGridView>("dgvComment").Rows.Cast<DataGridViewRow>().Select(r => "" + r.Cells[column].Value).ToList());
        }
        public void SetTarget(int index) { Gui(() => Find<ComboBox>("cmbTarget").SelectedIndex = index); }

        public void Dispose()
        {
            View.Invoke(new MethodInvoker(View.Close));
        }
    }

    public class DcTalkTests : IClassFixture<ViewFixture>
    {
        private readonly ViewFixture f;

        public DcTalkTests(ViewFixture f)
        {
            this.f = f;
            // The window is shared and TargetShowsOnlyChosenSite changes the target, so each test
            // starts again from index 0, shown as "両方".
            f.SetTarget(0);
        }

        /// <summary>
        /// Waits until count lines exist from start, then pauses 300 ms for late ones. It keeps the
        /// lines that start with "bouyomi", taking the text after the first "]" and trimming spaces
        /// and colons. A line such as "bouyomi [x]: かわいい" gives "かわいい". "bouyomi clear" has no "]",
        /// so IndexOf gives -1, Substring(0) keeps the whole line, and it comes back unchanged.
        /// </summary>
        private List<string> Spoken(int start, int count)
        {
            f.Hosts.WaitFor(l => true, 5000, start + count - 1);
            Thread.Sleep(300);
            return f.Hosts.Since(start).Where(l => l.StartsWith("bouyomi")).Select(l => l.Substring(l.IndexOf(']') + 1).Trim(' ', ':')).ToList();
        }

        [Fact]
        public void StartShowsWindowWithIniValues()
        {
            Assert.True(f.Gui(() => f.View.Visible));
            Assert.Equal("動画コメントTalk", f.Gui(() => f.View.Text));
            Assert.Equal("両方", f.Gui(() => f.Find<ComboBox>("cmbTarget").Text));
            Assert.Equal(new byte[] { 0 }, f.Post("method=alive&movieId=x"));
            Assert.Equal(ViewFixture.MainPort, DcTalkConfig.INSTANCE.mainPort);
            Assert.Equal("localhost", DcTalkConfig.INSTANCE.mainAddr);
        }

        [Fact]
        public void NewMainVersionDialogAtStart()
        {
            // Looks only at dialogs raised since the window was built; the test expects the main
            // program's version notice, current 01 against new 02.
            string text = Dialogs.Texts.WaitFor(t => t.Contains("Windowsアプリ"), 5000, f.DialogsAtStart);
            Assert.Contains("現在のバージョン：01", text);
            Assert.Contains("新しいバージョン：02", text);
        }

        /// <summary>
        /// A script version older than 03 raises one notice naming both versions. A repeat of the
        /// same old version raises no second notice, and version 03 raises none.
        /// </summary>
        [Fact]
        public void ScriptVersionDialogOnce()
        {
            int start = Dialogs.Texts.Count;
            f.Post("method=init&movieId=sm1&isNico=1&version=03");
            Assert.Empty(Dialogs.Texts.Since(start));
            f.Post("method=init&movieId=sm1&isNico=1&version=01");
            string text = Dialogs.Texts.WaitFor(t => t.Contains("ユーザースクリプト"), 10000, start);
            Assert.Contains("現在のバージョン：01", text);
            Assert.Contains("新しいバージョン：03", text);
            f.Post("method=init&movieId=sm1&isNico=1&version=01");
            Thread.Sleep(500);
            Assert.Single(Dialogs.Texts.Since(start));
        }

        [Fact]
        public void InitTubeListsTitleAndSortedComments()
        {
            Assert.Equal(new byte[] { 0 }, f.Post("method=init&movieId=tube1&version=03"));
            Assert.Equal("猫の動画", f.Title);
            // Rows are expected sorted by their time in the movie, with column 0 holding that time
            // as mm:ss and column 1 the text.
            Assert.Equal(new List<string> { "最初", "ここすき", "かわいい" }, f.Rows(1));
            Assert.Equal(new List<string> { "00:03", "00:14", "00:15" }, f.Rows(0));
        }

        [Fact]
        public void InitNicoThenCommentList()
        {
            f.Post("method=init&movieId=sm1&isNico=1&version=03");
            Assert.Equal("ニコニコの動画", f.Title);
            Assert.Empty(f.Rows(1));
            // The comments come as URL-escaped JSON and are expected sorted by movieTime, so "先"
            // at 100 comes before "後" at 900 although it is sent second.
            string json = "[{\"text\":\"後\",\"movieTime\":900,\"time\":1765000000000},{\"text\":\"先\",\"movieTime\":100,\"time\":1765000000000}]";
            f.Post("method=updateCommentList&movieId=sm1&commentListStr=" + Uri.EscapeDataString(json));
            Assert.Equal(new List<string> { "先", "後" }, f.Rows(1));
            // a list for a movie that isn't shown is only cached
            f.Post("method=updateCommentList&movieId=sm2&commentListStr=" + Uri.EscapeDataString(json.Replace("先", "他")));
            Assert.Equal(new List<string> { "先", "後" }, f.Rows(1));
        }

        /// <summary>
        /// The expected times fit movieTime in hundredths of a second: 1550 is 15.5 s and shows
        /// "00:15", and 366100 is 3661 s and shows "1:01:01". The first update is expected to clear
        /// speech and to speak the comments at 00:14 and 00:15 but not the one at 00:03. Their
        /// order is not checked, so both sides are sorted.
        /// </summary>
        [Fact]
        public void UpdateMovieTimeSpeaksAndScrolls()
        {
            f.Post("method=init&movieId=tube1&version=03");
            int start = f.Hosts.Count;
            f.Post("method=updateMovieTime&movieId=tube1&movieTime=1550");
            Assert.Equal("00:15", f.Time);
            List<string> spoken = Spoken(start, 3);
            Assert.Contains("bouyomi clear", spoken);
            Assert.Equal(new[] { "かわいい", "ここすき" }.OrderBy(s => s), spoken.Where(s => s != "bouyomi clear").OrderBy(s => s));

            // the next time speaks only what came since the previous one
            start = f.Hosts.Count;
            f.Post("method=updateMovieTime&movieId=tube1&movieTime=1600");
            Thread.Sleep(500);
            Assert.Empty(f.Hosts.Since(start));

            f.Post("method=updateMovieTime&movieId=tube1&movieTime=366100");
            Assert.Equal("1:01:01", f.Time);

            f.Post("method=init&movieId=tubeMany&version=03");
            f.Post("method=updateMovieTime&movieId=tubeMany&movieTime=3050");
            int shown = f.Gui(() => f.Find<DataGridView>("dgvComment").DisplayedRowCount(true));
            Assert.True(shown < 30);
            // The test expects the grid scrolled so its first shown row is 30 - shown + 1; with 10
            // rows visible, that is row 21.
            Assert.Equal(30 - shown + 1, f.Gui(() => f.Find<DataGridView>("dgvComment").FirstDisplayedScrollingRowIndex));
        }

        [Fact]
        public void AliveBadPostAndCrossdomain()
        {
            f.Post("method=init&movieId=tube1&version=03");
            // Reaches the private static commentCache and its key2Time map by reflection, ages
            // tube1's entry to 19 minutes, and expects an alive post to reset it to the present.
            object cache = typeof(ViewMain).GetField("commentCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var times = (Dictionary<string, DateTime>)cache.GetType().GetField("key2Time", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cache);
            lock (times) times["tube1"] = DateTime.Now.AddMinutes(-19);
            f.Post("method=alive&movieId=tube1");
            lock (times) Assert.True(times["tube1"] > DateTime.Now.AddMinutes(-1));

            // A post with no movieId, or with no method, is still answered with 0 and leaves the
            // shown movie as it was.
            Assert.Equal(new byte[] { 0 }, f.Post("method=init"));
            Assert.Equal(new byte[] { 0 }, f.Post("movieId=sm1&isNico=1"));
            Assert.Equal("猫の動画", f.Title);

            string xml = Encoding.UTF8.GetString(Http.Send(ViewFixture.MainPort, "GET", "/crossdomain.xml", null));
            Assert.Contains("<allow-access-from domain=\"*\" />", xml);
        }

        [Fact]
        public void BouyomiButtonSpeaksTestSentence()
        {
            int start = f.Hosts.Count;
            f.Gui(() => { f.Find<Button>("btnBouyomi").PerformClick(); return 0; });
            f.Hosts.WaitFor(l => l.EndsWith(": 棒読みちゃんの動作確認です。"), 5000, start);
        }

        [Fact]
        public void TargetShowsOnlyChosenSite()
        {
            f.Post("method=init&movieId=tube1&version=03");
            // Changing the target clears the title. Index 1 shows only Nico movies, 2 only the
            // others, and 3 shows nothing and empties the comment list.
            f.SetTarget(1);  // ニコニコ動画のみ
            Assert.Equal("", f.Title);
            f.Post("method=init&movieId=tube1&version=03");
            Assert.Equal("", f.Title);
            f.Post("method=init&movieId=sm1&isNico=1&version=03");
            Assert.Equal("ニコニコの動画", f.Title);

            f.SetTarget(2);  // にっこりコメントのみ
            Assert.Equal("", f.Title);
            f.Post("method=init&movieId=tube1&version=03");
            Assert.Equal("猫の動画", f.Title);

            f.SetTarget(3);  // 無効
            Assert.Equal("", f.Title);
            f.Post("method=init&movieId=sm1&isNico=1&version=03");
            f.Post("method=init&movieId=tube1&version=03");
            Assert.Equal("", f.Title);
            Assert.Empty(f.Rows(1));
        }
    
        /// <summary>
        /// ParseCommentListNico is expected to sort by movieTime and to convert time through
        /// DateTimeUtil.FromLong. Unknown ids get the title "不明" and an empty comment list.
        /// </summary>
        [Fact]
        public void UtilMovieRules()
        {
            List<Comment> list = UtilMovie.ParseCommentListNico(
                "[{\"text\":\"b\",\"movieTime\":20,\"time\":1000},{\"text\":\"a\",\"movieTime\":10,\"time\":2000}]");
            Assert.Equal(new[] { "a", "b" }, list.Select(c => c.text));
            Assert.Equal(DateTimeUtil.FromLong(2000), list[0].time);
            Assert.Empty(UtilMovie.ParseCommentListNico("[]"));

            Assert.Equal("不明", UtilMovie.GetMovieInfo("sm404", true).title);
            Assert.Equal("不明", UtilMovie.GetMovieInfo("tube404", false).title);
            Assert.Empty(UtilMovie.GetCommentListTube("tube404"));
            MovieInfo info = UtilMovie.GetMovieInfo("sm1", true);
            Assert.Equal("ニコニコの動画", info.title);
            Assert.True(info.isNico);
        }
    }

    public class DcTalkStartTests
    {
        /// <summary>Runs DcTalk.exe as its own program, in an application domain of its own, from a folder without the ini.</summary>
        public class ProgramProbe : MarshalByRefObject
        {
            public string Run(string exe)
            {
                var ended = new ManualResetEvent(false);
                // The handler signals the end and then blocks forever, so the thread raising
                // terminating never runs past it.
                Terminator.INSTANCE.terminating += () => { ended.Set(); Thread.Sleep(Timeout.Infinite); };
                var main = new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(exe)) { IsBackground = true };
                main.SetApartmentState(ApartmentState.STA);
                main.Start();
                string text = Dialogs.Texts.WaitFor(t => t.Contains("設定ファイルが存在しません。"), 20000);
                // Returns the dialog text, prefixed "not ended: " when terminating was not raised
                // within five seconds.
                return ended.WaitOne(5000) ? text : "not ended: " + text;
            }
        }

        [Fact]
        public void MissingIniIsReportedAndProgramEnds()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dctalk_noini_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Every file in the test's folder except the ini files is copied, so the program
            // starts in a folder without its config.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (!file.EndsWith(".ini")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            AppDomain domain = AppDomain.CreateDomain("DcTalk", null, new AppDomainSetup { ApplicationBase = dir });
            var probe = (ProgramProbe)domain.CreateInstanceAndUnwrap(typeof(ProgramProbe).Assembly.FullName, typeof(ProgramProbe).FullName);
            string text = probe.Run(Path.Combine(dir, "DcTalk.exe"));
            Assert.EndsWith("設定ファイルが存在しません。：" + Path.Combine(dir, "動画コメントTalk.ini"), text);
        }

        public class SampleConfig
        {
            public string name = "default";
            public int count = 5;
            public bool flag = false;
            /// <summary>
            /// The private field is expected to be filled as well: hidden=7 shows through Hidden.
            /// </summary>
            private int hidden = 1;
            public int Hidden { get { return hidden; } }
        }

        [Fact]
        public void ConfigReaderFillsFieldsAndKeepsDefaults()
        {
            string path = Path.Combine(Path.GetTempPath(), "cfg_" + Guid.NewGuid().ToString("N") + ".ini");
            // Keys in other sections are ignored and values are trimmed, so "name = 名前 " gives
            // "名前", while "True" is read as a bool.
            File.WriteAllText(path, "[Other]\r\nname=wrong\r\n[SampleConfig]\r\nname = 名前 \r\ncount=42\r\nflag=True\r\nhidden=7\r\n");
            var conf = new SampleConfig();
            ConfigReader.ReadConfigFile(conf, path);
            Assert.Equal("名前", conf.name);
            Assert.Equal(42, conf.count);
            Assert.True(conf.flag);
            Assert.Equal(7, conf.Hidden);

            // Keys after the section ends are ignored, so name keeps "default" while count becomes
            // 3.
            File.WriteAllText(path, "[SampleConfig]\r\ncount=3\r\n[Other]\r\nname=wrong\r\n");
            conf = new SampleConfig();
            ConfigReader.ReadConfigFile(conf, path);
            Assert.Equal("default", conf.name);
            Assert.Equal(3, conf.count);
            Assert.False(conf.flag);

            File.WriteAllText(path, "[Other]\r\ncount=9\r\n");
            conf = new SampleConfig();
            ConfigReader.ReadConfigFile(conf, path);
            Assert.Equal(5, conf.count);

            File.Delete(path);
            conf = new SampleConfig();
            ConfigReader.ReadConfigFile(conf, path);
            Assert.Equal("default", conf.name);
            Assert.Equal(5, conf.count);
        }

        /// <summary>
        /// key2Time is reached by reflection to age an entry: at 19 minutes it is still returned,
        /// at 21 it is not. UpdateTime makes it live again, so the value was kept; for an unknown
        /// key, UpdateTime adds no time.
        /// </summary>
        [Fact]
        public void TimeoutMapExpires()
        {
            var map = new TimeoutMap<string, string>();
            var times = (Dictionary<string, DateTime>)map.GetType().GetField("key2Time", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(map);
            map.Put("a", "A");
            Assert.Equal("A", map.Get("a"));
            times["a"] = DateTime.Now.AddMinutes(-19);
            Assert.Equal("A", map.Get("a"));
            times["a"] = DateTime.Now.AddMinutes(-21);
            Assert.Null(map.Get("a"));
            map.UpdateTime("a");
            Assert.Equal("A", map.Get("a"));
            map.UpdateTime("b");
            Assert.Null(map.Get("b"));
            Assert.False(times.ContainsKey("b"));
        }
    }
}
