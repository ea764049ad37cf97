using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace doipsec.Tests
{
    // Each test runs DoIPSec.exe under Mono in a fresh folder.
    public class DoIPSecTests : IDisposable
    {
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "DoIPSec.exe");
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
            info.Environment["LANG"] = "C.UTF-8";
            using (Process proc = Process.Start(info)!)
            {
                proc.StandardInput.Close();
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void UsageWithNoArgumentsOrHelp()
        {
            foreach (var args in new[] { new string[0], new[] { "/?" } })
            {
                string output = Start("mono", new[] { Exe }.Concat(args).ToArray());
                Assert.Contains("Конфигурация правил IPSec для подключения к серверам 1C ZalvaVel", output);
                Assert.Matches(@"Версия 1\.0\.[1-9]\d*\.\d+, ", output);
                Assert.Contains("Режим запуска: DOIPSEC.EXE SERVERNAME certificate.pfx PFXPASSWORD", output);
                Assert.DoesNotContain("Режим работы", output);
            }
        }
    }
}
