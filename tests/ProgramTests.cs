/*
 * End-to-end tests that run the built program against a real database and mail server and check
 * the config file it saves, what it prints, and the mails it sends. Each test calls Start to empty
 * the tables and the mail folder, then writes a config and seeds rows with Sql. It then calls Run
 * one or more times and inspects ReadConfig and Mails. The fact that data_start only advances
 * after a successful send is checked by changing the config between several runs of one test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static cv_raport.Tests.Runner;

namespace cv_raport.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Settings_missing_keys_get_their_defaults_and_an_empty_report_list_stops()
        {
            Start("settings");
            // With no config file, the program must create one. Every key in the expected
            // dictionary comes from the program's defaults, and data_start defaults to seven days
            // before today.
            File.Delete(ConfigPath);

            string output = Run();

            Assert.Equal(new Dictionary<string, string>
            {
                ["pth_temp"] = @"c:\obvavan\temp", ["name_host"] = "nazwa_serwera", ["name_baza"] = "nazwa_bazy",
                ["name_user"] = "user", ["name_pass"] = "pass", ["name_port"] = "3306", ["nad_adr"] = "info@sender.example",
                ["nad_serv"] = "sender.example", ["nad_user"] = "info@sender.example", ["nad_pass"] = "smtp_password",
                ["nad_port"] = "587", ["nad_SSL"] = "TAK", ["odb_adr0"] = "reports@recipient.example", ["odb_adr1"] = "",
                ["odb_adr2"] = "", ["odb_adr3"] = "", ["data_start"] = Day(DateTime.Today.AddDays(-7)),
                ["rap_lista"] = "SPMGZ,RK", ["deal_num"] = "PL1234", ["num_dst"] = "999999",
            }, ReadConfig());
            Assert.Contains("Nazwa serwera: nazwa_serwera\n", output);
            Assert.Contains("Lista raportów: SPMGZ,RK\n", output);
            // The console summary shows the connection settings but must not echo the SMTP
            // password.
            Assert.DoesNotContain("smtp_password", output);

            var cfg = Start("settings");
            cfg["rap_lista"] = "";
            WriteConfig(cfg);

            output = Run();

            var saved = ReadConfig();
            // Only nine keys were written here: the eight from Start plus rap_lista. A count of 20
            // shows the missing keys were filled with defaults, while the given values stay as
            // written.
            Assert.Equal(20, saved.Count);
            Assert.Equal("127.0.0.1", saved["name_host"]);
            Assert.Equal("", saved["rap_lista"]);
            Assert.Equal("reports@recipient.example", saved["odb_adr0"]);
            Assert.Contains("Nie zadeklarowałeś listy raportów", output);
            // An empty report list ends the run before any mail is sent.
            Assert.Empty(Mails());
        }

        [Fact]
        public void Sales_report_groups_invoices_of_type_S_in_the_period_per_employee()
        {
            var cfg = Start("sales");
            cfg["rap_lista"] = "SPMGZ";
            // The period runs from Stop-3 to Stop inclusive, so the rows at Stop-4 (16) and Stop+1
            // (17) fall outside it. Row 15 is inside the period but has type K, so only type S
            // counts.
            cfg["data_start"] = Day(Stop.AddDays(-3));
            WriteConfig(cfg);
            Sql("INSERT INTO CV_PRA VALUES (1, 'Anna', 'Nowak'), (2, 'Jan', 'Kowalski')");
            string row = "INSERT INTO MGZ_FAKTURY VALUES (@p0, NOW(), @p1, @p2, 0, 'FV', @p3, 26, 'A', '', 'K/1', @p4, @p5, @p6, @p7)";
            // Columns p5..p7 hold the amount in the invoice currency, the gross in PLN and the VAT
            // in PLN. Invoice 12 therefore prints 25.00 EUR but adds 123 PLN to the totals.
            Sql(row, Stop.AddDays(-3), "S", 1, 12, "EUR", 25, 123, 23);
            Sql(row, Stop, "S", 1, 13, "PLN", 246, 246, 46);
            Sql(row, Stop.AddDays(-1), "S", 2, 14, "PLN", 61.5, 61.5, 11.5);
            Sql(row, Stop.AddDays(-1), "K", 2, 15, "PLN", 1000, 1000, 0);
            Sql(row, Stop.AddDays(-4), "S", 1, 16, "PLN", 5000, 5000, 0);
            Sql(row, Stop.AddDays(1), "S", 2, 17, "PLN", 7000, 7000, 0);

            Run();

            string body = Assert.Single(Mails()).TextBody;
            Assert.Contains("[1] - Anna Nowak\n", body);
            Assert.Contains(" FV 000012/26/A" + new string(' ', 22) + "25.00 EUR   K/1\n", body);
            Assert.Contains(" FV 000013/26/A ", body);
            // Anna's gross is 123+246=369, and her net is 369 minus VAT (23+46), which gives 300.
            // Jan's is 61.5-11.5=50. The grand totals are 430.50 and 350.00.
            Assert.Contains("[1] - Anna Nowak RAZEM (PLN): Brutto: 369.00; Netto: 300.00\n", body);
            Assert.Contains("[2] - Jan Kowalski\n", body);
            Assert.Contains("[2] - Jan Kowalski RAZEM (PLN): Brutto: 61.50; Netto: 50.00\n", body);
            Assert.Contains("Wszyscy pracownicy RAZEM (PLN): Brutto: 430.50; Netto: 350.00\n", body);
            Assert.DoesNotContain("000015", body);
            Assert.DoesNotContain("000016", body);
            Assert.DoesNotContain("000017", body);
        }

        [Fact]
        public void Cash_report_sums_cash_and_card_per_employee()
        {
            var cfg = Start("cash");
            cfg["rap_lista"] = "RK";
            cfg["data_start"] = Day(Stop);
            WriteConfig(cfg);
            Sql("INSERT INTO CV_PRA VALUES (1, 'Anna', 'Nowak'), (2, 'Jan', 'Kowalski')");
            string row = "INSERT INTO KAS_OP VALUES (@p0, NOW(), @p1, @p2, @p3, '', 'KP', 'D/1', 'PLN', @p4, @p5, @p4, @p5)";
            // The amount shown is p4 minus p5, so row 7 (0, 30) prints -30.00. Type G counts as
            // cash and type T as card, and type T rows print KARTA instead of a number.
            Sql(row, Stop, "G", 1, 5, 100, 0);
            Sql(row, Stop, "T", 1, 6, 40, 0);
            Sql(row, Stop, "G", 2, 7, 0, 30);
            Sql(row, Stop, "T", 2, 8, 25, 5);
            Sql(row, Stop, "P", 2, 9, 999, 0);

            Run();

            string body = Assert.Single(Mails()).TextBody;
            Assert.Contains(" G 000005            100.00 PLN   KP/D/1\n", body);
            Assert.Contains(" T KARTA              40.00 PLN   KP/D/1\n", body);
            Assert.Contains(" G 000007            -30.00 PLN", body);
            Assert.Contains("RAZEM (PLN) [1] - Anna Nowak \nGotówka: 100.00\nKarty: 40.00\n", body);
            // Jan's card total is 25-5=20. The grand totals are cash 100-30=70 and card 40+20=60.
            Assert.Contains("RAZEM (PLN) [2] - Jan Kowalski \nGotówka: -30.00\nKarty: 20.00\n", body);
            Assert.Contains("RAZEM (PLN) Wszyscy pracownicy\nGotówka: 70.00\nKarty: 60.00\n", body);
            // Operations of type P are left out entirely.
            Assert.DoesNotContain("999", body);
        }

        [Fact]
        public void Stock_file_lists_items_with_positive_stock_and_is_mailed_as_attachment()
        {
            var cfg = Start("stock");
            cfg["rap_lista"] = "MAN";
            cfg["deal_num"] = "PL77";
            WriteConfig(cfg);
            Sql("INSERT INTO MGZ_KATALOG VALUES (1, 'AB-1.2\"3;4', 'Filtr \"oleju\"; duży', 10), (2, 'BRAK', 'Bez stanu', 10), " +
                "(3, 'ZERO', 'Zero', 10), (4, 'X9', 'Pasek', 20)");
            // Stock is summed per item: item 1 has 2+3=5, item 3 has 1-1=0, and item 2 has no
            // rows. Only totals above zero are listed, which leaves items 1 and 4.
            Sql("INSERT INTO MGZ_MAGAZYN VALUES (1, 2), (1, 3), (3, 1), (3, -1), (4, 4)");
            string name = "PL77_" + DateTime.Today.ToString("ddMMyyyy");
            string file = Path.Combine(cfg["pth_temp"], name + ".csv");

            Run();

            // In the CSV, the index loses '-', '.' and '"', and ';' becomes '|' in both the index
            // and the name. This keeps the separator unambiguous.
            Assert.Equal("dealer_code;part_index;part_name;quantity\nPL77;AB123|4;Filtr oleju| duży;5.00\nPL77;X9;Pasek;4.00\n",
                File.ReadAllText(file));
            var mail = Assert.Single(Mails());
            Assert.Equal(name, mail.Subject);
            Assert.Equal(name + ".csv", ((MimeKit.MimePart)Assert.Single(mail.Attachments)).FileName);

            // num_dst matches the catalogue's fourth column. Setting it to 20 keeps only item 4,
            // which overwrites the same dated file.
            cfg["num_dst"] = "20";
            WriteConfig(cfg);

            Run();

            Assert.Equal("dealer_code;part_index;part_name;quantity\nPL77;X9;Pasek;4.00\n", File.ReadAllText(file));
        }

        [Fact]
        public void Mail_goes_to_the_recipients_and_data_start_moves_on_only_after_a_send()
        {
            var cfg = Start("mail");
            cfg["rap_lista"] = "SPMGZ,RK";
            cfg["data_start"] = Day(Stop.AddDays(-2));
            cfg["odb_adr0"] = "szef@recipient.example";
            cfg["odb_adr1"] = "kasa@recipient.example";
            cfg["odb_adr2"] = "";
            cfg["odb_adr3"] = "biuro@recipient.example";
            WriteConfig(cfg);
            Sql("INSERT INTO CV_PRA VALUES (1, 'Anna', 'Nowak')");
            Sql("INSERT INTO MGZ_FAKTURY VALUES (@p0, NOW(), 'S', 1, 0, 'FV', 12, 26, 'A', '', 'K/1', 'PLN', 123, 123, 23)", Stop);
            Sql("INSERT INTO KAS_OP VALUES (@p0, NOW(), 'G', 1, 5, '', 'KP', 'D/1', 'PLN', 50, 0, 50, 0)", Stop);

            Run();

            var mail = Assert.Single(Mails());
            Assert.Equal("Raport CV_SYSTEM za okres: " + cfg["data_start"] + " do: " + Day(Stop), mail.Subject);
            Assert.Equal("szef@recipient.example", mail.To.Mailboxes.Single().Address);
            // The first address goes to To, and the later non-empty addresses go to Cc in order.
            // The blank odb_adr2 is skipped.
            Assert.Equal(new[] { "kasa@recipient.example", "biuro@recipient.example" }, mail.Cc.Mailboxes.Select(m => m.Address));
            Assert.Contains("[1] - Anna Nowak RAZEM (PLN): Brutto: 123.00; Netto: 100.00", mail.TextBody);
            Assert.Contains("RAZEM (PLN) Wszyscy pracownicy\nGotówka: 50.00\nKarty: 0.00", mail.TextBody);
            // After a successful send, data_start becomes the day after the stop day.
            Assert.Equal(Day(NextStart), ReadConfig()["data_start"]);

            // Binding to port 0 obtains a free port, and stopping the listener leaves nothing on
            // it. The send therefore fails with a refused connection.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            cfg["nad_port"] = ((IPEndPoint)closed.LocalEndpoint).Port.ToString();
            closed.Stop();
            WriteConfig(cfg);

            string output = Run();

            Assert.Contains("Mail nie został wysłany...", output);
            // A failed send must leave data_start where it was, so the next run covers the same
            // period again.
            Assert.Equal(cfg["data_start"], ReadConfig()["data_start"]);

            cfg["nad_port"] = "2525";
            cfg["name_pass"] = "zle";
            WriteConfig(cfg);

            output = Run();

            // A wrong database password also stops the run without moving data_start.
            Assert.Contains("Nie mogę połączyć się z bazą: cv", output);
            Assert.Equal(cfg["data_start"], ReadConfig()["data_start"]);

            cfg["data_start"] = Day(Stop.AddDays(1));
            WriteConfig(cfg);

            // With data_start after the stop day there is no valid period. The Maildir was not
            // cleared, so it still holds only the first run's mail.
            output = Run();

            Assert.Contains("nie da się wysłać raportu", output);
            Assert.Single(Mails());
        }
    }
}
