using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The uninstaller ends every agent process on the machine, and the install test changes this process's
// environment: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NexusInstaller.Tests
{
    public class InstaladorTests : IDisposable
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        static readonly string Stubs = Path.GetFullPath(Path.Combine(Bin, "../../../../stubs"));
        static readonly string PathComStubs = Stubs + ":/usr/bin:/bin";
        static readonly string[] Atalhos = { "Abrir Chamado T.I (Web).url", "Abrir Chamado T.I.lnk" };
        const string Run = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIRINIARemoteAgent";

        readonly string raiz = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nexus-" + Guid.NewGuid())).FullName;
        string Estado => Path.Combine(raiz, "estado");
        string Registro => Path.Combine(raiz, "registro");
        string Home => Path.Combine(raiz, "home");
        string Desktop => Path.Combine(Home, "Desktop");
        string MenuIniciar => Path.Combine(raiz, "Empresa Modelo"); // Mono's SpecialFolder.Programs is "": the working folder
        string[] Hives => new[] { Path.Combine(Registro, "LocalMachine"), Path.Combine(Home, ".mono/registry/CurrentUser") };

        Process agente;

        public void Dispose()
        {
            if (agente != null && !agente.HasExited) agente.Kill();
            Directory.Delete(raiz, true);
        }

        [Fact]
        public void Instalar_CriaTudoQueODesinstaladorRemoveEIniciaOAgenteOuMostraOErro()
        {
            string anterior = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("STUBS_STATE", Estado);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registro);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Desktop).FullName);
            Environment.CurrentDirectory = raiz;
            var antes = Process.GetProcessesByName("NexusRemoteAgent").Select(p => p.Id).ToList();
            string erro, status;
            string agente = Path.Combine(Bin, "NexusRemoteAgent.exe");
            try
            {
                using (var form = new FormInstalador())
                {
                    form.Show();
                    var instalar = form.Controls.OfType<Button>().Single();
                    var linha = form.Controls.OfType<Label>().Single();
                    File.Move(agente, agente + ".fora");
                    try { instalar.PerformClick(); } finally { File.Move(agente + ".fora", agente); }
                    erro = linha.Text;
                    instalar.PerformClick();
                    status = linha.Text;
                }
            }
            finally
            {
                Environment.CurrentDirectory = anterior;
            }
            var novos = Process.GetProcessesByName("NexusRemoteAgent").Where(p => !antes.Contains(p.Id)).ToList();
            novos.ForEach(p => p.Kill());

            Assert.StartsWith("Erro durante a instalação: ", erro);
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
            Assert.Equal(0, Terminar(Iniciar(Path.Combine(Bin, "NexusInstaller.exe"), "/screenshot", PathComStubs), 60000));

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

        // Run from the agent folder, the uninstaller deletes it; run from another folder, it leaves that one.
        [Theory]
        [InlineData("agente", "NexusInstaller.exe", " /UNINSTALL", "-s")]
        [InlineData("agente", "Desinstalador-Nexus.exe", "-s")]
        [InlineData("Downloads", "NexusInstaller.exe", "/uninstall", "-s")]
        public void DesinstalacaoSilenciosa_RemoveTudoEAPastaDoAgente(string de, string executavel, params string[] argumentos)
        {
            string pasta = Instalado(executavel), origem = Directory.CreateDirectory(Path.Combine(raiz, de)).FullName;
            if (origem != pasta)
            {
                File.Copy(Path.Combine(pasta, executavel), Path.Combine(origem, executavel));
                File.WriteAllText(Path.Combine(origem, "relatorio.txt"), "trabalho");
            }
            Assert.Equal(0, Terminar(Iniciar(Path.Combine(origem, executavel), string.Join(" ", argumentos.Select(a => $"\"{a}\"")), PathComStubs), 30000));
            Assert.True(agente.WaitForExit(5000));
            Assert.Empty(Arquivos(Path.Combine(Estado, "tasks")));
            Assert.Empty(Arquivos(Path.Combine(Estado, "rules")));
            AssertDesinstalado();
            var prazo = DateTime.Now.AddSeconds(origem == pasta ? 10 : 4);
            while (Directory.Exists(origem) && DateTime.Now < prazo) System.Threading.Thread.Sleep(200);
            Assert.Equal(origem != pasta, Directory.Exists(origem));
        }

        [Fact]
        public void Desinstalacao_PassoQueFalhaNaoImpedeOsOutros()
        {
            string pasta = Instalado("NexusInstaller.exe");
            Assert.Equal(0, Terminar(Iniciar(Path.Combine(pasta, "NexusInstaller.exe"), "/desinstalar /quiet", "/usr/bin:/bin"), 30000));
            AssertDesinstalado();
        }

        void AssertDesinstalado()
        {
            foreach (var hive in Hives)
            {
                Assert.DoesNotContain("name=", File.ReadAllText(Path.Combine(PastaMono(hive, Run), "values.xml")));
                Assert.False(Directory.Exists(PastaMono(hive, Uninstall)));
            }
            Assert.Empty(Arquivos(Desktop));
            Assert.False(Directory.Exists(MenuIniciar));
        }

        // Lays down what an install leaves, through the stand-ins and the Mono registry's own files,
        // and starts the agent stand-in from the agent folder.
        string Instalado(string executavel)
        {
            string pasta = Directory.CreateDirectory(Path.Combine(raiz, "agente")).FullName;
            File.Copy(Path.Combine(Bin, "NexusInstaller.exe"), Path.Combine(pasta, executavel));
            File.Copy(Path.Combine(Bin, "NexusRemoteAgent.exe"), Path.Combine(pasta, "NexusRemoteAgent.exe"));
            foreach (var comando in new[] {
                "schtasks /create /tn NexusAgent_Startup /f", "schtasks /create /tn NexusAgentWatchdog /f",
                "netsh advfirewall firewall add rule \"name=AlnoLor Remote Agent Port 8090\"",
                "netsh advfirewall firewall add rule \"name=AlnoLor Remote Agent App\"" })
                Assert.Equal(0, Terminar(Iniciar(Path.Combine(Stubs, comando.Split(' ')[0]), comando.Substring(comando.IndexOf(' ') + 1), PathComStubs), 5000));
            foreach (var hive in Hives)
            {
                ValoresMono(hive, Run, "NexusRemoteAgent", "NexusWatchdog", "MIRINIARemoteAgent");
                ValoresMono(hive, Uninstall, "DisplayName");
            }
            foreach (var destino in new[] { Directory.CreateDirectory(Desktop).FullName, Directory.CreateDirectory(MenuIniciar).FullName })
                foreach (var atalho in Atalhos)
                    File.Copy(Path.Combine(Bin, atalho), Path.Combine(destino, atalho));
            agente = Process.Start(Path.Combine(pasta, "NexusRemoteAgent.exe"));
            return pasta;
        }

        static string PastaMono(string hive, string chave) => Path.Combine(hive, chave.ToLower().Replace('\\', '/'));

        static void ValoresMono(string hive, string chave, params string[] nomes)
        {
            string pasta = Directory.CreateDirectory(PastaMono(hive, chave)).FullName;
            File.WriteAllText(Path.Combine(pasta, "values.xml"),
                "<values>" + string.Concat(nomes.Select(n => $"<value name=\"{n}\" type=\"string\">x</value>")) + "</values>");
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
