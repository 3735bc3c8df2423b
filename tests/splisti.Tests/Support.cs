using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using Xunit;

// The tests share the working folder (programs.db) and the forms' thread.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace splisti.Tests
{
    static class Db
    {
        static Db()
        {
            // A fault inside a dialog then fails the test instead of opening Mono's error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        // A fresh working folder whose programs.db gets its table from Form1's own load.
        public static void Fresh()
        {
            var dir = Path.Combine(Path.GetTempPath(), "splisti-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Directory.SetCurrentDirectory(dir);
            using (var form = new Form1())
            {
                form.Show();
            }
        }

        public static SQLiteConnection Open()
        {
            var db = new SQLiteConnection("Data Source=programs.db");
            db.Open();
            return db;
        }

        public static long Ticks(string time)
        {
            return DateTime.ParseExact(time, "yyyyMMddHHmm", null).Ticks;
        }

        // One programme starting at time (yyyyMMddHHmm) and ending an hour later, genre 1, subgenre 2.
        public static void Add(string ch, string time, string rawtitle, string title, string number, string summary)
        {
            using (var db = Open())
            using (var command = db.CreateCommand())
            {
                command.CommandText = "INSERT INTO programs (id, type, rawtitle, channel, title, number, summary, start, end, genre, subgenre) VALUES ($id, 'splist', $rawtitle, $channel, $title, $number, $summary, $start, $end, 1, 2)";
                command.Parameters.AddWithValue("$id", ch + time);
                command.Parameters.AddWithValue("$rawtitle", rawtitle);
                command.Parameters.AddWithValue("$channel", ch);
                command.Parameters.AddWithValue("$title", title);
                command.Parameters.AddWithValue("$number", number);
                command.Parameters.AddWithValue("$summary", summary);
                command.Parameters.AddWithValue("$start", Ticks(time));
                command.Parameters.AddWithValue("$end", Ticks(time) + TimeSpan.TicksPerHour);
                command.ExecuteNonQuery();
            }
        }

        // Each row of the query as its columns joined by '|'.
        public static List<string> Rows(string sql)
        {
            var rows = new List<string>();
            using (var db = Open())
            using (var command = db.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i].ToString())));
                    }
                }
            }
            return rows;
        }
    }

    static class Ui
    {
        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        // Runs act on the first open form that matches, from inside the modal loop that shows it.
        public static Timer WhenShown<T>(Func<T, bool> match, Action<T> act) where T : Form
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(match);
                if (form == null) return;
                timer.Stop();
                act(form);
            };
            timer.Start();
            return timer;
        }

        // Activates the listed programme id as the user does (double-click or Enter), runs act on
        // the Form5 that opens, then closes it.
        public static void OpenForm5(Form1 form1, string id, Action<Form5> act)
        {
            var listView = Find<ListView>(form1, "listView");
            listView.Items[id].Selected = true;
            ExceptionDispatchInfo error = null;
            using (WhenShown<Form5>(f => true, form5 =>
            {
                try { act(form5); }
                catch (Exception ex) { error = ExceptionDispatchInfo.Capture(ex); }
                form5.Close();
            }))
            {
                typeof(ListView).GetMethod("OnItemActivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(listView, new object[] { EventArgs.Empty });
            }
            if (error != null) error.Throw();
        }
    }

    // Starts stubs/listings.py and points the program's web requests at it, as http_proxy does.
    public sealed class ListingsSite : IDisposable
    {
        private readonly Process process;

        public ListingsSite()
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "listings.py");
            process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" 0") { UseShellExecute = false, RedirectStandardOutput = true });
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", int.Parse(process.StandardOutput.ReadLine()));
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
