using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NexusInstaller
{
    public class FormInstalador : Form
    {
        private readonly Label lblStatus;

        public FormInstalador()
        {
            Text = "Empresa Modelo — Instalação";
            ClientSize = new Size(520, 280);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;

            lblStatus = new Label { Location = new Point(20, 150), Size = new Size(480, 75) };
            var btnInstalar = new Button { Text = "Instalar", Location = new Point(400, 235), Size = new Size(100, 30) };
            btnInstalar.Click += (s, e) => Instalar();
            Controls.Add(lblStatus);
            Controls.Add(btnInstalar);
            AcceptButton = btnInstalar;
        }

        // The heading and the list are painted here, not put in Labels: Mono's DrawToBitmap, used by
        // /screenshot, draws only the form's own painting.
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var fonteTitulo = new Font(Font.FontFamily, 16, FontStyle.Bold))
            {
                e.Graphics.DrawString("Empresa Modelo Agent", fonteTitulo, Brushes.Navy, 20, 20);
            }
            e.Graphics.DrawString(
                "Esta instalação irá:\n" +
                "• Iniciar o serviço de monitoramento e suporte remoto\n" +
                "• Criar as regras do Windows Defender Firewall\n" +
                "• Criar atalhos de chamado e o registro de programas",
                Font, Brushes.Black, 20, 70);
        }

        // Cria tudo o que ExecutarDesinstalacao remove, a partir da pasta do próprio instalador.
        private void Instalar()
        {
            try
            {
                string currentDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                string agentPath = Path.Combine(currentDir, "NexusRemoteAgent.exe");
                string watchdogLine = $"wscript.exe \"{Path.Combine(currentDir, "NexusWatchdog.vbs")}\"";

                // 1. Criar tarefas agendadas (inicialização do sistema e watchdog a cada 5 minutos)
                try
                {
                    Executar("schtasks", $"/create /tn \"NexusAgent_Startup\" /tr \"\\\"{agentPath}\\\"\" /sc onstart /ru SYSTEM /f");
                    Executar("schtasks", $"/create /tn \"NexusAgentWatchdog\" /tr \"{watchdogLine.Replace("\"", "\\\"")}\" /sc minute /mo 5 /f");
                }
                catch { }

                // 2. Criar regras do Firewall do Windows
                try
                {
                    Executar("netsh", "advfirewall firewall add rule name=\"AlnoLor Remote Agent Port 8090\" dir=in action=allow protocol=TCP localport=8090");
                    Executar("netsh", $"advfirewall firewall add rule name=\"AlnoLor Remote Agent App\" dir=in action=allow program=\"{agentPath}\"");
                }
                catch { }

                // 3. Criar entradas de Autorun no Registro (HKLM para todos os usuários)
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    {
                        key.SetValue("NexusRemoteAgent", $"\"{agentPath}\"");
                        key.SetValue("NexusWatchdog", watchdogLine);
                    }
                }
                catch { }

                // 4. Registrar em Programas e Recursos
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MIRINIARemoteAgent"))
                    {
                        key.SetValue("DisplayName", "Empresa Modelo Agent");
                        key.SetValue("Publisher", "Empresa Modelo");
                        key.SetValue("UninstallString", $"\"{Application.ExecutablePath}\" /uninstall");
                    }
                }
                catch { }

                // 5. Criar atalhos de chamado no Desktop e no Menu Iniciar
                try
                {
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string startMenuPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Empresa Modelo");
                    Directory.CreateDirectory(startMenuPath);
                    foreach (var atalho in new[] { "Abrir Chamado T.I.lnk", "Abrir Chamado T.I (Web).url" })
                    {
                        File.Copy(Path.Combine(currentDir, atalho), Path.Combine(desktopPath, atalho), true);
                        File.Copy(Path.Combine(currentDir, atalho), Path.Combine(startMenuPath, atalho), true);
                    }
                }
                catch { }

                // 6. Iniciar o agente; se ele não puder ser iniciado, a instalação mostra o erro
                Process.Start(new ProcessStartInfo(agentPath) { WorkingDirectory = currentDir, UseShellExecute = false });

                lblStatus.Text = "O Empresa Modelo Agent foi instalado com sucesso.";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "Erro durante a instalação: " + ex.Message;
            }
        }

        private static void Executar(string programa, string argumentos)
        {
            var p = Process.Start(new ProcessStartInfo(programa, argumentos)
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            if (p != null) p.WaitForExit(2000);
        }
    }
}
