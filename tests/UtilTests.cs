/*
 * Unit tests for the library's static helpers: CSV, text and date formatting, list, dictionary,
 * math, byte and hash utilities, XML serialization and file operations, plus the command queue and
 * combo-box helpers. None of them need the hosts process. File tests each work in a fresh
 * directory from NewTempDir, so they never see each other's files. The expected values also serve
 * as worked examples of each helper's rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Ixririo.Lib;
using Xunit;

namespace Tests
{
    public class UtilTests
    {
        private static string NewTempDir()
        {
            // The "N" format gives 32 hex digits without hyphens, so each call gets a directory of
            // its own.
            string dir = Path.Combine(Path.GetTempPath(), "ixtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void CsvWriteThenReadShiftJis()
        {
            string path = Path.Combine(NewTempDir(), "a.csv");
            var rows = new List<string[]> {
                new[] { "日本語", "a,b", "say \"hi\"" },
                new[] { "line1\r\nline2", " edge ", "plain" },
            };
            // WriteCsv adds '#' in front of each header that lacks one, writes rows in Shift_JIS
            // and quotes fields that contain a comma, a quote or edge spaces, doubling any inner
            // quotes.
            CsvUtil.WriteCsv(path, new[] { "名前", "#値", "備考" }, rows);
            string raw = File.ReadAllText(path, System.Text.Encoding.GetEncoding("Shift_JIS"));
            Assert.StartsWith("#名前,#値,#備考\r\n", raw);
            Assert.Contains("\"a,b\",\"say \"\"hi\"\"\"", raw);
            Assert.Contains("\" edge \"", raw);
            List<string[]> read = CsvUtil.ReadCsv(path);
            // ReadCsv returns only the data rows, without the header line.
            Assert.Equal(2, read.Count);
            Assert.Equal(rows[0], read[0]);
            // A CRLF inside a quoted field survives the round trip as part of that field.
            Assert.Equal("line1\r\nline2", read[1][0]);
            Assert.Equal("plain", read[1][2]);
        }

        [Fact]
        public void TextUtilFormats()
        {
            // Numbers starting 03 or 06 get a two-digit area code, 045 a three-digit one, and an
            // eleven-digit 090 number is split 3-4-4.
            Assert.Equal("03-1234-5678", TextUtil.ToPhoneStr("0312345678"));
            Assert.Equal("06-1234-5678", TextUtil.ToPhoneStr("0612345678"));
            Assert.Equal("045-123-4567", TextUtil.ToPhoneStr("0451234567"));
            Assert.Equal("090-1234-5678", TextUtil.ToPhoneStr("09012345678"));
            // Text that is not a phone number, or a number that is too short, comes back
            // unchanged.
            Assert.Equal("非通知", TextUtil.ToPhoneStr("非通知"));
            Assert.Equal("12345", TextUtil.ToPhoneStr("12345"));

            // The amount is split into groups of 10^4: 123456789 is 1 億 (10^8), 2345 万 (10^4) and
            // 6789, with no zero padding.
            Assert.Equal("1億2345万6789円", TextUtil.ToPriceStr(123456789));
            // The sign stays at the front, and a zero lowest group is still written, giving
            // "5万0円".
            Assert.Equal("-5万0円", TextUtil.ToPriceStr(-50000));
            Assert.Equal("0円", TextUtil.ToPriceStr(0));

            Assert.Equal(new List<string> { "a", "b" }, TextUtil.SplitAndTrim(" a , ,b "));
            // The default separator is a comma and empty pieces are dropped; passing true keeps
            // them.
            Assert.Equal(new List<string> { "a", "", "b" }, TextUtil.SplitAndTrim("a;;b", ';', true));
            Assert.Equal("abc", TextUtil.CutDown("abc", 4));
            // Longer text is cut so that the result, including "..", fits the limit: 4 characters
            // become "ab" plus "..".
            Assert.Equal("ab..", TextUtil.CutDown("abcdef", 4));

            byte[] bytes = { 0x00, 0x0f, 0xa5, 0xff };
            // Two lowercase hex digits per byte, and ParseHexStr reverses it exactly.
            Assert.Equal("000fa5ff", TextUtil.ToHexStr(bytes));
            Assert.Equal(bytes, TextUtil.ParseHexStr("000fa5ff"));

            // Hiragana and half-width katakana both become full-width katakana.
            Assert.Equal("アイウ", TextUtil.ToKatakanaWide("あいｳ"));
            Assert.Equal("ABC1", TextUtil.ToNarrow("ＡＢＣ１"));
            Assert.Equal("ＡＢＣ１", TextUtil.ToWide("ABC1"));
        }

        [Fact]
        public void DateTimeUtilCalendar()
        {
            var t = new DateTime(2012, 3, 15, 18, 30, 45, 123);
            // Milliseconds survive the round trip, and the UTC Unix epoch maps to zero.
            Assert.Equal(t, DateTimeUtil.FromLong(DateTimeUtil.ToLong(t)));
            Assert.Equal(0L, DateTimeUtil.ToLong(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)));

            Assert.Equal(new DateTime(2012, 3, 15), DateTimeUtil.GetStartTimeDay(t));
            // The second argument moves the day boundary: with 6, 05:59 still belongs to the day
            // before, while 06:00 starts the new day.
            Assert.Equal(new DateTime(2012, 3, 14), DateTimeUtil.GetStartTimeDay(new DateTime(2012, 3, 15, 5, 59, 0), 6));
            Assert.Equal(new DateTime(2012, 3, 15), DateTimeUtil.GetStartTimeDay(new DateTime(2012, 3, 15, 6, 0, 0), 6));
            // Weeks start on Sunday: Thursday 15 March 2012 goes back to Sunday the 11th.
            Assert.Equal(new DateTime(2012, 3, 11), DateTimeUtil.GetStartTimeWeek(t));
            Assert.Equal(new DateTime(2012, 3, 1), DateTimeUtil.GetStartTimeMonth(t));
            Assert.Equal(new DateTime(2012, 1, 1), DateTimeUtil.GetStartTimeYear(t));

            Assert.Equal("18:30", DateTimeUtil.ToStringShortHM(t));
            Assert.Equal("2012/03/15", DateTimeUtil.ToStringShortYMD(t));
            // Month and day are zero-padded in these formats but not in the one with hours and
            // minutes.
            Assert.Equal("2012年03月15日", DateTimeUtil.ToStringYMD(t));
            Assert.Equal("2012/03/15 18:30", DateTimeUtil.ToStringShortYMDHM(t));
            Assert.Equal("2012年3月15日 18時30分", DateTimeUtil.ToStringYMDHM(t));
            // NULL_TIME formats as an empty string, not as a date.
            Assert.Equal("", DateTimeUtil.ToStringYMDHM(DateTimeUtil.NULL_TIME));
            Assert.Equal("", DateTimeUtil.ToStringShortHM(DateTimeUtil.NULL_TIME));
            // The date as a yyyymmdd integer, and ParseDateInt turns it back into midnight of that
            // day.
            Assert.Equal(20120315, DateTimeUtil.GetDateInt(t));
            Assert.Equal(new DateTime(2012, 3, 15), DateTimeUtil.ParseDateInt(20120315));

            Assert.Equal("木", DateTimeUtil.GetDayOfWeek(t));
            Assert.Equal("日", DateTimeUtil.GetDayOfWeek(new DateTime(2012, 3, 11)));
        }

        [Fact]
        public void ListDictMathBytesHash()
        {
            var list = new List<int> { 1, 2, 3, 4 };
            // The arguments are start and count, so (1, 2) gives the items at indexes 1 and 2; a
            // count of -1 runs to the end, and a start equal to Count gives an empty list.
            Assert.Equal(new List<int> { 2, 3 }, ListUtil.SubList(list, 1, 2));
            Assert.Equal(new List<int> { 3, 4 }, ListUtil.SubList(list, 2, -1));
            Assert.Empty(ListUtil.SubList(list, 4, 1));
            Assert.Equal("1, 2, 3, 4", ListUtil.ToString(list));
            Assert.Equal("", ListUtil.ToString(new List<int>()));
            Assert.Equal("03-1234-5678, 非通知", ListUtil.ToStringPhone(new[] { "0312345678", "非通知" }));
            // Hyphens are removed and the text is split at ", ", which reverses ToStringPhone.
            Assert.Equal(new List<string> { "0312345678", "09012345678" }, ListUtil.FromStringPhone("03-1234-5678, 090-1234-5678"));
            Assert.True(ListUtil.Equals(list, new List<int> { 1, 2, 3, 4 }));
            // Order matters, and a null list is simply unequal.
            Assert.False(ListUtil.Equals(list, new List<int> { 1, 2, 4, 3 }));
            Assert.False(ListUtil.Equals(list, null));
            List<int> clone = ListUtil.Clone(list);
            Assert.NotSame(list, clone);
            Assert.Equal(list, clone);
            // 2 is already there, so only 5 is appended.
            ListUtil.AddIfNotContains(clone, 2);
            ListUtil.AddIfNotContains(clone, 5);
            Assert.Equal(new List<int> { 1, 2, 3, 4, 5 }, clone);

            var dict = new Dictionary<string, int> { { "a", 1 } };
            Assert.Equal(1, DictUtil.GetValue(dict, "a"));
            // A missing key gives default(int), 0, unless a default is supplied.
            Assert.Equal(0, DictUtil.GetValue(dict, "b"));
            Assert.Equal(9, DictUtil.GetValue(dict, "b", 9));

            // Values are clamped into [min, max]: 7 becomes 5 and -1 becomes 0.
            Assert.Equal(5, MathUtil.CheckInt(7, 0, 5));
            Assert.Equal(0, MathUtil.CheckInt(-1, 0, 5));
            Assert.Equal(0.5, MathUtil.CheckDouble(0.5, 0, 1));

            byte[] buf = new byte[8];
            BytesUtil.Uint16ToBytes(0xfedc, buf, 0);
            // Big-endian: 0xfedc is stored as 0xfe then 0xdc.
            Assert.Equal(new byte[] { 0xfe, 0xdc }, new[] { buf[0], buf[1] });
            Assert.Equal(0xfedc, BytesUtil.BytesToUint16(buf, 0));
            BytesUtil.Int32ToBytes(-2, buf, 2);
            Assert.Equal(-2, BytesUtil.BytesToInt32(buf, 2));
            // All eight bytes from offset 0 are overwritten, including those written by the calls
            // above.
            BytesUtil.LongToBytes(0x0123456789abcdefL, buf, 0);
            Assert.Equal(0x0123456789abcdefL, BytesUtil.BytesToLong(buf, 0));

            // Lowercase hex of the MD5 digest of "abc".
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", HashUtil.Hash("abc"));
        }

        public class Item
        {
            public string name;
            public int count;
        }

        [Fact]
        public void SerializeAndFiles()
        {
            string xml = SerializeUtil.Serialize(new Item { name = "名前", count = 3 }, typeof(Item));
            var back = (Item)SerializeUtil.DeSerialize(xml, typeof(Item));
            Assert.Equal("名前", back.name);
            Assert.Equal(3, back.count);

            string dir = NewTempDir();
            string path = Path.Combine(dir, "item.xml");
            // Loading a file that does not exist returns null rather than throwing.
            Assert.Null(SerializeUtil.Load(path, typeof(Item)));
            SerializeUtil.Save(path, new Item { name = "x", count = 7 }, typeof(Item));
            // Save leaves no ".copy" file next to the saved one.
            Assert.False(File.Exists(path + ".copy"));
            Assert.Equal(7, ((Item)SerializeUtil.Load(path, typeof(Item))).count);

            string src = Path.Combine(dir, "src");
            Directory.CreateDirectory(Path.Combine(src, "sub"));
            File.WriteAllText(Path.Combine(src, "a.txt"), "a");
            File.WriteAllText(Path.Combine(src, "sub", "b.txt"), "b");
            string dest = Path.Combine(dir, "dest");
            FileUtil.CreateEmptyDirectory(dest);
            // CopyDirectory places src itself inside dest, so its files end up under dest/src, not
            // directly in dest.
            FileUtil.CopyDirectory(src, dest);
            Assert.Equal("b", File.ReadAllText(Path.Combine(dest, "src", "sub", "b.txt")));
            // Copying or moving a file into a directory keeps the file's name.
            FileUtil.CopyFile(Path.Combine(src, "a.txt"), dest);
            Assert.Equal("a", File.ReadAllText(Path.Combine(dest, "a.txt")));
            string moved = Path.Combine(dir, "moved");
            Directory.CreateDirectory(moved);
            FileUtil.MoveFile(Path.Combine(src, "a.txt"), moved);
            Assert.False(File.Exists(Path.Combine(src, "a.txt")));
            Assert.True(File.Exists(Path.Combine(moved, "a.txt")));
            FileUtil.MoveDirectory(Path.Combine(src, "sub"), moved);
            Assert.True(File.Exists(Path.Combine(moved, "sub", "b.txt")));

            // Called on an existing directory, this removes everything already in it.
            FileUtil.CreateEmptyDirectory(dest);
            Assert.Empty(Directory.GetFileSystemEntries(dest));

            string old = Path.Combine(dest, "old.txt"), young = Path.Combine(dest, "new.txt");
            File.WriteAllText(old, "o");
            File.WriteAllText(young, "n");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-5));
            // Files last written more than 3 days ago are deleted: the one set to 5 days ago goes,
            // the new one stays.
            FileUtil.DeleteFilesBefore(dest, 3);
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(young));
        }

        [Fact]
        public void QueueExecutorRunsInOrderOnItsThread()
        {
            var done = new List<string>();
            int caller = Thread.CurrentThread.ManagedThreadId;
            // Starting worker at the caller's id makes the final check fail if the handler ran on
            // the caller's thread.
            int worker = caller;
            var finished = new ManualResetEvent(false);
            var executor = new QueueExecutor((name, args) => {
                // The handler runs on the executor's thread, so the shared list is written under a
                // lock.
                lock (done) { done.Add(name + args.Length); }
                worker = Thread.CurrentThread.ManagedThreadId;
                // "c" is queued last, so once its entry is recorded and the event is set, all
                // three entries are present in queue order.
                if (name == "c") finished.Set();
            });
            executor.AddCommand("a");
            executor.AddCommand("b", 1);
            executor.AddCommand("c", 1, 2);
            Assert.True(finished.WaitOne(5000));
            Assert.Equal(new List<string> { "a0", "b1", "c2" }, done);
            Assert.NotEqual(caller, worker);
        }

        [Fact]
        public void ViewUtilCombos()
        {
            var combo = new ComboBox();
            var list = new List<string> { "A", "B", "C" };
            // When the value is in the list it is selected, and the combo is made non-editable.
            ViewUtil.SetComboItems(combo, list, "B");
            Assert.Equal(3, combo.Items.Count);
            Assert.Equal("B", combo.SelectedItem);
            Assert.Equal(ComboBoxStyle.DropDownList, combo.DropDownStyle);

            // A value missing from the list is inserted as the first item and selected, and the
            // combo becomes editable.
            ViewUtil.SetComboItems(combo, list, "Z");
            Assert.Equal(4, combo.Items.Count);
            Assert.Equal("Z", combo.Items[0]);
            Assert.Equal(0, combo.SelectedIndex);
            Assert.Equal(ComboBoxStyle.DropDown, combo.DropDownStyle);

            ViewUtil.SetComboItems(combo, list);
            Assert.Equal(0, combo.SelectedIndex);
            ViewUtil.SetComboItem(combo, "C");
            Assert.Equal("C", combo.SelectedItem);
            // A null value is handled like a missing one: an empty string is inserted first and
            // selected.
            ViewUtil.SetComboItem(combo, null);
            Assert.Equal(4, combo.Items.Count);
            Assert.Equal("", combo.Items[0]);
            Assert.Equal(0, combo.SelectedIndex);

            var objs = new List<object> { "x", 1, list };
            var combo2 = new ComboBox();
            combo2.Items.AddRange(new object[] { "x", "1", "list" });
            // The value's index in objs decides which combo item is selected.
            ViewUtil.SelectCombo(combo2, list, objs);
            Assert.Equal(2, combo2.SelectedIndex);
            // Matching uses equality, not identity, so a newly boxed 1 still finds index 1.
            ViewUtil.SelectCombo(combo2, 1, objs);  // an equal value, boxed anew
            Assert.Equal(1, combo2.SelectedIndex);
            // A value not found in objs falls back to index 0.
            ViewUtil.SelectCombo(combo2, new object(), objs);
            Assert.Equal(0, combo2.SelectedIndex);
            combo2.SelectedIndex = 1;
            ViewUtil.SelectComboIndex0(combo2);
            Assert.Equal(0, combo2.SelectedIndex);
        }
    }
}
