using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The install test changes this process's environment: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NexusInstaller.Tests
{
    public class InstaladorTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
        static readonly string[] Atalhos = { "Abrir Chamado T.I (Web).url", "Abrir Chamado T.I.lnk" };
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIRINIARemoteAgent";

        readonly string raiz = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid())).FullName;
        string Estado => Path.Combine(raiz, "estado");
        string Registro => Path.Combine(raiz, "registro");
        string Home => Path.Combine(raiz, "home");
        string Desktop => Path.Combine(Home, "Desktop");
        string MenuIniciar => Path.Combine(raiz, "Empresa Modelo"); // Mono's SpecialFolder.Programs is "": the working folder

        public void Dispose() => Directory.Delete(raiz, true);

        [Fact]
        public void Instalar_CriaTudoQueODesinstaladorRemoveEIniciaOAgente()
        {
            string anterior = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUBS_STATE", Estado);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registro);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Desktop).FullName);
            Environment.CurrentDirectory = raiz;
            var antes = Process.GetProcessesByName("NexusRemoteAgent").Select(p => p.Id).ToList();
            string status;
            try
            {
                using (var form = new FormInstalador())
                {
                    form.Show();
                    form.Controls.OfType<Button>().Single().PerformClick();
                    status = form.Controls.OfType<Label>().Single().Text;
                }
            }
            finally
            {
                Environment.CurrentDirectory = anterior;
            }
            var novos = Process.GetProcessesByName("NexusRemoteAgent").Where(p => !antes.Contains(p.Id)).ToList();
            novos.ForEach(p => p.Kill());

            Assert.Equal("O Empresa Modelo Agent foi instalado com sucesso.", status);
            Assert.NotEmpty(novos);
            Assert.Equal(new[] { "NexusAgentWatchdog", "NexusAgent_Startup" }, Arquivos(Path.Combine(Estado, "tasks")));
            Assert.Equal(new[] { "AlnoLor Remote Agent App", "AlnoLor Remote Agent Port 8090" }, Arquivos(Path.Combine(Estado, "rules")));
            using (var run = Registry.LocalMachine.OpenSubKey(Run))
            {
                Assert.Equal($"\"{Bin}/NexusRemoteAgent.exe\"", run.GetValue("NexusRemoteAgent"));
                Assert.Equal($"wscript.exe \"{Bin}/NexusWatchdog.vbs\"", run.GetValue("NexusWatchdog"));
            }
            using (var entrada = Registry.LocalMachine.OpenSubKey(Uninstall))
                Assert.Equal("Empresa Modelo Agent", entrada.GetValue("DisplayName"));
            Assert.Equal(Atalhos, Arquivos(Desktop));
            Assert.Equal(Atalhos, Arquivos(MenuIniciar));
        }

        [Fact]
        public void Screenshot_SalvaAJanelaPintadaSemInstalarNada()
        {
            Assert.Equal(0, Terminar(Iniciar(Path.Combine(Bin, "NexusInstaller.exe"), "/screenshot", Stubs + ":/usr/bin:/bin"), 60000));

            string png = Arquivos(raiz).Single();
            Assert.Equal(@"C:\Users\usuario\.gemini\antigravity\brain\b4abb51b-fbb2-420c-a6aa-a19611eabd12\installer_preview.png", png);
            using (var form = new FormInstalador())
            using (var imagem = new Bitmap(Path.Combine(raiz, png)))
            {
                Assert.Equal(form.Size, imagem.Size);
                var cores = Enumerable.Range(0, imagem.Width).SelectMany(x => Enumerable.Range(0, imagem.Height).Select(y => imagem.GetPixel(x, y)));
                Assert.True(cores.Distinct().Skip(1).Any());
            }
            Assert.False(Directory.Exists(Estado));
            Assert.False(Directory.Exists(Registro));
        }

        Process Iniciar(string arquivo, string argumentos, string path)
        {
            var info = arquivo.EndsWith(".exe") ? new ProcessStartInfo("mono", $"\"{arquivo}\" {argumentos}") : new ProcessStartInfo(arquivo, argumentos);
            info.UseShellExecute = false;
            info.WorkingDirectory = raiz;
            info.EnvironmentVariables["PATH"] = path;
            info.EnvironmentVariables["HOME"] = Home;
            info.EnvironmentVariables["STUBS_STATE"] = Estado;
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registro;
            info.EnvironmentVariables.Remove("XDG_DESKTOP_DIR");
            return Process.Start(info);
        }

        // The exit code of a process that ends in time; one that does not (a message box waiting) is ended.
        static int Terminar(Process p, int ms)
        {
            using (p)
            {
                if (p.WaitForExit(ms)) return p.ExitCode;
                p.Kill();
                return -1;
            }
        }

        static string[] Arquivos(string pasta) =>
            Directory.Exists(pasta) ? Directory.GetFiles(pasta).Select(Path.GetFileName).OrderBy(a => a, StringComparer.Ordinal).ToArray() : new string[0];
    }
}
