/*
 * Creates or removes Windows IPsec rules that require authenticated, encrypted transport-mode
 * traffic between this computer and one named server. Main reads switches, resolves the short
 * server name under a fixed domain suffix and settles the server ports from arguments, a
 * downloaded per-server text file or built-in defaults. It can then import a PFX certificate with
 * certutil and add a hosts entry before calling the create routine for the Windows version it
 * detected or was told to use. The static Server, ServerIP, Port, RegPort, StartPort, EndPort and
 * Udp values are shared state that Main must fill before any create routine runs. The remove
 * routines read none of them and delete rules by fixed names or name patterns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.IO;
using System.Reflection;
using System.Configuration;

namespace doipsec
{

    /// <summary>
    /// Picks which command-line tool builds the rules. Main derives it from the OS version, and
    /// /xp, /7, /8 or /10 can override it. Win10 and Win8 lead to the same PowerShell routines.
    /// </summary>
    internal enum WinVer
    {
        WinXP = 0,
        Win7 = 1,
        Win8 = 2,
        Win10 = 3
    }
    internal class Program
    {
        /// <summary>
        /// Tool and hosts paths come from the app config. The ?? fallback to the standard System32
        /// locations applies only when the key is absent (null), not when it is present but empty.
        /// </summary>
        static readonly string powershell = ConfigurationManager.AppSettings["powershell"] ?? @"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
        static readonly string netsh = ConfigurationManager.AppSettings["netsh"] ?? @"C:\Windows\System32\netsh.exe";
        static readonly string hosts = ConfigurationManager.AppSettings["hosts"] ?? @"C:\Windows\System32\Drivers\etc\hosts";
        static readonly string certutil = ConfigurationManager.AppSettings["certutil"] ?? @"C:\Windows\System32\certutil.exe";

        /// <summary>
        /// Server port defaults. They are overwritten by port=, regport= and portrange= arguments
        /// or by the downloaded config. Main then requires Port and RegPort to differ and both to
        /// lie outside StartPort..EndPort.
        /// </summary>
        static int Port { get; set; } = 1540;
        static int RegPort { get; set; } = 1541;
        static int StartPort { get; set; } = 1560;
        static int EndPort { get; set; } = 1591;

        /// <summary>
        /// Set only by the matching switches in Main. NoCert skips the PFX import and NoHosts skips
        /// the hosts edit.
        /// </summary>
        static bool NoHosts { get; set; } = false;
        static bool NoCert { get; set; } = false;
        static bool Verbose { get; set; } = false;

        /// <summary>
        /// Switches the protocol in every create routine and appends "UDP" to rule and filter-list
        /// names, so a server's TCP and UDP rules can exist side by side.
        /// </summary>
        static bool Udp { get; set; } = false;

        static void O(string s)
        {
            Console.WriteLine(s);
        }

        /// <summary>
        /// Echoes text in cyan only under /verbose. The create and remove routines use it to show
        /// each command before running it.
        /// </summary>
        static void V(string s)
        {
            if (Verbose)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine(s);
                Console.ResetColor();
            }
        }
        /// <summary>
        /// Prints usage help. Main calls it when there are no arguments or when /? or /help is
        /// given.
        /// </summary>
        static void OUsage()
        {
            O("Режим запуска: DOIPSEC.EXE SERVERNAME certificate.pfx PFXPASSWORD [/NOHOSTS] [/XP | /7 | /8 | /10] [port=#### regport=#### portrange=####:####] [/VERBOSE] [/UDP]");
            O("Либо: DOIPSEC.EXE SERVERNAME /NOCERT [/NOHOSTS] [/XP | /7 | /8 | /10] [port=#### regport=#### portrange=####:####] [/VERBOSE] [/UDP]");
            O("Либо: DOIPSEC.EXE /REMOVE [/XP | /7 | /8 | /10] [/VERBOSE] [/UDP]");
            O("");
            O("    SERVERNAME - имя сервера 1С ZalvaVel, с которым нужно установить соединение.");
            O("    certificate.pfx и PFXPASSWORD - файл IPSEC-сертификата компании, и его пароль.");
            O("    /NOCERT - не добавлять IPSEC-сертификат компании в хранилище сертификатов компьютера.");
            O("    /NOHOSTS - не добавлять адрес сервера в файл HOSTS при ее отсутствии.");
            O("    /VERBOSE - выводить запускаемые команды на экран.");
            O("    /UDP - создать правила для протокола UDP вместо TCP");
            O("");
            O("Режим создания и удаления правил - если не указан, используется соответствующий версии операционной системы компьютера.");
            O("    /10 - режим работы как в Windows 10 - через службу Defender Firewall и PowerShell. Поддерживает самое сильное шифрование, но может не работать при выключенной службе брандмауэра или при наличии некоторых антивирусных программ.");
            O("    /8 - режим работы как в Windows 8 / 8.1 - через службу Defender Firewall и PowerShell. Поддерживает самое сильное шифрование, но может не работать при выключенной службе брандмауэра или при наличии некоторых антивирусных программ.");
            O("    /7 - режим работы как в Windows 7 / Vista - через службу Defender Firewall и NETSH. Поддерживает среднее шифрование, но может не работать при выключенной службе брандмауэра или наличию некоторых антивирусных программ.");
            O("    /XP - режим работы как в Windows XP - через NETSH. Поддерживает слабое шифрование.");
            O("Трафик, проходящий через туннель IPSEC с серверами 1С, всегда шифрованный.");
            O("");
            O("    /REMOVE - удаление созданных правил с компьютера. Если нужно указать, в каком режиме создавались правила, нужно указать режим с ключом /REMOVE, например /REMOVE /XP");
            O("");
            O("Порты сервера для подключения. Если не указаны, производится запрос значений с серверов ZalvaVel.");
            O("    port=#### - номер основного порта сервера, по умолчанию 1540.");
            O("    regport=#### - номер порта менеджера кластера, по умолчанию 1541.");
            O("    portrange=####:#### - диапазон портов рабочих процессов, пол умолчанию 1560:1591.");

        }

        /// <summary>
        /// Wraps a value in double quotes so the Windows command-line parser hands it to the child
        /// process as one argument, even if it contains spaces, quotes or backslashes.
        /// </summary>
        static string QuoteArg(string s)
        {
            // Every quote gets a backslash, and the backslashes before it are doubled. Example:
            // a\"b becomes a\\\"b, which the child parses back to a\"b.
            string escaped = Regex.Replace(s, @"(\\*)""", @"$1$1\""");
            // Trailing backslashes are doubled so the last one cannot escape the closing quote.
            // Example: dir\ becomes "dir\\", which parses back to dir\.
            escaped = Regex.Replace(escaped, @"(\\+)$", @"$1$1");
            return "\"" + escaped + "\"";
        }

        /// <summary>
        /// Imports the PFX into the machine store through certutil -importpfx and waits for it to
        /// finish. The exit code is not read. A missing file only prints a message, and Main goes
        /// on to the hosts and rule steps.
        /// </summary>
        static void ImportCertificatePFX(string cert, string password)
        {
            if (!File.Exists(cert))
            {
                O("[ОШИБКА] - файл " + cert + " не найден");
                return;
            }

            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = certutil;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.Arguments = "-v -p " + QuoteArg(password) + " -importpfx " + QuoteArg(cert);
                // The echoed command replaces the password with *** while keeping the rest
                // identical to the real arguments.
                V(proc.StartInfo.FileName + " -v -p *** -importpfx " + QuoteArg(cert));
                proc.Start();
                proc.WaitForExit();
                proc.Close();                
            }
        }

        /// <summary>
        /// Server is the short name from args[0], and ServerIP is the first address DNS returned
        /// for it. Both are set in Main before AddToHosts and the create routines read them.
        /// </summary>
        static string Server { get; set; }
        static string ServerIP { get; set; }

        /// <summary>
        /// Adds an "IP name" line to the hosts file unless some line not starting with # already
        /// contains ServerIP as a substring. A missing hosts file only prints an error.
        /// </summary>
        static void AddToHosts()
        {
            if (!File.Exists(hosts))
            {
                O("[ОШИБКА] - файл HOSTS не найден");
                return;
            }

            string[] hostsData = File.ReadAllLines(hosts);
            bool found = false;
            foreach (string s in hostsData)
            {
                if (!s.StartsWith("#"))
                {
                    if (s.Contains(ServerIP))
                    {
                        O("Сервер " + Server + " в HOSTS уже задан");
                        found = true;
                        break;
                    }
                }
            }

            if (!found)
            {
                try
                {
                    // The leading newline keeps the entry from joining a last line that lacks a
                    // line break.
                    File.AppendAllText(hosts, Environment.NewLine + ServerIP + " " + Server + Environment.NewLine);
                }
                catch (UnauthorizedAccessException)
                {
                    O("[ОШИБКА] Не удалось добавить запись сервера " + Server + " в файл HOSTS. Возможно, это произошло из-за контроля антивирусной программы за файлом HOSTS. Пожалуйста, добавьте следующую запись в файл вручную:");
                    O(ServerIP + " " + Server);
                    // When write access is denied, the process prints the entry for manual adding
                    // and exits with code 0. No rules are created in that case.
                    Environment.Exit(0);
                }

            }
        }

        /// <summary>
        /// Runs the whole flow: version banner and OS detection, switch parsing, the /remove
        /// branch, server resolution, port settlement and checks, certificate import, hosts entry,
        /// then rule creation. Each error prints a message and returns before any later step.
        /// </summary>
        static void Main(string[] args)
        {
            // The per-server file is fetched as this base plus the server name plus ".txt",
            // concatenated with no separator added.
            string url = ConfigurationManager.AppSettings["ConfigURL"] ?? "https://zalvavel.example/distrib/1c/ipsec";
            Version ver = Assembly.GetEntryAssembly().GetName().Version;
            DateTime baseDate = new DateTime(2000, 1, 1);
            // Build counts days and Revision counts two-second steps from the base date. Example:
            // Build 10 with Revision 30 gives 10 days plus 60 seconds after it.
            DateTime verdate = baseDate.Add(new TimeSpan(ver.Build * TimeSpan.TicksPerDay + ver.Revision * 2 * TimeSpan.TicksPerSecond));
            WinVer winver = WinVer.WinXP;

            O("Конфигурация правил IPSec для подключения к серверам 1C ZalvaVel");
            O(String.Format("Версия {0}, ({1}), (C) JD & MK, ZalvaVel", ver, verdate) + Environment.NewLine);

            // Major 5 maps to WinXP, 6.0–6.1 to Win7, 6.2 and above to Win8, and any major above 6
            // to Win10. Any other version keeps the initial WinXP.
            if (Environment.OSVersion.Version.Major == 5)
            {
                winver = WinVer.WinXP;
            }

            if ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor < 2))
            {
                winver = WinVer.Win7;
            }

            if ((Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor >= 2))
            {
                winver = WinVer.Win8;
            }

            if (Environment.OSVersion.Version.Major > 6)
            {
                winver = WinVer.Win10;
            }


            if (args.Length == 0)
            {
                OUsage();
                return;
            }

            if (args.Contains("/?") || args.Contains("/help", StringComparer.CurrentCultureIgnoreCase))
            {
                OUsage();
                return;
            }

            // Switches are matched anywhere in args, case-insensitively, so their order among
            // themselves does not matter.
            if (args.Contains("/nohosts", StringComparer.CurrentCultureIgnoreCase))
                NoHosts = true;

            if (args.Contains("/nocert", StringComparer.CurrentCultureIgnoreCase))
                NoCert = true;

            if (args.Contains("/verbose", StringComparer.CurrentCultureIgnoreCase))
                Verbose = true;

            if (args.Contains("/udp", StringComparer.CurrentCultureIgnoreCase))
                Udp = true;
                
            // If several mode switches are given, the first in the order xp, 7, 8, 10 wins.
            if (args.Contains("/xp", StringComparer.CurrentCultureIgnoreCase))
                winver = WinVer.WinXP;
            else if (args.Contains("/7", StringComparer.CurrentCultureIgnoreCase))
                winver = WinVer.Win7;
            else if (args.Contains("/8", StringComparer.CurrentCultureIgnoreCase))
                winver = WinVer.Win8;
            else if (args.Contains("/10", StringComparer.CurrentCultureIgnoreCase))
                winver = WinVer.Win10;

            O(string.Format("Режим работы: {0}", winver));

            // Removal is handled before args[0] is read as a server name, so /remove needs no
            // server, certificate or ports. It waits for Enter before exiting.
            if (args.Contains("/remove", StringComparer.CurrentCultureIgnoreCase))
            {
                switch (winver)
                {
                    case WinVer.WinXP:
                        RemoveRulesWinXP();
                        break;
                    case WinVer.Win7:
                        RemoveRulesWin7();
                        break;
                    case WinVer.Win8:
                        RemoveRulesWin8();
                        break;
                    case WinVer.Win10:
                        RemoveRulesWin10();
                        break;


                }
                O("Удаление выполнено. Нажмите Ввод для завершения.");
                Console.ReadLine();
                return;

            }

            Server = args[0];
            // Dotted names are rejected because the fixed domain suffix is appended on lookup.
            // Example: SRV is resolved as SRV plus that suffix.
            if (Server.Contains("."))
            {
                O("[ОШИБКА] Неверное имя сервера! Нужно указывать имя без доменного суффикса.");
                return;
            }
            try
            {
                // Any lookup exception is reported as a bad server name. An empty address list
                // gets its own message.
                IPHostEntry hostEntry = Dns.GetHostEntry(Server + ".zalvavel.example");
                if (hostEntry.AddressList.Length == 0)
                {
                    O("[ОШИБКА] Адрес сервера " + Server + " не найден! Проверьте имя сервера.");
                    return;
                }
                ServerIP = hostEntry.AddressList[0].ToString();
                O("IP: " + ServerIP);

            }
            catch (Exception)
            {
                O("[ОШИБКА] - неверное имя сервера " + Server + ".zalvavel.example!");
                return;
            }

            // These flags record which of the three settings came from arguments. Only the missing
            // ones are then filled from the downloaded config.
            bool port = false, regport = false, range = false;
            foreach (var s in args)
            {
                // port= cannot match a regport= argument, because that one starts with "r".
                // Example: port=1540 gives Substring(5) = "1540". Values must fall within
                // 1500–3000 inclusive.
                if (s.StartsWith("port=", StringComparison.CurrentCultureIgnoreCase))
                {
                    Port = Convert.ToInt32(s.Substring(5));
                    if ((Port < 1500) || (Port > 3000))
                    {
                        O("[ОШИБКА] Неверный port! Значение должно быть от 1500 до 3000!");
                        return;
                    }
                    port = true;
                }
                else if (s.StartsWith("regport=", StringComparison.CurrentCultureIgnoreCase))
                {
                    RegPort = Convert.ToInt32(s.Substring(8));
                    if ((RegPort < 1500) || (RegPort > 3000))
                    {
                        O("[ОШИБКА] Неверный regport! Значение должно быть от 1500 до 3000!");
                        return;
                    }

                    regport = true;
                }
                else if (s.StartsWith("portrange=", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Example: portrange=1560:1591 gives Substring(10) = "1560:1591", split into
                    // "1560" and "1591". Both ends must be within 1500–3000, and the end must be
                    // strictly greater than the start.
                    string[] ss = s.Substring(10).Split(':');
                    if (ss.Length != 2)
                    {
                        O("[ОШИБКА] Неверный диапазон portrange!");
                        return;
                    }
                    StartPort = Convert.ToInt32(ss[0]);
                    EndPort = Convert.ToInt32(ss[1]);
                    if ((StartPort < 1500) || (StartPort > 3000))
                    {
                        O("[ОШИБКА] Неверный начальный порт в portrange! Значение должно быть от 1500 до 3000!");
                        return;
                    }
                    if ((EndPort < 1500) || (EndPort > 3000))
                    {
                        O("[ОШИБКА] Неверный конечный порт в portrange! Значение должно быть от 1500 до 3000!");
                        return;
                    }

                    if (EndPort <= StartPort)
                    {
                        O("[ОШИБКА] Конечный порт в portrange должен быть больше начального!");
                        return;
                    }

                    range = true;
                }
            }

            // The download runs only if at least one setting is still missing. The text must hold
            // three ';'-separated fields such as port=1540;regport=1541;portrange=1560:1591.
            // Substring offsets 5, 8 and 10 drop those prefixes by length alone. Only a
            // WebException is caught, and it leaves the defaults in place.
            if (!(port && regport && range))
            {
                WebClient webClient = new WebClient();

                try
                {
                    string cfg = webClient.DownloadString(url + Server + ".txt");
                    O("Получена конфигурация с сервера");
                    string[] ss = cfg.Split(';');
                    // A field count other than three keeps the current values, whether defaults or
                    // from arguments.
                    if (ss.Length != 3)
                        O("Неверная конфигурация, используются значения по умолчанию");
                    else
                    {
                        if (!port)
                            Port = Convert.ToInt32(ss[0].Substring(5));
                        if (!regport)
                            RegPort = Convert.ToInt32(ss[1].Substring(8));
                        if (!range)
                        {
                            string[] range2 = ss[2].Substring(10).Split(':');
                            StartPort = Convert.ToInt32(range2[0]);
                            EndPort = Convert.ToInt32(range2[1]);
                        }
                    }

                }
                catch (WebException)
                {
                    O("Конфигурация с сервера не найдена, используются параметры по умолчанию");
                }
            }

            // These checks apply to the final values, whatever their source. Example: Port 1540
            // with range 1560–1591 passes, while port=1570 fails.
            if (Port == RegPort)
            {
                O("[ОШИБКА] port и regport не могут быть одинаковыми!");
                return;
            }

            if ((Port >= StartPort) && (Port <= EndPort))
            {
                O("[ОШИБКА] port не может быть внутри диапазона portrange!");
                return;
            }

            if ((RegPort >= StartPort) && (RegPort <= EndPort))
            {
                O("[ОШИБКА] regport не может быть внутри диапазона portrange!");
                return;
            }

            O(string.Format("Port {0}, RegPort {1}, PortRange: {2}-{3}", Port, RegPort, StartPort, EndPort));


            // The certificate path and password are positional (args[1] and args[2]), so switches
            // must follow them. With /nocert, only args[0] is positional.
            if (!NoCert)
            {
                if (args.Length < 3)
                {
                    O("[ОШИБКА] не указано имя сертификата и его пароль!");
                    return;
                }

                string cert = args[1];
                string pwd = args[2];
                O("Server=" + Server + ".zalvavel.example, certfile=" + cert + ", password=***");
                ImportCertificatePFX(cert, pwd);
            }
            if (!NoHosts)
            {
                O("Добавляем запись сервера " + Server + " в файл HOSTS");
                AddToHosts();
            }


            // Dispatches on winver, which reflects the OS or the override switch.
            switch (winver)
            {
                case WinVer.WinXP:
                    CreateRulesWinXP();
                    break;
                case WinVer.Win7:
                    CreateRulesWin7();
                    break;
                case WinVer.Win8:
                    CreateRulesWin8();
                    break;
                case WinVer.Win10:
                    CreateRulesWin10();
                    break;
            }

            O("Конфигурация выполнена. Нажмите Ввод для завершения.");
            Console.ReadLine();

        }

        /// <summary>
        /// The Windows 10 mode uses the same PowerShell cmdlets as Windows 8.
        /// </summary>
        static void CreateRulesWin10()
        {
            CreateRulesWin8();
        }

        static void RemoveRulesWin10()
        {
            RemoveRulesWin8();
        }

        /// <summary>
        /// Adds one netsh advfirewall connection-security rule. It requires authentication both
        /// inbound and outbound in transport mode toward ServerIP on every server port.
        /// Authentication uses a computer certificate under the named CA or a preshared key.
        /// </summary>
        static void CreateRulesWin7()
        {
            O("Работа через netsh advfirewall");
            // The port list is Port, then RegPort, then each range port inclusive. Example:
            // defaults give 1540,1541,1560,…,1591, which is 34 entries. TrimEnd drops the trailing
            // comma the loop leaves.
            string portstring = "";
            portstring += string.Format("{0},{1},", Port, RegPort);
            for (int i = StartPort; i <= EndPort; i++)
            {
                portstring += string.Format("{0},", i);
            }
            portstring = portstring.TrimEnd(',');
            O("portstring=" + portstring);


            // The rule name includes the server and the optional UDP suffix, so rules for
            // different servers don't collide. The remove routine finds them by this name prefix.
            string[] commands = new string[]{
                "advfirewall consec add rule name=ZalvaVel1C" + Server + (Udp ? "UDP" : "" ) + 
                " endpoint1=any endpoint2=" + ServerIP + 
                " action=requireinrequireout mode=transport type=static" + 
                " port1=any port2=" + portstring +
                " protocol=" + (Udp ? "udp" : "tcp") +  
                " auth1=computercert,computerpsk auth1psk=NAT_PSK_PLACEHOLDER auth1ca=\"DC=ru, DC=zalvavel, CN=Zalvavel IPSEC CA\" qmpfs=none qmsecmethods=ESP:SHA1-AES128+60min+100000kb,ESP:SHA1-3DES+60min+100000kb"};

            // One Process object is reused: each command overwrites Arguments and starts again
            // after the previous run has exited. Exit codes are not checked.
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = netsh;
                proc.StartInfo.UseShellExecute = false;
                foreach (var com in commands)
                {
                    proc.StartInfo.Arguments = com;
                    V(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                    proc.Start();
                    proc.WaitForExit();
                }
                proc.Close();                
            }
        }

        /// <summary>
        /// Lists every connection-security rule with its output captured, keeps the names that
        /// carry the prefix CreateRulesWin7 uses, and deletes each by exact name.
        /// </summary>
        static void RemoveRulesWin7()
        {
            // netsh advfirewall consec delete rule name=ZalvaVel1CNAME

            O("Запрос имеющихся правил через netsh advfirewall");
            List<string> rulenames = new List<string>();
            using (Process proc = new Process())
            {
                proc.StartInfo = new ProcessStartInfo
                {
                    FileName = netsh,
                    Arguments = "advfirewall consec show rule name=all",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                V(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                proc.Start();
                List<string> lines = new List<string>();
                while (!proc.StandardOutput.EndOfStream)
                {
                    var s = proc.StandardOutput.ReadLine();
                    var utf8Bytes = Encoding.UTF8.GetBytes(s);
                    var oemBytes = Encoding.Convert(Encoding.UTF8,
                                     Encoding.GetEncoding(866),
                                     utf8Bytes);
                    s = Encoding.UTF8.GetString(oemBytes);
                    lines.Add(s);
                }

                proc.Close();

                // netsh prints a rule's name line just above a dashed separator. The last
                // space-separated word of that line is taken as the name. Example: "Rule Name:
                // X" yields X.
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith("---------"))
                    {
                        string l = lines[i - 1].Trim().Split(' ').Last();
                        if (!l.StartsWith("ZalvaVel1C"))
                            continue;
                        rulenames.Add(l);
                        O("Найдено правило " + l);
                    }
                }
            }

            // With nothing found, no delete command runs.
            if (rulenames.Count == 0)
            {
                O("Созданных правил не найдено.");
                return;
            }

            O("Удаление через netsh advfirewall");
            string baseargs = "advfirewall consec delete rule name=";

            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = netsh;
                proc.StartInfo.UseShellExecute = false;
                foreach (var rulename in rulenames)
                {
                    proc.StartInfo.Arguments = baseargs + rulename;
                    V(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                    proc.Start();
                    proc.WaitForExit();
                }
                proc.Close();
            }

        }

        /// <summary>
        /// Runs one PowerShell script. It creates the shared phase-1 auth set, with a
        /// machine-certificate proposal under the named root CA and a preshared-key proposal, only
        /// when no auth set matches the name pattern. It then deletes and re-creates this server's
        /// IPsec rule, so rerunning replaces the rule. The exit code is not read.
        /// </summary>
        static void CreateRulesWin8()
        {
            O("Работа через PowerShell");
            // Same port list as CreateRulesWin7: Port, RegPort, then each range port.
            string portstring = "";
            portstring += string.Format("{0},{1},", Port, RegPort);
            for (int i = StartPort; i <= EndPort; i++)
            {
                portstring += string.Format("{0},", i);
            }
            portstring = portstring.TrimEnd(',');
            O("portstring=" + portstring);
            string baseargs = "";
            // The wildcard lookup returns nothing when no set exists, so -eq $null is true and the
            // set is built only once. Later servers share it.
            baseargs += "if((Get-NetIPsecPhase1AuthSet -Name \"ZalvavelAuth*\") -eq $null) {";
            baseargs += "$prop1 = New-NetIPsecAuthProposal -Machine -Cert -Authority \"DC=ru, DC=zalvavel, CN=Zalvavel IPSEC CA\" -AuthorityType Root;\r\n";
            baseargs += "$prop2 = New-NetIPSecAuthProposal -Machine -PreSharedKey \"PRESHARED_KEY_PLACEHOLDER\";\r\n";
            baseargs += "$auth = New-NetIPSecPhase1AuthSet -DisplayName \"ZalvavelAuthSet\" -Name \"ZalvavelAuthSet\" -Proposal $prop1,$prop2;\r\n";
            baseargs += "}\r\n";
            // SilentlyContinue keeps a first run, when the rule doesn't exist yet, from printing
            // an error before New-NetIPsecRule.
            baseargs += "Remove-NetIPSecRule -Name Zalvavel1C" + Server + (Udp ? "UDP" : "") + " -ErrorAction SilentlyContinue;\r\n";
            baseargs += "New-NetIPsecRule -DisplayName \"Zalvavel1C" + Server + (Udp ? "UDP" : "")  +"\" -Name \"Zalvavel1C" + Server + (Udp ? "UDP" : "") + "\" -Mode Transport -InboundSecurity Require -OutboundSecurity Require -RemoteAddress " + ServerIP + " -Protocol " + (Udp ? "UDP" : "TCP") + " -RemotePort " + portstring + " -Phase1AuthSet ZalvavelAuthSet\r\n";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
            // This avoids escaping the script's many quotes on the command line.
            var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(baseargs));

            // Verbose output shows the readable script rather than the encoded argument.
            V(baseargs);
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = powershell;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.Arguments = "-EncodedCommand " + encodedCommand;
                proc.Start();
                proc.WaitForExit();
                proc.Close();
            }
        }

        /// <summary>
        /// Removes every IPsec rule whose name matches the prefix pattern, for all servers and both
        /// protocols, then the shared auth set those rules referenced.
        /// </summary>
        static void RemoveRulesWin8()
        {
            O("Удаление через PowerShell");
            string baseargs = "Remove-NetIPSecRule -Name Zalvavel1C*;\r\n";
            baseargs += "Remove-NetIPSecPhase1AuthSet -Name ZalvavelAuthSet;\r\n";
            var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(baseargs));
            V(baseargs);
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = powershell;
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.Arguments = "-EncodedCommand " + encodedCommand;
                proc.Start();
                proc.WaitForExit();
                proc.Close();
            }
        }

        /// <summary>
        /// Builds a netsh ipsec static policy. Old objects for this server are deleted first. Then
        /// come the shared policy and filter action, one mirrored filter per port in the list, and
        /// the rule tying them together with certificate or preshared-key authentication. With
        /// default ports, that is 2 + 32 = 34 filter commands.
        /// </summary>
        static void CreateRulesWinXP()
        {
            O("Работа через netsh ipsec static");

            List<string> commands = new List<string>();

            // These deletes make a rerun start fresh for this server. On a first run they have
            // nothing to delete, and the loop continues because exit codes aren't checked.
            commands.Add("ipsec static delete rule ZalvaVel1CRule" + Server + (Udp ? "UDP" : "") + " ZalvaVel1C");
            commands.Add("ipsec static delete filterlist ZalvaVelList" + Server + (Udp ? "UDP" : ""));
            commands.Add("ipsec static add policy name= ZalvaVel1C mmpfs= no qmpermm= 0 mmlifetime= 480 assign= yes mmsecmethods= \"3DES-SHA1-2\"");
            // action=negotiate with inpass=no and soft=no means matching traffic must be secured
            // with the ESP method listed, in both directions.
            commands.Add("ipsec static add filteraction name= ZalvaVelAction qmpfs= no inpass= no soft= no action= negotiate qmsecmethods= \"ESP[SHA1,3DES]:100000k/3600s\"");
            commands.Add(
                string.Format("ipsec static add filter filterlist= ZalvaVelList{0}{1} srcaddr= any dstaddr= {2} protocol= {3} dstport= {4} mirrored= yes",
                Server, Udp ? "UDP" : "", ServerIP, Udp ? "udp" : "tcp", Port));
            commands.Add(
                string.Format("ipsec static add filter filterlist= ZalvaVelList{0}{1} srcaddr= any dstaddr= {2} protocol= {3} dstport= {4} mirrored= yes",
                Server, Udp ? "UDP" : "", ServerIP, Udp?"udp":"tcp", RegPort));
            // One filter per port, inclusive of both range ends, because each filter here takes a
            // single dstport. mirrored=yes also covers the reply direction.
            for (int i = StartPort; i <= EndPort; i++)
            {
                commands.Add(
                    string.Format("ipsec static add filter filterlist= ZalvaVelList{0}{1} srcaddr= any dstaddr= {2} protocol= {3} dstport= {4} mirrored= yes",
                    Server, Udp ? "UDP" : "", ServerIP, Udp ? "udp" : "tcp", i));
            }

            // The rule links this server's filter list to the shared policy and filter action.
            // activate=yes enables it as soon as it is added.
            commands.Add("ipsec static add rule name= ZalvaVel1CRule" + Server + (Udp ? "UDP" : "") + " policy= ZalvaVel1C filterlist= ZalvaVelList" + Server + (Udp ? "UDP" : "") + " filteraction= ZalvaVelAction activate= yes kerberos= no psk= \"NAT_PSK_PLACEHOLDER\" rootca= \"DC=ru, DC=zalvavel, CN=Zalvavel IPSEC CA\"");
            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = netsh;
                proc.StartInfo.UseShellExecute = false;
                foreach (var arg in commands)
                {
                    proc.StartInfo.Arguments = arg;
                    V(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                    proc.Start();
                    proc.WaitForExit();
                }
                proc.Close();
            }
        }

        /// <summary>
        /// Deletes the shared policy, every filter list matching the wildcard and the shared filter
        /// action, which removes the rules for all servers at once. The policy goes first, since
        /// its rules reference the lists and the action.
        /// </summary>
        static void RemoveRulesWinXP()
        {
            O("Удаление через netsh ipsec");

            string[] args = new string[]{
            "ipsec static delete policy ZalvaVel1C",
            "ipsec static delete filterlist ZalvaVelList*",
            "ipsec static delete filteraction ZalvaVelAction"};

            using (Process proc = new Process())
            {
                proc.StartInfo.FileName = netsh;
                proc.StartInfo.UseShellExecute = false;
                // Same Process reuse as the create routine: each delete runs to exit before the
                // next one, with no exit-code check.
                foreach (var arg in args)
                {
                    proc.StartInfo.Arguments = arg;
                    V(proc.StartInfo.FileName + " " + proc.StartInfo.Arguments);
                    proc.Start();
                    proc.WaitForExit();
                }
                proc.Close();
            }
        }

    }
}
