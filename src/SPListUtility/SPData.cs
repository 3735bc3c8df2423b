/*
 * Downloads a day of schedule HTML for each channel, parses it into program records and stores
 * them in the local SQLite table "programs". SetData drives the whole run on a background worker.
 * First it deletes programs that have already ended. Then, channel by channel, GetSPList fetches
 * the page with retries, FormatBuffer puts each program on its own line, and SetSPList and
 * SetSPStruct turn matching lines into SPStruct values, which InsertData writes. Finally
 * OffsetEndTime fills in end times. Settings.Default.IsSPList chooses which listing is fetched and
 * the value stored in the type column.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Data.SQLite;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using splisti.Properties;

namespace SPListUtility {
    public class SPData {
        /// <summary>
        /// One parsed program; start and end hold DateTime ticks, and end stays 0 until
        /// OffsetEndTime sets it from the following program's start.
        /// </summary>
        public struct SPStruct {
            public string id;
            public string rawtitle;
            public string channel;
            public string title;
            public string number;
            public string summary;
            public long start;
            public long end;
        }

        // ********************************************************
        // publicメソッド
        // ********************************************************

        public static void SetData(BackgroundWorker worker, string _channel) {
            // データベースに接続
            SQLiteConnection db = new SQLiteConnection("Data Source=programs.db");
            // The channel argument is a comma-separated list, and each entry is fetched and
            // inserted in turn.
            string[] channels = Regex.Split(_channel, ",");
            db.Open();

            // 既に終わっている番組を削除する
            SQLiteCommand cmd = db.CreateCommand();
            // Ticks are compared against the end column, so rows still carrying end 0 from an
            // unfinished run are removed here too.
            cmd.CommandText = "DELETE FROM programs WHERE end < " + DateTime.Now.Ticks;
            cmd.ExecuteNonQuery();
            
            // データベースにデータを挿入する
            for (int i = 0; i < channels.Length; i++) {
                // An exception from GetSPList after its retries propagates out of SetData, so the
                // remaining channels are not processed.
                InsertData(db, channels[i]);

                // 進捗を通知
                worker.ReportProgress(1);
            }

            // 番組の終了時間を次の番組の開始時間と同じ時間にずらす
            OffsetEndTime(db);

            // データベースを閉じる
            db.Close();
            // Progress is reported once per channel with value 1, and the worker must allow
            // progress reports for ReportProgress to succeed.
            db.Dispose();
        }

        // ********************************************************
        // privateメソッド
        // ********************************************************

        // 番組明細データを取得してデータベースに登録のする
        private static void InsertData(SQLiteConnection db, string ch) {
            // 番組明細データを取得
            List<SPStruct> spList = GetSPList(db, ch);

            // One command object is reused for every statement, so the parameters are cleared
            // before each new SQL text.
            using (SQLiteCommand cmd = db.CreateCommand()) {
                cmd.CommandText = "BEGIN TRANSACTION";
                try {
                    // The whole channel is written in one transaction, and a failure to begin it
                    // is ignored, so each statement then runs on its own.
                    cmd.ExecuteNonQuery();
                } catch (SQLiteException) {}

                // データを削除
                if (spList.Count > 0) {
                    // Old rows for the channel are replaced only when the new fetch parsed at
                    // least one program, so an empty result keeps the previous schedule.
                    cmd.Parameters.Clear();
                    cmd.CommandText = "DELETE FROM programs WHERE channel = $channel";
                    cmd.Parameters.AddWithValue("$channel", ch);
                    try {
                        cmd.ExecuteNonQuery();
                    } catch (SQLiteException ex) {
                        MessageBox.Show(ex.Message);
                    }
                }

                // データを登録する
                foreach (SPStruct item in spList) {
                    cmd.Parameters.Clear();
                    // With INSERT OR IGNORE, a row whose id already exists is skipped instead of
                    // raising an error.
                    cmd.CommandText = "INSERT OR IGNORE INTO programs (id, type, rawtitle, channel, title, number, summary, start, end, genre, subgenre) VALUES ($id, $type, $rawtitle, $channel, $title, $number, $summary, $start, $end, $genre, $subgenre)";
                    cmd.Parameters.AddWithValue("$id", item.id);
                    cmd.Parameters.AddWithValue("$type", (Settings.Default.IsSPList == true) ? "splist" : "esplist");
                    cmd.Parameters.AddWithValue("$rawtitle", item.rawtitle);
                    cmd.Parameters.AddWithValue("$channel", item.channel);
                    cmd.Parameters.AddWithValue("$title", item.title);
                    cmd.Parameters.AddWithValue("$number", item.number);
                    cmd.Parameters.AddWithValue("$summary", item.summary);
                    cmd.Parameters.AddWithValue("$start", item.start);
                    cmd.Parameters.AddWithValue("$end", item.end);
                    cmd.Parameters.AddWithValue("$genre", 0);
                    cmd.Parameters.AddWithValue("$subgenre", 0);
                    try {
                        cmd.ExecuteNonQuery();
                    } catch (SQLiteException) {}
                }

                // Ending the transaction commits every insert above in a single write.
                cmd.CommandText = "END TRANSACTION";
                try {
                    cmd.ExecuteNonQuery();
                } catch (SQLiteException) { }
                cmd.Dispose();
            }
        }

        // 番組明細データを取得する
        private static List<SPStruct> GetSPList(SQLiteConnection db, string ch) {
            List<SPStruct> spList = new List<SPStruct>();

            // 番組明細データをWEBから取得する
            int loop = 0;
            string buffer;
            while (true) {
                // An empty string means the download failed, whether from an exception or an empty
                // page.
                buffer = GetBuffer(ch);
                if (buffer.Length > 0) break;

                // With loop starting at 0, the check is false for failures one to six and true on
                // the seventh, so there are at most seven fetches with one-second pauses between
                // them.
                if (loop++ > 5) throw new Exception("データの取得に失敗しました。\r\nソフトを再起動して、再び取得してください。");
                Thread.Sleep(1000);
            }

            // 取得したデータを、番組明細単位に変更する
            buffer = FormatBuffer(buffer);

            // 番組明細ごとに List にデータを保存する
            SetSPList(ref spList, buffer, ch);
            return spList;
        }

        // List に番組明細データを保存する
        private static void SetSPList(ref List<SPStruct> list, string buffer, string ch) {
            // FormatBuffer has already removed every original line break, so each piece here
            // begins at a table tag.
            string[] programs = Regex.Split(buffer, "\r\n");
            foreach (string program in programs) {
                // Pieces longer than 20000 characters are skipped before the lazy regex below is
                // run on them.
                if (program.Length > 20000) continue;

                // Captures the numeric schedule id from the link, and the title and summary spans
                // that follow it, all in one piece.
                Match m = Regex.Match(program, ".*?<a .*?/schedule/(?<id>[0-9]+)\\.action.*?class=\"schedule-title\">(?<title>.*?)</span>.*?class=\"schedule-summary\">(?<summary>.*?)</span>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!m.Success) continue;

                SPStruct item = SetSPStruct(ch, m);
                list.Add(item);
            }
        }

        // データベースの endを次の番組の開始時間に書き換える
        public static void OffsetEndTime(SQLiteConnection db) {
            // Three commands share one connection, with cmd1 streaming all rows while cmd2 looks
            // up the successor and cmd3 updates or deletes.
            using (SQLiteCommand cmd1 = db.CreateCommand()) {
                using (SQLiteCommand cmd2 = db.CreateCommand()) {
                    using (SQLiteCommand cmd3 = db.CreateCommand()) {
                        // id の順に実行
                        cmd1.CommandText = "SELECT * FROM programs ORDER BY id";

                        using (SQLiteDataReader reader1 = cmd1.ExecuteReader()) {
                            while (reader1.Read()) {
                                string row1Id = (string)reader1["id"];
                                string row1Channel = reader1["channel"].ToString();
                                cmd2.Parameters.Clear();
                                // The successor is the row on the same channel with the smallest
                                // id greater than this one, compared as strings.
                                cmd2.CommandText = "SELECT * FROM programs WHERE id IN (SELECT MIN(id) AS id FROM programs WHERE id > $id AND channel = $channel)";
                                cmd2.Parameters.AddWithValue("$id", row1Id);
                                cmd2.Parameters.AddWithValue("$channel", row1Channel);

                                using (SQLiteDataReader reader2 = cmd2.ExecuteReader()) {
                                    // 対応する番組がある場合は、開始時間を終了時間に設定する
                                    if (reader2.Read()) {
                                        string row2Id = (string)reader2["id"];
                                        // Decodes the successor's start from its id in the same
                                        // way as SetSPStruct: year at characters 3–6, month 7–8,
                                        // day 9–10, hour 11–12 and minute 13–14.
                                        DateTime date = new DateTime(int.Parse(row2Id.Substring(3, 4)), int.Parse(row2Id.Substring(7, 2)), int.Parse(row2Id.Substring(9, 2)), int.Parse(row2Id.Substring(11, 2)), int.Parse(row2Id.Substring(13, 2)), 0);
                                        long updateEnd = date.Ticks;
                                        // Writes only when the end actually changes, which avoids
                                        // redundant updates on later runs.
                                        if (long.Parse(reader1["end"].ToString()) != updateEnd) {
                                            cmd3.Parameters.Clear();
                                            cmd3.CommandText = "UPDATE programs SET end = $end WHERE id = $id";
                                            cmd3.Parameters.AddWithValue("$end", updateEnd);
                                            cmd3.Parameters.AddWithValue("$id", row1Id);
                                            try {
                                                cmd3.ExecuteNonQuery();
                                            } catch (SQLiteException) {}
                                        }
                                    // 対応する番組が見つからない場合は、その番組を削除する
                                    } else {
                                        // A program with no successor on its channel has no known
                                        // end, so the last program of every channel is removed.
                                        cmd3.Parameters.Clear();
                                        cmd3.CommandText = "DELETE FROM programs WHERE id = $id";
                                        cmd3.Parameters.AddWithValue("$id", row1Id);
                                        try {
                                            cmd3.ExecuteNonQuery();
                                        } catch (SQLiteException) {}
                                    }
                                }

                            }
                        }

                    }
                }
            }
        }

        // SPStructの内容を取得する
        private static SPStruct SetSPStruct(string ch, Match m) {
            SPStruct sps = new SPStruct();
            string id;
            string title;
            string summary;

            // id, rawtitle
            string number = "";
            id = m.Groups["id"].Value;
            // The first three characters of the captured id are dropped, and the rest is stored
            // and used for the start time below.
            id = id.Substring(3);
            title = m.Groups["title"].Value;
            // Word-break tags are removed from the title but replaced by spaces in the summary.
            title = Regex.Replace(title, "<wbr/>", "");
            sps.id = id;
            sps.rawtitle = title;

            // ch
            sps.channel = ch;

            // title, number
            SplitTitle(ch, ref title, ref number);
            sps.title = title;
            sps.number = number;

            // summary
            summary = m.Groups["summary"].Value;
            // The summary's br tags become CRLF line breaks.
            summary = Regex.Replace(summary, "<wbr/>", " ", RegexOptions.IgnoreCase);
            summary = Regex.Replace(summary, "<br>", "\r\n", RegexOptions.IgnoreCase);
            sps.summary = summary;

            // start time
            int year = int.Parse(id.Substring(3, 4));
            int month = int.Parse(id.Substring(7, 2));
            int day = int.Parse(id.Substring(9, 2));
            int hour = int.Parse(id.Substring(11, 2));
            int minute = int.Parse(id.Substring(13, 2));
            int second = 0;
            DateTime date = new DateTime(year, month, day, hour, minute, second);
            sps.start = date.Ticks;

            // end time
            sps.end = 0;

            return sps;
        }

        // title から number を切り離す
        private static void SplitTitle(string ch, ref string title, ref string number) {
            // Channel-specific rewriting runs first so that an episode marker is in a form
            // SplitTitle can find.
            title = AdjustTitle(ch, title);
            int w = title.IndexOf("#");
            // The condition is w > 0, so a title beginning with '#' is left whole and number stays
            // empty.
            if (w > 0) {
                number = title.Substring(w).Trim();
                title = title.Substring(0, w).Trim();
            }
        }

        private static string AdjustTitle(string ch, string title) {
            switch (ch) {
                case "718": // 日本映画専門
                    // Moves the first run of digits, '#' or '-' to the end. For example, "Title#3
                    // Sub" becomes "Title Sub#3", which SplitTitle splits into "Title Sub" and
                    // "#3".
                    title = Regex.Replace(title, @"(.*?)([#0-9\-]+)(.*)", @"$1$3$2");
                    break;

                case "309": // スーパー!ドラマ TV
                    // A parenthesised number becomes an episode marker. For example, "Drama(12)"
                    // becomes "Drama#12 ", which SplitTitle splits into "Drama" and "#12".
                    title = Regex.Replace(title, @"\(([0-9]+)\)", "#$1 ");
                    break;

                case "729": // MTV
                    title = Regex.Replace(title, @"\(([0-9]+)\)", "#$1 ");
                    // A closing 」 at the end is moved in front of the marker. For example,
                    // "「Song#5」" becomes "「Song」#5".
                    title = Regex.Replace(title, @"(.*)(#.*)(」$)", @"$1$3$2");
                    break;
            }
            return title;
        }

        // WEBから番組表のHTMLを取得する
        private static string GetBuffer(string ch) {
            string buffer = "";
            string url = "";
            if (Settings.Default.IsSPList == true) {
                // The channel code is appended to a fixed path prefix, which differs between the
                // two listing types.
                url = "http://tv.so-net.ne.jp/chart/cs/400" + ch + ".action?span=24";
            } else {
                url = "http://tv.so-net.ne.jp/chart/cs110/500" + ch + ".action?span=24";
            }
            WebClient wc = new WebClient();
            try {
                using (Stream st = wc.OpenRead(url)) {
                    using (StreamReader sr = new StreamReader(st)) {
                        buffer = sr.ReadToEnd();
                    }
                }
                return buffer;
            } catch (Exception) {
                return "";
            }
        }

        // 取得したHTMLのデータ構成を整え、１番組を１行にする
        private static string FormatBuffer(string buffer) {
            // Full-width brackets, spaces and the tilde are normalised so that titles stored from
            // different pages use the same characters.
            buffer = buffer.Replace("\u3000", " ");
            buffer = buffer.Replace("（", "(");
            buffer = buffer.Replace("）", ")");
            buffer = buffer.Replace("［", "[");
            buffer = buffer.Replace("］", "]");
            buffer = buffer.Replace("〜", "～");
            buffer = buffer.Replace("&quot;", "”");
            // The escaped ampersand and angle brackets are decoded to full-width characters rather
            // than ASCII, so the decoded text cannot be taken for tag markup by the later steps.
            buffer = buffer.Replace("&amp;", "＆");
            buffer = buffer.Replace("&nbsp;", " ");
            buffer = buffer.Replace("&lt;", "＜");
            buffer = buffer.Replace("&gt;", "＞");
            buffer = Regex.Replace(buffer, "[０-９Ａ-Ｚａ-ｚ]", new MatchEvaluator(ToHalfWidth));
            // All original line breaks are removed before the CRLF is inserted at the end, so that
            // only program boundaries split the text.
            buffer = Regex.Replace(buffer, "\r|\n|\t", "");
            buffer = Regex.Replace(buffer, @" +<", @"<");
            buffer = Regex.Replace(buffer, @"> +", @">");
            buffer = Regex.Replace(buffer, @" +", " ");
            // Full-width number signs and sharp signs become '#', which SplitTitle relies on.
            buffer = Regex.Replace(buffer, @"＃|♯", "#");
            // A line break before each table tag puts one program per line for SetSPList.
            buffer = buffer.Replace("<table>", "\r\n<table>");
            return buffer;
        }

        // buffer の英数字を全角から半角にする
        private static string ToHalfWidth(Match m) {
            // Adds the character's offset from '０' to '0'. For example, '５' becomes '5'.
            return ((char)('0' + (m.Value[0] - '０'))).ToString();
        }
    }
}
