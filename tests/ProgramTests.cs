using System.Linq;
using Xunit;
using static cv_raport.Tests.Runner;

namespace cv_raport.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void Mail_holds_the_reports_of_the_period_and_data_start_moves_on()
        {
            var cfg = Start("mail");
            cfg["rap_lista"] = "SPMGZ,RK";
            cfg["data_start"] = Day(Stop.AddDays(-2));
            WriteConfig(cfg);
            Sql("INSERT INTO CV_PRA VALUES (1, 'Anna', 'Nowak')");
            Sql("INSERT INTO MGZ_FAKTURY VALUES (@p0, NOW(), 'S', 1, 0, 'FV', 12, 26, 'A', '', 'K/1', 'PLN', 123, 123, 23)", Stop);
            Sql("INSERT INTO KAS_OP VALUES (@p0, NOW(), 'G', 1, 5, '', 'KP', 'D/1', 'PLN', 50, 0, 50, 0)", Stop);

            Run();

            var mail = Assert.Single(Mails());
            Assert.Equal("Raport CV_SYSTEM za okres: " + cfg["data_start"] + " do: " + Day(Stop), mail.Subject);
            Assert.Contains("[1] - Anna Nowak RAZEM (PLN): Brutto: 123.00; Netto: 100.00", mail.TextBody);
            Assert.Contains("RAZEM (PLN) Wszyscy pracownicy\nGotówka: 50.00\nKarty: 0.00", mail.TextBody);
            Assert.Equal(Day(NextStart), ReadConfig()["data_start"]);
        }
    }
}
