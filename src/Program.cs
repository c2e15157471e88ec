/*
 * Builds text reports from a MySQL database for a date period and mails them over SMTP. On success
 * it moves the period's start forward in a config file. Main fixes a yyyy-MM-dd date culture,
 * computes a default period and reads every setting from cv_raport.config beside the executable
 * into static fields, which all later methods read. In MANUAL mode it asks for confirmation; in
 * AUTO mode it runs gen_RAP directly. gen_RAP checks the period, then gen_info clears the temp
 * folder, tests the connection, stores the connection string in cs and joins the output of rap_sp,
 * rap_kas or rap_man per report code. send_mail then sends the result and can attach files from
 * the temp folder.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Configuration;
using System.Globalization;
using System.Threading;
using System.Net.Mail;
using System.Net;
using System.Data;
using MySql.Data.MySqlClient;
using System.Data.Common;
using System.Text;

namespace cv_raport
{
    class Program
    {
        static string ver = "1.22";
        /// <summary>
        /// Folder that gen_info empties before a run, that rap_man writes its CSV into, and that
        /// send_mail scans for attachments.
        /// </summary>
        static string pth_temp = @"c:\obvavan\temp";
        static string name_host = "nazwa_serwera";
        static string name_baza = "nazwa_bazy";
        static string name_user = "user";
        static string name_pass = "pass";
        static string name_port = "3306";
        /// <summary>
        /// Sender address; when nad_serv is empty, the text after its '@' is used as the SMTP host
        /// and the address itself as the login.
        /// </summary>
        static string nad_adr = "info@sender.example";
        static string nad_serv = "sender.example";
        static string nad_user = @"info@sender.example";
        static string nad_pass = "smtp_password";
        static string nad_port = "587";
        /// <summary>
        /// SSL is enabled only when this is exactly "TAK"; the comparison is case-sensitive.
        /// </summary>
        static string nad_SSL = "TAK";
        /// <summary>
        /// odb_adr0 goes to To; odb_adr1 to odb_adr3 are added as CC only when non-empty.
        /// </summary>
        static string odb_adr0 = "reports@recipient.example";
        static string odb_adr1 = "";
        static string odb_adr2 = "";
        static string odb_adr3 = "";
        static string dzien_raportu = "0";
        /// <summary>
        /// Period bounds kept as strings in the thread's short date pattern and parsed again with
        /// Convert.ToDateTime wherever they are needed.
        /// </summary>
        static string data_start = "";
        static string data_stop = "";
        /// <summary>
        /// Comma-separated report codes that gen_info dispatches on; a value of exactly "MAN" also
        /// changes how gen_info and send_mail treat the temp folder and the mail.
        /// </summary>
        static string rap_lista = "SPMGZ,RK";
        /// <summary>
        /// Dealer code written at the start of every CSV row and used as the prefix of the stock
        /// file name and of the MAN mail subject.
        /// </summary>
        static string deal_num = "PL1234";
        /// <summary>
        /// "999999" works as a sentinel: rap_man then applies no supplier filter, and Main does not
        /// print the supplier line.
        /// </summary>
        static string num_dst = "999999";

        /// <summary>
        /// Set to "AUTO" only from the command line; in MANUAL mode the program waits for key
        /// presses at several points.
        /// </summary>
        static string tryb = "MANUAL";
 
        /// <summary>
        /// Connection string built in gen_info; rap_sp and rap_kas read it, so they only work after
        /// gen_info has set it.
        /// </summary>
        static string cs = "";

        static void Main(string[] args)
        {
            // Cloning the culture and replacing its date patterns makes every ToShortDateString,
            // DateTime.ToString() and Convert.ToDateTime in the program use yyyy-MM-dd. Number
            // formats keep the machine's culture.
            CultureInfo ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            ci.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
            ci.DateTimeFormat.LongDatePattern = "yyyy-MM-dd HH:mm:ss";
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;

            // The default period runs from seven days ago through yesterday. Later, data_start is
            // replaced by the config value when one exists, but data_stop is never read from the
            // config.
            DateTime dt = DateTime.Now.Date;
            dt = dt.AddDays(-7);
            data_start = dt.ToShortDateString();
            dt = DateTime.Now.Date;
            dt = dt.AddDays(-1);
            data_stop = dt.ToShortDateString();

            // From 22:00 on, the current day counts as finished, so the period then ends today.
            dt = DateTime.Now;
            // Example: a run at 23:10 reports through today, while a run at 21:59 reports through
            // yesterday.
            if (dt.Hour >= 22)
            {
                dt = DateTime.Now.Date;
                data_stop = dt.ToShortDateString();
            }

            Console.Clear();
            Console.Write("CV_RAPORT v." + ver + " ");

            tryb = "MANUAL";
            // Only exactly one argument equal to AUTO, in any letter case, selects AUTO; no
            // arguments or extra arguments give MANUAL.
            if (args.Length == 1 && args[0].ToUpper()=="AUTO")
            {
                tryb = "AUTO";
            }
            Console.WriteLine("- tryb pracy: " + tryb);
            Console.WriteLine();


            // The config path is resolved from the assembly's folder rather than the current
            // directory, so runs started from another working folder read the same file.
            string exeConfigPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "cv_raport.config");
            Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = exeConfigPath }, ConfigurationUserLevel.None);

            // zapisz records whether any key was missing. In each block below, a missing key makes
            // the read throw, and the catch adds that key with the field's current default.
            bool zapisz = false;
            try
            { pth_temp = cfg.AppSettings.Settings["pth_temp"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("pth_temp", pth_temp);
                zapisz = true;
            }
            try
            { name_host = cfg.AppSettings.Settings["name_host"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("name_host", name_host);
                zapisz = true;
            }
            try
            { name_baza = cfg.AppSettings.Settings["name_baza"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("name_baza", name_baza);
                zapisz = true;
            }
            try
            { name_user = cfg.AppSettings.Settings["name_user"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("name_user", name_user);
                zapisz = true;
            }
            try
            { name_pass = cfg.AppSettings.Settings["name_pass"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("name_pass", name_pass);
                zapisz = true;
            }
            try
            { name_port = cfg.AppSettings.Settings["name_port"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("name_port", name_port);
                zapisz = true;
            }
            try
            { nad_adr = cfg.AppSettings.Settings["nad_adr"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("nad_adr", nad_adr);
                zapisz = true;
            }
            try
            { nad_serv = cfg.AppSettings.Settings["nad_serv"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("nad_serv", nad_serv);
                zapisz = true;
            }
            try
            { nad_user = cfg.AppSettings.Settings["nad_user"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("nad_user", nad_user);
                zapisz = true;
            }
            try
            { nad_pass = cfg.AppSettings.Settings["nad_pass"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("nad_pass", nad_pass);
                zapisz = true;
            }
            try
            { nad_port = cfg.AppSettings.Settings["nad_port"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("nad_port", nad_port);
                zapisz = true;
            }
            try
            { nad_SSL = cfg.AppSettings.Settings["nad_SSL"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("nad_SSL", nad_SSL);
                zapisz = true;
            }

            try
            { odb_adr0 = cfg.AppSettings.Settings["odb_adr0"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("odb_adr0", odb_adr0);
                zapisz = true;
            }
            try
            { odb_adr1 = cfg.AppSettings.Settings["odb_adr1"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("odb_adr1", odb_adr1);
                zapisz = true;
            }
            try
            { odb_adr2 = cfg.AppSettings.Settings["odb_adr2"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("odb_adr2", odb_adr2);
                zapisz = true;
            }
            try
            { odb_adr3 = cfg.AppSettings.Settings["odb_adr3"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("odb_adr3", odb_adr3);
                zapisz = true;
            }

            // A stored data_start overrides the computed week-ago default. This is how periods
            // chain from run to run, because gen_RAP writes the next start here after each
            // successful send.
            try
            { data_start = cfg.AppSettings.Settings["data_start"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("data_start", data_start);
                zapisz = true;
            }

            try
            { rap_lista = cfg.AppSettings.Settings["rap_lista"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("rap_lista", rap_lista);
                zapisz = true;
            }

            try
            { deal_num = cfg.AppSettings.Settings["deal_num"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("deal_num", deal_num);
                zapisz = true;
            }

            try
            { num_dst = cfg.AppSettings.Settings["num_dst"].Value.ToString().Trim(); }
            catch
            {
                cfg.AppSettings.Settings.Add("num_dst", num_dst);
                zapisz = true;
            }

            // The file is written only when a key was added, so the first run produces a config
            // containing every setting with its default value.
            if (zapisz) { cfg.Save(ConfigurationSaveMode.Full); }

            Console.WriteLine("Nazwa serwera: " + name_host);
            Console.WriteLine("Nazwa bazy: " + name_baza);
            Console.WriteLine("Login użytkownika: " + name_user);
            Console.WriteLine("Port: " + name_port);
            Console.WriteLine("Folder plików tymczasowych: " + pth_temp);

            Console.WriteLine("Adres nadawcy: " + nad_adr);
            Console.WriteLine("Serwer SMTP: " + nad_serv);
            Console.WriteLine("Użytkownik: " + nad_user);
            Console.WriteLine("Hasło: ***********");
            Console.WriteLine("Numer portu: " + nad_port);
            Console.WriteLine("SSL: " + nad_SSL);
            Console.WriteLine("Odbiorca podstawowy: " + odb_adr0);
            Console.WriteLine("Odbiorca dodatkowy nr 1: " + odb_adr1);
            Console.WriteLine("Odbiorca dodatkowy nr 2: " + odb_adr2);
            Console.WriteLine("Odbiorca dodatkowy nr 3: " + odb_adr3);
            Console.WriteLine("Lista raportów: " + rap_lista);
            Console.WriteLine("Kod dealera: " + deal_num);
            if (num_dst != "999999")
            {
                Console.WriteLine("Dostawca nr: " + num_dst);
            }

            Console.WriteLine();

            // An unparseable date prints as DateTime.MaxValue here instead of stopping the
            // program; gen_RAP makes the real decision.
            DateTime dts = DateTime.MaxValue;
            try { dts = Convert.ToDateTime(data_start); } catch { }
            DateTime dtd = DateTime.MaxValue;
            try { dtd = Convert.ToDateTime(data_stop); } catch { }
            Console.Write("Transfer od dnia: " + dts.ToShortDateString() + " do dnia: " + dtd.ToShortDateString());

            // Empty entries are dropped, so an empty setting gives no codes. Codes that are
            // not recognised are skipped silently in gen_info.
            string[] ss = rap_lista.Split(',', StringSplitOptions.RemoveEmptyEntries);
            List<string> raps = new List<string>(ss.Length);
            raps.AddRange(ss);

            // An empty or comma-only list ends the program before anything is generated or sent.
            if (raps.Count == 0)
            {
                Console.WriteLine("\n\nNie zadeklarowałeś listy raportów, wciśnij ENTER...");
                Console.ReadKey();
                return;
            }

            // Failure to create the folder is ignored here; gen_info tries again and gives up with
            // a message if the folder still does not exist.
            if (!Directory.Exists(pth_temp))
            {
                try { Directory.CreateDirectory(pth_temp); }
                catch { }
            }

            // In MANUAL mode only 'T' or 't' starts generation; any other key ends the program
            // without a message.
            if (tryb == "MANUAL")
            {
                Console.Write(" - wygenerować raport? (T/N): ");
                ConsoleKeyInfo cki = Console.ReadKey();
                if (cki.KeyChar == 'T' || cki.KeyChar == 't')
                {
                    Console.WriteLine("\n\nc z e k a j...");
                    gen_RAP(raps);
                    Console.WriteLine("\n\nGotowe, wciśnij ENTER...");
                    Console.ReadKey();
                }
            }
            else
            {
                gen_RAP(raps);
            }

            
        }

        /// <summary>
        /// Runs one report-and-send cycle. Only a successful send writes the day after data_stop
        /// back to the config as the new data_start.
        /// </summary>
        static void gen_RAP(List<string> raps)
        {
            // The fallbacks differ on purpose. An unparseable start gives MaxValue, which is later
            // than the stop fallback of MaxValue minus one day, so a bad start always fails the
            // check below.
            DateTime dts = DateTime.MaxValue;
            try { dts = Convert.ToDateTime(data_start); } catch { }
            DateTime dtd = DateTime.MaxValue.AddDays(-1);
            try { dtd = Convert.ToDateTime(data_stop); } catch { }

            // Example: a successful run sets the next start to today. Running again the same day
            // before 22:00 gives a stop of yesterday, which is earlier than the start, so nothing
            // is sent. After 22:00 the stop equals the start and the run proceeds.
            if (dtd < dts)
            {
                Console.WriteLine("Za okres: " + dts.ToShortDateString() + " do: " + dtd.ToShortDateString() + " nie da się wysłać raportu...");
                if (tryb == "MANUAL") { Console.ReadKey(); }
                return;
            }

            string tx = gen_info(raps);

            // An empty text means the temp folder or the database could not be used, or no code in
            // the list was recognised; nothing is sent and data_start stays as it was.
            if (tx.Length > 0)
            {
                Console.WriteLine();
                Console.WriteLine("Wysyłam..." + Environment.NewLine);
                Console.WriteLine();

                // The config is opened again here because the instance used in Main was local to
                // that method.
                if (send_mail(tx))
                {
                    string exeConfigPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "cv_raport.config");
                    Configuration cfg = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = exeConfigPath }, ConfigurationUserLevel.None);

                    // Removing and then adding the key replaces its value.
                    cfg.AppSettings.Settings.Remove("data_start");
                    // The next period starts on the day after the stop day, because the stop day
                    // was already reported in full.
                    DateTime dt = dtd.Date;
                    dt = dt.AddDays(1);
                    cfg.AppSettings.Settings.Add("data_start", dt.ToShortDateString());                    
                    // For example, if data_stop was yesterday, the saved start is today, so the
                    // next run begins where this one ended without repeating a day.
                    cfg.Save();
                }
            }
        }

        /// <summary>
        /// Returns the concatenated text of all requested reports, or an empty string when the temp
        /// folder or the database cannot be used. An empty result means nothing is mailed.
        /// </summary>
        static string gen_info(List<string> raps)
        {
            string tx = "";

            // The folder is checked and emptied only when the list is not exactly "MAN". A list
            // such as "MAN,RK" still clears the folder.
            if (rap_lista != "MAN")
            {
                Console.WriteLine();
                Console.WriteLine();
                Console.WriteLine("Opróżniam folder: " + pth_temp);

                if (!Directory.Exists(pth_temp))
                {
                    try { Directory.CreateDirectory(pth_temp); }
                    catch { }
                }
                if (!Directory.Exists(pth_temp))
                {
                    Console.WriteLine("Folder: " + pth_temp + " nie istnieje i nie mogę go założyć - nie mogę więc wygenerować raportów");
                    return "";
                }
   
                // Every file is deleted so that send_mail's attachment scan sees only files
                // produced by this run.
                foreach(string fln in Directory.GetFiles(pth_temp))
                {
                    File.Delete(fln);
                }
            }

            // Stored in the static field so that rap_sp and rap_kas can open their own connections
            // with it later.
            cs = "Server = '" + name_host + "'; Port = " + name_port + "; Database = '" + name_baza + "'; Uid = '" + name_user + "'; Pwd = '" + name_pass + "';";
            MySqlConnection cnn = new MySqlConnection(cs);
            // This connection only tests that the database is reachable and is closed straight
            // away; each report opens its own connection.
            try { cnn.Open(); }
            catch { }
            if (cnn.State != ConnectionState.Open)
            {
                Console.WriteLine("Nie mogę połączyć się z bazą: " + name_baza + " - nie mogę więc wygenerować raportów");
                return "";
            }
            cnn.Close();

            // Both bounds are widened by one day because the queries use strict > and <. Example:
            // start day D and stop day D+6 become data > D-1 and data < D+7, which matches the
            // date values D through D+6.
            DateTime dod = DateTime.MaxValue;
            try { dod = Convert.ToDateTime(data_start); } catch { }
            dod = dod.AddDays(-1);
            DateTime ddo = DateTime.MaxValue;
            try { ddo = Convert.ToDateTime(data_stop); } catch { }
            ddo = ddo.AddDays(1);
            
            // Codes are matched exactly and case-sensitively, and Split does not trim, so " RK"
            // written after a comma and a space is not recognised. Codes run in list order, and a
            // repeated code produces its report twice.
            for (int ii = 0; ii < raps.Count; ii++)
            {
                switch (raps[ii])
                {
                    case "SPMGZS":
                        tx += rap_sp("MGZ", dod, ddo, "SHORT") + Environment.NewLine;
                        break;
                    case "SPMGZ":
                    case "SPMGZL":
                        tx += rap_sp("MGZ", dod, ddo, "LONG") + Environment.NewLine;
                        break;
                    case "RKS":
                        tx += rap_kas(dod, ddo, "SHORT") + Environment.NewLine;
                        break;
                    case "RK":
                    case "RKL":
                        tx += rap_kas(dod, ddo, "LONG") + Environment.NewLine;
                        break;
                    case "MAN":
                        tx += rap_man() + Environment.NewLine;
                        break;
                }
            }
            return tx;
        }

      

        /// <summary>
        /// Lists sales invoices of type 'S' in the period, grouped by the employee who registered
        /// them, with a gross and net PLN subtotal for each employee and a grand total at the end.
        /// </summary>
        static string rap_sp(string sys, DateTime dod, DateTime ddo, string zakr)
        {
            MySqlConnection cnn = new MySqlConnection(cs);
            string sql = "SELECT tf.*, ";
            sql += "CONCAT(tk.nazwa_1,' ',tk.nazwa_2,' ',tk.nazwa_3,' ',tk.nazwa_4) AS ktr_opis, ";
            sql += "CONCAT(tp.imie,' ',tp.nazwisko) AS prac_opis ";
            sql += "FROM MGZ_FAKTURY tf ";
            sql += "LEFT JOIN CV_ODB tk ON tk.kod=tf.nabywca ";
            sql += "LEFT JOIN CV_PRA tp ON tp.kod=tf.prac_rej ";
            // Ordering by prac_rej keeps each employee's rows together, which the group-change
            // loop below depends on.
            sql += "WHERE tf.data>@dod AND tf.data<@ddo AND typ_fakt='S' ";
            sql += "ORDER BY tf.prac_rej, tf.rodzaj ";
            DataTable dtb = new DataTable();

            try { cnn.Open(); }
            catch { }
            // If the connection fails, the table stays empty and the report contains only its
            // header and zero totals.
            if (cnn.State == ConnectionState.Open)
            {
                MySqlDataAdapter adp = new MySqlDataAdapter(sql, cnn);
                // Dates are sent as yyyy-MM-dd strings produced through the culture set in Main.
                adp.SelectCommand.Parameters.AddWithValue("@dod", dod.ToShortDateString());
                adp.SelectCommand.Parameters.AddWithValue("@ddo", ddo.ToShortDateString());
                adp.Fill(dtb);
                adp.Dispose();
            }
            cnn.Close();

            string tx="SPRZEDAŻ MGZ"+Environment.NewLine+Environment.NewLine;

            decimal su_pln = 0;
            decimal su_pln_net = 0;
            decimal szu_pln = 0;
            decimal szu_pln_net = 0;

            Int32 buf_prac = -1;
            string buf_opis = "";
            for (Int32 i = 0; i < dtb.Rows.Count; i++)
            {
                DataRow dr = dtb.Rows[i];

                Int32 prac_rej = Convert.ToInt32(dr["prac_rej"]);
                string prac_opis = dr["prac_opis"].ToString();
                // Group change: when the employee differs from the previous row, the previous
                // group's subtotal is written (not before the first row, thanks to the -1 start
                // value) and the subtotals are reset.
                if (prac_rej != buf_prac)
                {
                    if (buf_prac != -1)
                    {
                        tx += "[" + buf_prac.ToString() + "] - " + buf_opis + " RAZEM (PLN): Brutto: " + szu_pln.ToString("#0.00")+"; Netto: "+szu_pln_net.ToString("#0.00");
                        tx += Environment.NewLine+Environment.NewLine;
                    }

                    buf_prac = prac_rej;
                    buf_opis = prac_opis;
                    szu_pln_net = 0;
                    szu_pln = 0;
                    tx += "[" + buf_prac.ToString() + "] - " + buf_opis + Environment.NewLine;
                }

                DateTime time_rej = Convert.ToDateTime(dr["time_rej"]);
                string rodzaj = dr["rodzaj"].ToString();
                Int32 faktura = Convert.ToInt32(dr["faktura"]);
                Int32 rok = Convert.ToInt32(dr["rok"]);
                string opis = dr["opis"].ToString();
                string opis_dod = dr["opis_dod"].ToString();
                string dokument_k = dr["dokument_k"].ToString();
                string waluta = dr["waluta"].ToString();
                decimal wartosc = Convert.ToDecimal(dr["wartosc"]);
                decimal wartosc_pln = Convert.ToDecimal(dr["wartosc_pln"]);
                decimal vat_pln = Convert.ToDecimal(dr["vat_pln"]);

                szu_pln += wartosc_pln;
                su_pln += wartosc_pln;
                // Net is gross minus VAT; for example, wartosc_pln 123.00 with vat_pln 23.00 adds
                // 100.00 to both net totals.
                szu_pln_net += (wartosc_pln - vat_pln);
                su_pln_net += (wartosc_pln - vat_pln);

                // Each row shows the registration time, then a label padded or cut to 25
                // characters, then the amount in its own currency right-aligned in 20 characters,
                // then dokument_k. Example: rodzaj "FV", faktura 42 and rok 24 with empty
                // descriptions give the label "FV 000042/24".
                tx += time_rej.ToString() + " " + ms(rodzaj + " " + faktura.ToString("000000") + "/" + rok.ToString("00") + (opis.Length>0?"/"+opis:"") + (opis_dod.Length>0?"/"+opis_dod:""),25,"L");
                tx += ms(wartosc.ToString("#0.00") + " " + waluta, 20, "R")+"   "+dokument_k + Environment.NewLine;

            }
            // The last group's subtotal is written here, because no later row triggers it.
            if (buf_prac != -1)
            {
                tx += "[" + buf_prac.ToString() + "] - " + buf_opis + " RAZEM (PLN): Brutto: " + szu_pln.ToString("#0.00") + "; Netto: " + szu_pln_net.ToString("#0.00");
                tx += Environment.NewLine + Environment.NewLine;
            }

            tx += "Wszyscy pracownicy RAZEM (PLN): Brutto: " + su_pln.ToString("#0.00") + "; Netto: " + su_pln_net.ToString("#0.00");
            tx += Environment.NewLine + Environment.NewLine;
            tx += "-------------------------------------------------------";
            tx += Environment.NewLine + Environment.NewLine;

            return tx;
        }

        /// <summary>
        /// Lists cash ('G') and terminal ('T') operations in the period, grouped by employee. Each
        /// employee gets a cash and a card subtotal in PLN, and grand totals follow at the end.
        /// </summary>
        static string rap_kas(DateTime dod, DateTime ddo, string zakr)
        {
            MySqlConnection cnn = new MySqlConnection(cs);
            string sql = "SELECT tk.*, ";
            sql += "CONCAT(tp.imie,' ',tp.nazwisko) AS prac_opis ";
            sql += "FROM KAS_OP tk ";
            sql += "LEFT JOIN CV_PRA tp ON tp.kod=tk.prac_rej ";
            sql += "WHERE tk.data>@dod AND tk.data<@ddo AND (tk.forma='G' OR tk.forma='T') ";
            // Ordering by prac_rej first is what the group-change loop needs; within an employee,
            // rows are ordered by currency and then by form.
            sql += "ORDER BY tk.prac_rej, tk.waluta, tk.forma ";
            DataTable dtb = new DataTable();

            try { cnn.Open(); }
            catch { }
            if (cnn.State == ConnectionState.Open)
            {
                MySqlDataAdapter adp = new MySqlDataAdapter(sql, cnn);
                adp.SelectCommand.Parameters.AddWithValue("@dod", dod.ToShortDateString());
                adp.SelectCommand.Parameters.AddWithValue("@ddo", ddo.ToShortDateString());
                adp.Fill(dtb);
                adp.Dispose();
            }
            cnn.Close();

            string tx = "RAPORT KASOWY"+Environment.NewLine+Environment.NewLine;

            decimal su_pln_g = 0;
            decimal su_pln_t = 0;
            decimal szu_pln_g = 0;
            decimal szu_pln_t = 0;

            Int32 buf_prac = -1;
            string buf_opis = "";
            for (Int32 i = 0; i < dtb.Rows.Count; i++)
            {
                DataRow dr = dtb.Rows[i];

                Int32 prac_rej = Convert.ToInt32(dr["prac_rej"]);
                string prac_opis = dr["prac_opis"].ToString();
                if (prac_rej != buf_prac)
                {
                    if (buf_prac != -1)
                    {
                        tx += "RAZEM (PLN) [" + buf_prac.ToString() + "] - " + buf_opis + " " + Environment.NewLine;
                        tx += "Gotówka: " + szu_pln_g.ToString("#0.00") + Environment.NewLine;
                        tx += "Karty: " + szu_pln_t.ToString("#0.00") + Environment.NewLine + Environment.NewLine;
                    }

                    buf_prac = prac_rej;
                    buf_opis = prac_opis;
                    szu_pln_g = 0;
                    szu_pln_t = 0;
                    tx += "[" + buf_prac.ToString() + "] - " + buf_opis + Environment.NewLine;
                }

                DateTime time_rej = Convert.ToDateTime(dr["time_rej"]);
                string forma = dr["forma"].ToString();
                Int32 numer = Convert.ToInt32(dr["numer"]);
                string opis = dr["opis"].ToString();
                string symbol = dr["symbol"].ToString();
                string dokument = dr["dokument"].ToString();
                string waluta = dr["waluta"].ToString();
                decimal kwota_WN = Convert.ToDecimal(dr["kwota_WN"]);
                decimal kwota_MA = Convert.ToDecimal(dr["kwota_MA"]);
                decimal kwota_pln_WN = Convert.ToDecimal(dr["kwota_pln_WN"]);
                decimal kwota_pln_MA = Convert.ToDecimal(dr["kwota_pln_MA"]);

                // Any form other than "G" is counted as card; the query returns only 'G' and 'T'.
                if (forma == "G")
                {
                    // The PLN movement is WN minus MA; for example, WN 200.00 and MA 50.00 add
                    // 150.00, while a row with only MA lowers the total.
                    szu_pln_g += (kwota_pln_WN - kwota_pln_MA);
                    su_pln_g += (kwota_pln_WN - kwota_pln_MA);
                }
                else
                {
                    szu_pln_t += (kwota_pln_WN - kwota_pln_MA);
                    su_pln_t += (kwota_pln_WN - kwota_pln_MA);
                }

                // The label is "G" plus a six-digit number for cash, or "T KARTA" for cards,
                // padded to 10 characters. The amount in the original currency follows,
                // right-aligned in 20 characters.
                tx += time_rej.ToString() + " " + ms(forma + " " + (forma == "G" ? numer.ToString("000000") : "KARTA"), 10, "L");
                tx += ms((kwota_WN-kwota_MA).ToString("0.00") + " " + waluta, 20, "R") + "   " + symbol + "/" + dokument + Environment.NewLine;
            }
            // The closing subtotal of the last group is written here, as in rap_sp.
            if (buf_prac != -1)
            {
                tx += "RAZEM (PLN) [" + buf_prac.ToString() + "] - " + buf_opis + " " + Environment.NewLine;
                tx += "Gotówka: " + szu_pln_g.ToString("#0.00") + Environment.NewLine;
                tx += "Karty: " + szu_pln_t.ToString("#0.00") + Environment.NewLine + Environment.NewLine;
            }

            tx += "RAZEM (PLN) Wszyscy pracownicy" + Environment.NewLine;
            tx += "Gotówka: " + su_pln_g.ToString("#0.00") + Environment.NewLine;
            tx += "Karty: " + su_pln_t.ToString("#0.00") + Environment.NewLine + Environment.NewLine;
            tx += "-------------------------------------------------------";
            tx += Environment.NewLine + Environment.NewLine;
            return tx;
        }

        /// <summary>
        /// Writes a semicolon-separated stock list of catalogue items with positive total stock,
        /// optionally for one supplier. The file is saved in the temp folder as
        /// deal_num_ddMMyyyy.csv, and the same text is returned.
        /// </summary>
        static string rap_man()
        {
            Console.WriteLine("Pobieram dane z bazy: " + name_baza);

            // A num_dst that cannot be parsed keeps the sentinel, so no supplier filter is
            // applied.
            Int32 su_dst = 999999;
            try { su_dst = Convert.ToInt32(num_dst); }
            catch { }

            // Builds its own connection string, so this report does not depend on cs.
            MySqlConnection cnn = new MySqlConnection("Server = '" + name_host + "'; Port = " + name_port + "; Database = '" + name_baza + "'; Uid = '" + name_user + "'; Pwd = '" + name_pass + "';"); 
            string sql = "SELECT tk.nazwa, tk.kod_prod, tk.dostawca, ";
            // The subquery sums stock over every warehouse row for the item's index; an item with
            // no warehouse rows gets NULL.
            sql += "(SELECT SUM(stan) FROM MGZ_MAGAZYN WHERE indeks=tk.indeks) AS stan ";
            sql += "FROM MGZ_KATALOG tk ";
            if (su_dst != 999999)
            {
                sql += "WHERE tk.dostawca=@dst ";
            }
            sql += "ORDER BY tk.kod_prod ";

            DataTable dtb = new DataTable();
            try { cnn.Open(); }
            catch { }
            if (cnn.State == ConnectionState.Open)
            {
                MySqlDataAdapter adp = new MySqlDataAdapter(sql, cnn);
                adp.SelectCommand.Parameters.AddWithValue("@dst", su_dst);
                adp.Fill(dtb);
                adp.Dispose();
            }
            cnn.Close();

            Console.WriteLine("Generuję raport");
            string tx = "dealer_code;part_index;part_name;quantity" + Environment.NewLine;
            for (Int32 i = 0; i < dtb.Rows.Count; i++)
            {
                
                DataRow dr = dtb.Rows[i]; 

                // Removes '-', '.' and '"' from the part code and turns ';' into '|' so that no
                // field can break the row layout; for example, "AB-12.3" becomes "AB123".
                string indeks = dr["kod_prod"].ToString().Replace("-","").Replace(".","").Replace("\"","").Replace(";","|");
                string nazwa = dr["nazwa"].ToString().Replace("\"", "").Replace(";", "|");
                decimal stan = 0;
                // A NULL stock fails the conversion and stays 0, so the test below leaves that
                // item out.
                try { stan = Convert.ToDecimal(dr["stan"]); }
                catch { }

                if (stan > 0)
                {
                    // The quantity is printed with the machine culture's decimal separator,
                    // because Main changed only the date patterns.
                    tx += deal_num + ";" + indeks + ";" + nazwa + ";" + stan.ToString() + Environment.NewLine;
                }
            }

            Console.WriteLine("Zapisuję plik");

            // This name matches the one send_mail looks for in MAN mode.
            string fln = deal_num + "_" + pol_dat(DateTime.Now.Date) + ".csv";
            string p_fln = Path.Combine(pth_temp, fln);
            // A write failure is ignored here, but in MAN mode send_mail then finds no file and
            // does not send.
            try { File.WriteAllText(p_fln, tx, System.Text.Encoding.UTF8); }
            catch { }

            Console.WriteLine("Gotowe: " + p_fln);

            return tx;
        }
        
        /// <summary>
        /// Returns true only when SmtpClient.Send did not throw, and in MAN mode only when the stock
        /// file was attached. The caller uses this result to decide whether to advance data_start.
        /// </summary>
        static bool send_mail(string tx)
        {
            Console.WriteLine("Przygotowuję email");

            string nadawca = nad_adr;
            string haslo = nad_pass;
            string odbiorca0 = odb_adr0;
            string odbiorca1 = odb_adr1;
            string odbiorca2 = odb_adr2;
            string odbiorca3 = odb_adr3;
            // The subject and body repeat data_start and data_stop as they are stored, in
            // yyyy-MM-dd form.
            string tema = "Raport CV_SYSTEM za okres: " + data_start + " do: " + data_stop;
            string tresc = "Przesyłam raporty za okres: " + data_start + " do: " + data_stop + Environment.NewLine;

            // In MAN mode the subject is the stock file's base name and the body only announces
            // the file. In all other cases the report text forms the mail body.
            if (rap_lista=="MAN")
            {
                tema = deal_num + "_" + pol_dat(DateTime.Now.Date);
                tresc = "Przesyłam raport stanów " + deal_num + " na dzień: " + DateTime.Now.Date.ToShortDateString();
            }
            else
            {
                tresc += Environment.NewLine + Environment.NewLine;
                tresc += tx + Environment.NewLine;
            }

            // For a sender of the form name@domain the host becomes domain. Without an '@',
            // IndexOf returns -1 and the whole address is used.
            string smtp_dom = nadawca.Substring(nadawca.IndexOf('@') + 1, nadawca.Length - nadawca.IndexOf('@') - 1);
            Int32 smtp_port = 587;
            // If parsing fails, the port stays 587.
            try { smtp_port = Convert.ToInt16(nad_port); }
            catch { }
            string smtp_user = nadawca;

            // A non-empty nad_serv overrides the host, parses the port again and switches the
            // login to nad_user.
            if (nad_serv.Length != 0)
            {
                smtp_dom = nad_serv;
                try { smtp_port = Convert.ToInt32(nad_port); }
                catch { }
                smtp_user = nad_user;
            }

            SmtpClient klient = new SmtpClient(smtp_dom);
            klient.Port = smtp_port;
            // The timeout is in milliseconds, so 100000 allows 100 seconds.
            klient.Timeout = 100000;
            klient.DeliveryMethod = SmtpDeliveryMethod.Network;
            klient.UseDefaultCredentials = false;
            klient.Credentials = new NetworkCredential(smtp_user, haslo);
            klient.EnableSsl = (nad_SSL=="TAK");

            MailMessage wiadomosc = new MailMessage();
            wiadomosc.To.Add(odbiorca0);
            if (odbiorca1.Length != 0)
            {
                wiadomosc.CC.Add(odbiorca1);
            }
            if (odbiorca2.Length != 0)
            {
                wiadomosc.CC.Add(odbiorca2);
            }
            if (odbiorca3.Length != 0)
            {
                wiadomosc.CC.Add(odbiorca3);
            }

            wiadomosc.From = new MailAddress(nadawca);
            wiadomosc.Subject = tema;
            wiadomosc.Body = tresc;

            Console.WriteLine("Podłączam załączniki");

            
            // The file path is matched case-sensitively. In MAN mode, files containing today's
            // stock-file name are attached. In any mode, files whose path contains "CV" are
            // attached; continue stops a stock file that also matches "CV" from being attached
            // twice.
            foreach (string fln in Directory.GetFiles(pth_temp))
            {
                if (rap_lista=="MAN")
                {
                    if (fln.Contains(deal_num + "_" + pol_dat(DateTime.Now.Date)))
                    {
                        Attachment att = new Attachment(fln);
                        wiadomosc.Attachments.Add(att);
                        continue;
                    }
                }

                if (fln.Contains("CV"))
                {
                    Attachment att = new Attachment(fln);
                    wiadomosc.Attachments.Add(att);
                }
            }

            // In MAN mode the mail only announces the stock file, so it is not sent without it.
            if (rap_lista == "MAN" && wiadomosc.Attachments.Count == 0)
            {
                Console.WriteLine("Brak pliku: " + tema + ".csv - mail nie został wysłany...");
                return false;
            }

            Console.WriteLine("Wysyłam email");

            try
            {
                // A failed send returns false, so gen_RAP does not advance data_start and the same
                // period is sent again on the next run.
                klient.Send(wiadomosc);
                Console.WriteLine("Mail został wysłany...");
                return true;
            }
            catch
            {
                Console.WriteLine("Mail nie został wysłany...");
                return false;
            }
        }
          

        /// <summary>
        /// Gives eight digits, day first then month then year, with no separators, for the stock
        /// file name and the MAN subject.
        /// </summary>
        static string pol_dat(DateTime dt)
        {
            return dt.ToString("ddMMyyyy");
        }

        /// <summary>
        /// Returns exactly dl characters, after turning line breaks into spaces. "L" left-aligns
        /// and cuts the end; "R" right-aligns and keeps only the last dl characters. Example:
        /// ms("12.50 PLN", 20, "R") gives 11 spaces followed by the 9 characters of text.
        /// </summary>
        static string ms(string inp, Int32 dl, string lr)
        {
            inp = inp.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
            string space = new string(' ', dl);
            string buf = (inp + space).Substring(0, dl);
            if (lr == "R") { buf = Right(space + inp, dl); }
            return buf;
        }

        /// <summary>
        /// Returns the last numberCharacters characters; from ms the input is always at least that
        /// long, because it is prefixed with dl spaces.
        /// </summary>
        static string Right(string original, int numberCharacters)
        {
            return original.Substring(original.Length - numberCharacters);
        }
    }
}
