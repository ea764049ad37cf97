/*
 * Integration tests that run DoIPSec.exe as a child process in a temporary folder for each test.
 * They check its console output and the files each run leaves there: a command log in host.log, a
 * rule list in netsh-rules and a hosts file. Start is the single launch point. DoIPSec goes
 * through the stubs/run script, while the usage test calls mono directly. TakeLog reads and then
 * deletes host.log, so each later run within a test is checked only against its own commands.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace doipsec.Tests
{
    // Each test runs DoIPSec.exe under Mono in a fresh folder, most of them through stubs/run with the stand-ins.
    public class DoIPSecTests : IDisposable
    {
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "DoIPSec.exe");
        /// <summary>
        /// Walks four levels up from the build output folder to reach stubs/run, so this path
        /// depends on how deep that output folder is.
        /// </summary>
        static readonly string Run = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/run"));
        /// <summary>
        /// An instance field, so each test instance gets its own fresh folder, which Dispose later
        /// deletes with all its contents.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("doipsec").FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Start(string file, params string[] args)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // Sets a UTF-8 locale for the child so the Cyrillic messages the tests search for come
            // back intact.
            info.Environment["LANG"] = "C.UTF-8";
            // Passes the absolute program path to the script. The usage test bypasses the script
            // and passes the path as mono's argument instead.
            info.Environment["DOIPSEC"] = Exe;
            using (Process proc = Process.Start(info)!)
            {
                // Closing stdin at once gives the program an immediate end of input, so a prompt
                // for input cannot hang the test. The output is read to the end before
                // WaitForExit, so a full pipe buffer cannot deadlock the two processes.
                proc.StandardInput.Close();
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        string DoIPSec(params string[] args)
        {
            return Start(Run, args);
        }

        string HostFile(string name)
        {
            string path = Path.Combine(dir, name);
            // A missing file reads as an empty string. Asserting "" on TakeLog therefore means the
            // run logged no commands at all.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }

        string TakeLog()
        {
            string log = HostFile("host.log");
            // Deleting after reading starts the next run in the same test with an empty log.
            // File.Delete does not throw when the file is absent.
            File.Delete(Path.Combine(dir, "host.log"));
            return log;
        }

        [Fact]
        public void UsageWithNoArgumentsOrHelp()
        {
            foreach (var args in new[] { new string[0], new[] { "/?" } })
            {
                // Both no arguments and /? must print the same usage text. The absence of the
                // "Режим работы" line shows the program stopped after printing usage.
                string output = Start("mono", new[] { Exe }.Concat(args).ToArray());
                Assert.Contains("Конфигурация правил IPSec для подключения к серверам 1C ZalvaVel", output);
                // The third version component must start with a nonzero digit, so a version like
                // 1.0.0.x fails.
                Assert.Matches(@"Версия 1\.0\.[1-9]\d*\.\d+, ", output);
                Assert.Contains("Режим запуска: DOIPSEC.EXE SERVERNAME certificate.pfx PFXPASSWORD", output);
                Assert.DoesNotContain("Режим работы", output);
            }
        }

        [Fact]
        public void CreateRulesThroughPowerShell()
        {
            DoIPSec("srv1", "/NOCERT", "/8");
            Assert.Contains("New-NetIPsecRule -DisplayName \"Zalvavel1Csrv1\" -Name \"Zalvavel1Csrv1\" -Mode Transport -InboundSecurity Require -OutboundSecurity Require -RemoteAddress 127.0.0.2 -Protocol TCP -RemotePort 1640,1641,1650,1651,1652,1653 -Phase1AuthSet ZalvavelAuthSet", TakeLog());

            // With /10 and /UDP, the rule name gains a UDP suffix and the protocol switches to
            // UDP, using the same port list.
            DoIPSec("srv1", "/NOCERT", "/10", "/UDP");
            Assert.Contains("New-NetIPsecRule -DisplayName \"Zalvavel1Csrv1UDP\" -Name \"Zalvavel1Csrv1UDP\" -Mode Transport -InboundSecurity Require -OutboundSecurity Require -RemoteAddress 127.0.0.2 -Protocol UDP -RemotePort 1640,1641,1650,1651,1652,1653 ", TakeLog());
        }

        [Fact]
        public void CreateAndRemoveRulesThroughAdvfirewall()
        {
            string output = DoIPSec("srv1", "/NOCERT", "/7", "/VERBOSE");
            Assert.Contains("/netsh advfirewall consec add rule name=ZalvaVel1Csrv1 endpoint1=any endpoint2=127.0.0.2 action=requireinrequireout mode=transport type=static port1=any port2=1640,1641,1650,1651,1652,1653 protocol=tcp ", output);
            Assert.Equal("ZalvaVel1Csrv1\n", HostFile("netsh-rules"));
            // Adding an unrelated line checks that /REMOVE deletes only the matching rule and
            // keeps OtherRule in the file.
            File.AppendAllText(Path.Combine(dir, "netsh-rules"), "OtherRule\n");

            output = DoIPSec("/REMOVE", "/7");
            Assert.Contains("Найдено правило ZalvaVel1Csrv1", output);
            Assert.EndsWith("netsh advfirewall consec delete rule name=ZalvaVel1Csrv1\n", TakeLog());
            Assert.Equal("OtherRule\n", HostFile("netsh-rules"));
        }

        [Fact]
        public void CreateAndRemoveRulesThroughIpsecStatic()
        {
            DoIPSec("srv1", "/NOCERT", "/XP");
            string log = TakeLog();
            // Expects one filter per port, six in total. The rule joining the filter list to the
            // policy must come right after the filter for the last port, 1653.
            Assert.Equal(6, Regex.Matches(log, "add filter filterlist= ZalvaVelListsrv1 srcaddr= any dstaddr= 127.0.0.2 protocol= tcp").Count);
            foreach (int port in new[] { 1640, 1641, 1650, 1651, 1652, 1653 })
            {
                Assert.Contains("dstaddr= 127.0.0.2 protocol= tcp dstport= " + port + " mirrored= yes\n", log);
            }
            Assert.Contains("dstport= 1653 mirrored= yes\nnetsh ipsec static add rule name= ZalvaVel1CRulesrv1 policy= ZalvaVel1C filterlist= ZalvaVelListsrv1 filteraction= ZalvaVelAction ", log);

            DoIPSec("/REMOVE", "/XP");
            // Removal must issue exactly these three deletes in this order, with a wildcard on the
            // filter-list name.
            Assert.Equal("netsh ipsec static delete policy ZalvaVel1C\nnetsh ipsec static delete filterlist ZalvaVelList*\nnetsh ipsec static delete filteraction ZalvaVelAction\n", TakeLog());

            DoIPSec("/REMOVE", "/8");
            Assert.StartsWith("Remove-NetIPSecRule -Name Zalvavel1C*;", TakeLog());
        }

        [Fact]
        public void PortsFromTheConfigServer()
        {
            // For srv1 the port from the command line is shown as 1600, while RegPort 1641 and
            // range 1650-1653 come from the server's configuration. srv2 has an invalid
            // configuration and srv3 has none, and both fall back to 1540, 1541 and 1560-1591.
            string output = DoIPSec("srv1", "/NOCERT", "/NOHOSTS", "/8", "port=1600");
            Assert.Contains("Получена конфигурация с сервера", output);
            Assert.Contains("Port 1600, RegPort 1641, PortRange: 1650-1653", output);

            output = DoIPSec("srv2", "/NOCERT", "/NOHOSTS", "/8");
            Assert.Contains("Неверная конфигурация, используются значения по умолчанию", output);
            Assert.Contains("Port 1540, RegPort 1541, PortRange: 1560-1591", output);

            output = DoIPSec("srv3", "/NOCERT", "/NOHOSTS", "/8");
            Assert.Contains("Конфигурация с сервера не найдена", output);
            Assert.Contains("Port 1540, RegPort 1541, PortRange: 1560-1591", output);
        }

        [Fact]
        public void ImportCertificate()
        {
            // An empty file is enough for the import step. The log must mask the password as ***.
            File.WriteAllText(Path.Combine(dir, "company.pfx"), "");
            DoIPSec("srv1", "company.pfx", "secret", "/NOHOSTS", "/8");
            Assert.StartsWith("certutil -v -p *** -importpfx company.pfx\n", TakeLog());

            string output = DoIPSec("srv1", "missing.pfx", "secret", "/NOHOSTS", "/8");
            Assert.Contains("[ОШИБКА] - файл missing.pfx не найден", output);
            Assert.DoesNotContain("certutil", TakeLog());

            // With neither certificate arguments nor /NOCERT, the run must stop with an error
            // before logging any command.
            output = DoIPSec("srv1", "/8");
            Assert.Contains("[ОШИБКА] не указано имя сертификата и его пароль!", output);
            Assert.Equal("", TakeLog());
        }

        [Fact]
        public void AddServerToHosts()
        {
            // The first run appends srv1. A second run must report that it is already present and
            // leave the file unchanged. With /NOHOSTS, srv2 is never written.
            string withSrv1 = "127.0.0.1 localhost\n\n127.0.0.2 srv1\n";
            DoIPSec("srv1", "/NOCERT", "/8");
            Assert.Equal(withSrv1, HostFile("hosts"));

            string output = DoIPSec("srv1", "/NOCERT", "/8");
            Assert.Contains("Сервер srv1 в HOSTS уже задан", output);
            Assert.Equal(withSrv1, HostFile("hosts"));

            DoIPSec("srv2", "/NOCERT", "/NOHOSTS", "/8");
            Assert.Equal(withSrv1, HostFile("hosts"));
        }

        [Fact]
        public void ArgumentErrorsStopBeforeAnyRule()
        {
            var cases = new[]
            {
                ("srv1.zalvavel.example", "[ОШИБКА] Неверное имя сервера!"),
                ("srv9", "[ОШИБКА] - неверное имя сервера srv9.zalvavel.example!"),
                ("port=1499", "[ОШИБКА] Неверный port!"),
                ("regport=3001", "[ОШИБКА] Неверный regport!"),
                ("portrange=1560-1591", "[ОШИБКА] Неверный диапазон portrange!"),
                ("portrange=1499:1591", "[ОШИБКА] Неверный начальный порт в portrange!"),
                ("portrange=1560:3001", "[ОШИБКА] Неверный конечный порт в portrange!"),
                ("portrange=1591:1560", "[ОШИБКА] Конечный порт в portrange должен быть больше начального!"),
                ("port=1641", "[ОШИБКА] port и regport не могут быть одинаковыми!"),
                ("port=1650", "[ОШИБКА] port не может быть внутри диапазона portrange!"),
                ("regport=1653", "[ОШИБКА] regport не может быть внутри диапазона portrange!")
            };
            foreach (var (arg, error) in cases)
            {
                // Arguments starting with srv replace the server name, and every other argument is
                // appended as an option after srv1. For example, port=1650 fails because srv1's
                // range is 1650-1653. Each failure must log no commands and must not write srv1 to
                // hosts.
                string[] args = arg.StartsWith("srv") ? new[] { arg, "/NOCERT", "/8" } : new[] { "srv1", "/NOCERT", "/8", arg };
                Assert.Contains(error, DoIPSec(args));
                Assert.Equal("", TakeLog());
                Assert.DoesNotContain("srv1", HostFile("hosts"));
            }
        }
    }
}
