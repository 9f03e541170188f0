using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Principal;

namespace NexusInstaller
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // ===============================================================
            // 📸 MODO CAPTURA DE SCREENSHOT PARA DOCUMENTAÇÃO
            // ===============================================================
            if (args != null && args.Length > 0)
            {
                foreach (var arg in args)
                {
                    // Arguments are trimmed and lower-cased, so "/Screenshot" and " /SCREENSHOT"
                    // also match.
                    string cleanArg = arg.Trim().ToLower();
                    // The screenshot switch is checked before the admin check and exits right
                    // after saving, so it never asks for elevation and never installs or
                    // uninstalls.
                    if (cleanArg == "/screenshot" || cleanArg == "-screenshot" || cleanArg == "--screenshot")
                    {
                        Application.EnableVisualStyles();
                        Application.SetCompatibleTextRenderingDefault(false);
                        
                        using (var form = new FormInstalador())
                        {
                            form.StartPosition = FormStartPosition.Manual;
                            form.Location = new System.Drawing.Point(100, 100);
                            form.Show();
                            // DoEvents together with the short sleep lets the form paint its
                            // controls before DrawToBitmap copies it. Without them the image can
                            // come out blank or half drawn.
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(300);
                            
                            var bmp = new System.Drawing.Bitmap(form.Width, form.Height);
                            form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, form.Width, form.Height));
                            
                            string outputPath = @"C:\Users\usuario\.gemini\antigravity\brain\b4abb51b-fbb2-420c-a6aa-a19611eabd12\installer_preview.png";
                            // Where that folder does not exist, the image is saved under its file name
                            // in the working folder instead of making Save throw.
                            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(outputPath))) outputPath = System.IO.Path.GetFileName(outputPath);
                            bmp.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        return;
                    }
                }
            }

            // ===============================================================
            // 🧹 DETECÇÃO DE MODO DE DESINSTALAÇÃO (/uninstall ou /desinstalar)
            // ===============================================================
            bool isUninstall = false;
            bool isQuiet = false;

            // Detectar pelo nome do próprio executável (ex: Desinstalador-Nexus.exe)
            string exeName = System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath).ToLower();
            // Any executable whose name contains "desinstal" starts in uninstall mode even without
            // arguments. An argument can turn uninstall mode on but never turns it off.
            if (exeName.Contains("desinstal"))
            {
                isUninstall = true;
            }

            if (args != null && args.Length > 0)
            {
                foreach (var arg in args)
                {
                    // Flags are independent, so uninstall and quiet can be given in any order and
                    // combination.
                    string cleanArg = arg.Trim().ToLower();
                    if (cleanArg == "/uninstall" || cleanArg == "-uninstall" || cleanArg == "--uninstall" ||
                        cleanArg == "/desinstalar" || cleanArg == "-desinstalar")
                    {
                        isUninstall = true;
                    }
                    if (cleanArg == "/quiet" || cleanArg == "-quiet" || cleanArg == "--quiet" ||
                        cleanArg == "/silent" || cleanArg == "-silent" || cleanArg == "/s" || cleanArg == "-s")
                    {
                        isQuiet = true;
                    }
                }
            }

            // Verifica se o aplicativo está rodando como Administrador
            bool isAdmin = false;
            // The identity is disposed after the check because it holds a Windows token handle.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }

            // Se não for admin, tenta reiniciar com privilégios de administrador (elevação UAC)
            if (!isAdmin)
            {
                try
                {
                    ProcessStartInfo proc = new ProcessStartInfo();
                    proc.UseShellExecute = true;
                    proc.FileName = Application.ExecutablePath;
                    // The original arguments are passed on unchanged so quiet or uninstall flags
                    // survive elevation. With no arguments, "/uninstall" is passed when the mode
                    // came only from the executable name, so the elevated copy still uninstalls
                    // even if it runs under another name.
                    proc.Arguments = args != null && args.Length > 0 ? string.Join(" ", args) : (isUninstall ? "/uninstall" : "");
                    proc.Verb = "runas"; // Solicita elevação de privilégio Admin
                    // This process does nothing further after starting the elevated copy. If the
                    // user declines the UAC prompt, Process.Start throws and the warning below is
                    // shown instead.
                    Process.Start(proc);
                }
                catch
                {
                    MessageBox.Show(
                        "O " + (isUninstall ? "desinstalador" : "instalador") + " precisa de privilégios de Administrador do Windows para gerenciar os serviços e o Firewall.\n\n" +
                        "Por favor, execute como Administrador.",
                        "Empresa Modelo — Permissão Necessária",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Roda como Administrador:
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                if (isUninstall)
                {
                    // Uninstall runs without a message loop; its MessageBoxes run their own modal
                    // loops.
                    ExecutarDesinstalacao(isQuiet);
                }
                else
                {
                    Application.Run(new FormInstalador());
                }
            }
        }

        // Motor simplificado de desinstalação (compartilhável)
        public static void ExecutarDesinstalacao(bool isQuiet)
        {
            // In quiet mode there is no confirmation and no message boxes at all, including the
            // final success or error notice.
            if (!isQuiet)
            {
                DialogResult confirm = MessageBox.Show(
                    "Deseja realmente desinstalar o Empresa Modelo Agent deste computador?\n\n" +
                    "Esta ação irá:\n" +
                    "• Encerrar o serviço de monitoramento e suporte remoto\n" +
                    "• Remover as regras do Windows Defender Firewall\n" +
                    "• Remover atalhos de chamado e o registro de programas\n" +
                    "• Excluir os arquivos do agente.",
                    "Empresa Modelo — Confirmação de Desinstalação",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (confirm != DialogResult.Yes)
                    return;
            }

            // Each step has its own catch, so a failure in one removal never stops the later ones.
            // A failed step is remembered and reported by this outer catch once all steps have run.
            bool etapaFalhou = false;
            try
            {
                // 1. Encerrar processos ativos (NexusRemoteAgent, wscript e variações)
                string[] processesToKill = { "NexusRemoteAgent", "MIRINIARemoteAgent", "MIRINIARemoteAgent_debug", "MIRINIARemoteAgent_test", "wscript" };
                // GetProcessesByName takes names without ".exe". A name with no running process
                // returns an empty array, so nothing happens for it.
                foreach (var pName in processesToKill)
                {
                    try
                    {
                        foreach (var p in Process.GetProcessesByName(pName))
                        {
                            // WaitForExit gives each killed process up to 1.5 s to end so it
                            // releases file locks before the folder is deleted. Kill failing, for
                            // example because the process already exited, is ignored.
                            try { p.Kill(); p.WaitForExit(1500); } catch { }
                        }
                    }
                    catch { etapaFalhou = true; }
                }

                // 2. Deletar tarefas agendadas do Windows (incluindo nome antigo do cliente para compatibilidade)
                string[] taskNames = { "NexusAgentWatchdog", "MIRINIAAgentWatchdog", "NexusAgent_Startup" };
                foreach (var taskName in taskNames)
                {
                    try
                    {
                        // With /f, schtasks deletes without prompting. A task that does not exist
                        // only makes schtasks fail, and that is ignored.
                        var pSchTask = Process.Start(new ProcessStartInfo("schtasks", $"/delete /tn \"{taskName}\" /f")
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        });
                        if (pSchTask != null) pSchTask.WaitForExit(1500);
                    }
                    catch { etapaFalhou = true; }
                }

                // 3. Remover regras antigas do Firewall do Windows (inclui nome antigo)
                try
                {
                    // The three netsh calls share one try, so if starting one of them throws, the
                    // rules after it are not removed.
                    var pFwNexus = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall delete rule name=\"AlnoLor Remote Agent Port 8090\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    if (pFwNexus != null) pFwNexus.WaitForExit(2000);

                    var pFwNexus2 = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall delete rule name=\"AlnoLor Remote Agent App\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    if (pFwNexus2 != null) pFwNexus2.WaitForExit(2000);

                    var pFwNexus3 = Process.Start(new ProcessStartInfo("netsh", "advfirewall firewall delete rule name=\"AlnoLor Remote Agent\"")
                    {
                        CreateNoWindow = true,
                        UseShellExecute = false
                    });
                    if (pFwNexus3 != null) pFwNexus3.WaitForExit(2000);
                }
                catch { etapaFalhou = true; }

                // 4. Remover entrada de Autorun no Registro do Windows
                try
                {
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (key != null)
                        {
                            // With false as the second argument, DeleteValue does not throw when
                            // the value is absent.
                            key.DeleteValue("NexusRemoteAgent", false);
                            key.DeleteValue("NexusWatchdog", false);
                            key.DeleteValue("MIRINIARemoteAgent", false);
                        }
                    }
                }
                catch { etapaFalhou = true; }

                // 4.1. Remover entrada de Autorun no Registro do Windows (HKLM para todos os usuários)
                try
                {
                    // Writing under HKLM needs the administrator rights secured in Main.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (key != null)
                        {
                            key.DeleteValue("NexusRemoteAgent", false);
                            key.DeleteValue("NexusWatchdog", false);
                            key.DeleteValue("MIRINIARemoteAgent", false);
                        }
                    }
                }
                catch { etapaFalhou = true; }
                try
                {
                    // The 64-bit and 32-bit registry views are both cleared, because an uninstall
                    // entry may have been written to either one depending on the writer's bitness.
                    using (var baseKey64 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var regKey = baseKey64.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                    {
                        if (regKey != null)
                        {
                            // With false as the second argument, DeleteSubKeyTree does not throw
                            // when the key is absent.
                            regKey.DeleteSubKeyTree("MIRINIARemoteAgent", false);
                        }
                    }
                }
                catch { etapaFalhou = true; }
                try
                {
                    using (var baseKey32 = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                    using (var regKey = baseKey32.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                    {
                        if (regKey != null)
                        {
                            regKey.DeleteSubKeyTree("MIRINIARemoteAgent", false);
                        }
                    }
                }
                catch { etapaFalhou = true; }
                try
                {
                    using (var hkcu = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true))
                    {
                        if (hkcu != null)
                        {
                            hkcu.DeleteSubKeyTree("MIRINIARemoteAgent", false);
                        }
                    }
                }
                catch { etapaFalhou = true; }

                // 5. Remover atalhos de Desktop e Menu Iniciar
                try
                {
                    string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    string lnkPath = System.IO.Path.Combine(desktopPath, "Abrir Chamado T.I.lnk");
                    string urlPath = System.IO.Path.Combine(desktopPath, "Abrir Chamado T.I (Web).url");

                    // The files are looked up under the desktop of the user running this process,
                    // which after elevation is the elevating account.
                    if (System.IO.File.Exists(lnkPath)) System.IO.File.Delete(lnkPath);
                    if (System.IO.File.Exists(urlPath)) System.IO.File.Delete(urlPath);

                    string programsMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                    string startMenuPath = System.IO.Path.Combine(programsMenuPath, "Empresa Modelo");
                    if (System.IO.Directory.Exists(startMenuPath))
                    {
                        // The whole start-menu folder is deleted recursively, including anything
                        // else placed inside it.
                        System.IO.Directory.Delete(startMenuPath, true);
                    }
                }
                catch { etapaFalhou = true; }

                // 6. Deletar a pasta do agente (Usando um script batch oculto para deletar assincronamente)
                string currentDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                // The trailing backslash is trimmed so the comparison with C:\Windows matches, and
                // so the quoted path handed to rmdir does not end in a backslash that would escape
                // the closing quote.
                // Only the agent folder, the one holding NexusRemoteAgent.exe, is deleted: run from any
                // other folder, such as Downloads, the uninstaller leaves that folder and its files alone.
                if (System.IO.Directory.Exists(currentDir) && !currentDir.Equals(@"C:\Windows", StringComparison.OrdinalIgnoreCase) &&
                    System.IO.File.Exists(System.IO.Path.Combine(currentDir, "NexusRemoteAgent.exe")))
                {
                    try
                    {
                        // The folder cannot be removed while this executable is still running from
                        // it, so a detached cmd waits first. The three local pings take about two
                        // seconds, by which time this process has returned and released its files.
                        string cmdScript = $"/c ping 127.0.0.1 -n 3 >nul & rmdir /s /q \"{currentDir}\"";
                        Process.Start(new ProcessStartInfo("cmd.exe", cmdScript)
                        {
                            CreateNoWindow = true,
                            UseShellExecute = false
                        });
                    }
                    catch { etapaFalhou = true; }
                }

                if (etapaFalhou) throw new Exception("nem todas as etapas da remoção foram concluídas.");

                // This message appears as soon as the delete command has been launched, before the
                // folder is actually gone.
                if (!isQuiet)
                {
                    MessageBox.Show(
                        "O Empresa Modelo Agent foi completamente desinstalado do computador com sucesso.\n\nTodos os serviços, regras de rede e atalhos foram removidos.",
                        "Empresa Modelo — Desinstalação Concluída",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (!isQuiet)
                {
                    MessageBox.Show("Erro durante a desinstalação: " + ex.Message, "Erro", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
