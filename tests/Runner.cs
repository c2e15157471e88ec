using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MimeKit;
using MySql.Data.MySqlClient;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace cv_raport.Tests
{
    /// <summary>
    /// Runs the built cv_raport.dll as users run it (AUTO, stdin closed), with cv_raport.config beside it,
    /// against the local MariaDB (database cv) and the mail server that keeps mails in /tmp/cv_mail/new.
    /// </summary>
    static class Runner
    {
        public const string Maildir = "/tmp/cv_mail/new";
        public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "cv_raport.config");
        // The program's own rule: the period ends yesterday, or today from 22:00 on, and the next
        // data_start is the day after the stop day.
        public static readonly bool Late = DateTime.Now.Hour >= 22;
        public static readonly DateTime Stop = DateTime.Today.AddDays(Late ? 0 : -1);
        public static readonly DateTime NextStart = Stop.AddDays(1);

        public static string Day(DateTime d) => d.ToString("yyyy-MM-dd");

        /// <summary>Empties the tables and the Maildir, and gives the test its own pth_temp folder.</summary>
        public static Dictionary<string, string> Start(string test)
        {
            foreach (string t in new[] { "CV_PRA", "CV_ODB", "MGZ_FAKTURY", "KAS_OP", "MGZ_KATALOG", "MGZ_MAGAZYN" })
                Sql("TRUNCATE TABLE " + t);
            foreach (string f in Directory.GetFiles(Maildir)) File.Delete(f);
            string temp = Path.Combine(Path.GetTempPath(), "cv_test_" + test);
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            return new Dictionary<string, string>
            {
                ["pth_temp"] = temp, ["name_host"] = "127.0.0.1", ["name_baza"] = "cv", ["name_user"] = "cv",
                ["name_pass"] = "cv", ["nad_serv"] = "127.0.0.1", ["nad_port"] = "2525", ["nad_SSL"] = "NIE",
            };
        }

        public static void Sql(string sql, params object[] values)
        {
            using var cnn = new MySqlConnection("Server=127.0.0.1; Database=cv; Uid=cv; Pwd=cv;");
            cnn.Open();
            using var cmd = new MySqlCommand(sql, cnn);
            for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i]);
            cmd.ExecuteNonQuery();
        }

        public static void WriteConfig(IDictionary<string, string> settings)
        {
            new XElement("configuration", new XElement("appSettings",
                settings.Select(s => new XElement("add", new XAttribute("key", s.Key), new XAttribute("value", s.Value)))))
                .Save(ConfigPath);
        }

        public static Dictionary<string, string> ReadConfig() =>
            XDocument.Load(ConfigPath).Descendants("add").ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));

        /// <summary>Runs `dotnet cv_raport.dll AUTO` and returns what it printed.</summary>
        public static string Run()
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Path.GetTempPath(), RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cv_raport.dll"));
            psi.ArgumentList.Add("AUTO");
            using var p = Process.Start(psi);
            p.StandardInput.Close();
            p.BeginErrorReadLine();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public static List<MimeMessage> Mails() => Directory.GetFiles(Maildir).Select(f => MimeMessage.Load(f)).ToList();
    }
}
