/*
 * Bootstraps a separate installer executable: on load it checks for the executable under the
 * user's roaming application data and compares its major.minor file version with a version text
 * fetched over HTTP. If the executable is missing or the versions differ, it downloads a zip and
 * unpacks it over that folder. It then starts the executable with a category argument and closes
 * itself. On failure it shows the message and still tries to launch any installer already present.
 * The static path fields tie every step to the same folder.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;

namespace SmartNavigator.Setup
{
    public partial class frmSetup : Form
    {
        /// <summary>
        /// Passed to the launched installer as the value of its --category argument.
        /// </summary>
        private const string Categoria = "SmartNavigator";

        // Paths do Dravevan.Installer (categoria SmartNavigator)
        private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SMARTNAVIGATOR_BASE_URL") ?? "https://downloads.example/SmartNavigator/Deploy";
        /// <summary>
        /// Built from BaseUrl once, when the type is first used, so the environment variable must
        /// be set before the process starts to change these URLs.
        /// </summary>
        private static readonly string InstallerZipUrl = $"{BaseUrl}/DravevanInstaller.zip";
        private static readonly string InstallerVersionUrl = $"{BaseUrl}/DravevanInstallerVersao.txt";
        /// <summary>
        /// Install folder: BaixarEInstalar copies into it, GetLocalVersion reads the exe inside it,
        /// and both launch paths start that exe.
        /// </summary>
        private static readonly string InstallerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "vendor.example", "Dravevan.Installer");
        private static readonly string InstallerExePath = Path.Combine(InstallerPath, "Dravevan.Installer.exe");

        private Label lblTitulo;
        private Label lblStatus;
        private ProgressBar progressBar;
        private System.ComponentModel.IContainer components;

        public frmSetup()
        {
            InitializeComponent();
            ConfigurarFormulario();
            ConfigurarControles();
            // The flow starts on Load, after the constructor has created the label that
            // AtualizarStatus writes to.
            this.Load += async (s, e) => await ExecutarFluxo();
        }

        private void ConfigurarFormulario()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var versionText = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0";
            this.Text = $"Smart Navigator Setup v{versionText}";
            this.Size = new Size(450, 250);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(30, 30, 30);
        }

        private void ConfigurarControles()
        {
            lblTitulo = new Label
            {
                Text = "Smart Navigator Setup",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                ForeColor = Color.FromArgb(79, 195, 247),
                AutoSize = true,
                Location = new Point(20, 20)
            };
            this.Controls.Add(lblTitulo);

            lblStatus = new Label
            {
                Text = "Verificando Dravevan Installer...",
                Font = new Font("Segoe UI", 11),
                ForeColor = Color.FromArgb(200, 200, 200),
                Location = new Point(20, 80),
                Size = new Size(400, 30)
            };
            this.Controls.Add(lblStatus);

            progressBar = new ProgressBar
            {
                Location = new Point(20, 120),
                Size = new Size(400, 30),
                Style = ProgressBarStyle.Marquee
            };
            this.Controls.Add(progressBar);
        }

        private async Task ExecutarFluxo()
        {
            try
            {
                // Verifica se Dravevan.Installer existe
                if (File.Exists(InstallerExePath))
                {
                    // Verifica se precisa atualizar
                    var localVersion = GetLocalVersion();
                    // Any failure in GetOnlineVersionAsync yields "Offline", which keeps the
                    // existing install instead of forcing a download.
                    var onlineVersion = await GetOnlineVersionAsync();

                    // Both sides are cut to major.minor, so a local 1.4.2 and an online 1.4.9
                    // count as equal. Any difference triggers a reinstall, including an online
                    // version lower than the local one.
                    if (onlineVersion != "Offline" && localVersion != onlineVersion)
                    {
                        AtualizarStatus("Atualizando Dravevan Installer...");
                        await BaixarEInstalar();
                    }
                    else
                    {
                        AtualizarStatus("Dravevan Installer encontrado. Abrindo...");
                    }
                }
                else
                {
                    // Instala o Dravevan.Installer
                    AtualizarStatus("Instalando Dravevan Installer...");
                    await BaixarEInstalar();
                }

                // Abre o Installer com a categoria
                AtualizarStatus("Iniciando Smart Navigator Installer...");
                // Short pause so the final status is visible before the form closes.
                await Task.Delay(500);

                // Rechecked because the zip may not contain the exe at this path. If it is absent,
                // the form closes without launching anything.
                if (File.Exists(InstallerExePath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = InstallerExePath,
                        Arguments = $"--category={Categoria}",
                        UseShellExecute = true
                    };
                    Process.Start(psi);
                }

                this.Close();
            }
            catch (Exception ex)
            {
                // Stops the marquee animation and shows an empty bar once an error is displayed.
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.Value = 0;
                AtualizarStatus("Erro: " + ex.Message);

                // Tenta abrir o Installer mesmo com erro
                if (File.Exists(InstallerExePath))
                {
                    // Gives the user two seconds to read the error before the installer opens.
                    await Task.Delay(2000);
                    var psi = new ProcessStartInfo
                    {
                        FileName = InstallerExePath,
                        Arguments = $"--category={Categoria}",
                        UseShellExecute = true
                    };
                    // A launch failure is caught separately, so its message replaces the first
                    // error and the form stays open.
                    try
                    {
                        Process.Start(psi);
                        this.Close();
                    }
                    catch (Exception startEx)
                    {
                        AtualizarStatus("Erro: " + startEx.Message);
                    }
                }
            }
        }

        private string GetLocalVersion()
        {
            try
            {
                var version = FileVersionInfo.GetVersionInfo(InstallerExePath).FileVersion ?? "0.0";
                var parts = version.Split('.');
                return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : "0.0";
            }
            catch
            {
                return "0.0";
            }
        }

        private async Task<string> GetOnlineVersionAsync()
        {
            try
            {
                using var client = new HttpClient();
                // Ten-second limit. A timeout lands in the catch and becomes "Offline".
                client.Timeout = TimeSpan.FromSeconds(10);
                var versao = await client.GetStringAsync(InstallerVersionUrl);
                versao = versao.Trim();
                var parts = versao.Split('.');
                // A value with no dot is returned whole, e.g. "5" stays "5". It never equals the
                // local "x.y" string, so it forces a reinstall.
                return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : versao;
            }
            catch
            {
                return "Offline";
            }
        }

        private async Task BaixarEInstalar()
        {
            // Working folder under the temp directory. It holds the downloaded zip and the
            // extraction folder, and it is deleted at the end.
            var tempPath = Path.Combine(Path.GetTempPath(), "SmartNavigatorSetup");
            var zipPath = Path.Combine(tempPath, "DravevanInstaller.zip");

            Directory.CreateDirectory(tempPath);
            Directory.CreateDirectory(InstallerPath);

            using var client = new HttpClient();

            // Baixa a versão mais recente
            var zipBytes = await client.GetByteArrayAsync(InstallerZipUrl);
            // The whole zip is held in memory and then written, replacing any earlier download at
            // the same path.
            File.WriteAllBytes(zipPath, zipBytes);

            // Extrai para um diretório temporário
            AtualizarStatus("Extraindo arquivos...");
            var extractPath = Path.Combine(tempPath, "extracted");
            // ExtractToDirectory throws if a target file already exists, so a leftover extraction
            // from an earlier run is removed first.
            if (Directory.Exists(extractPath))
            {
                Directory.Delete(extractPath, recursive: true);
            }
            ZipFile.ExtractToDirectory(zipPath, extractPath);

            // Copia para o destino final
            CopiarDiretorio(extractPath, InstallerPath);

            // Cleanup
            try { Directory.Delete(tempPath, recursive: true); } catch { }

            AtualizarStatus("Dravevan Installer instalado com sucesso!");
        }

        private void CopiarDiretorio(string origem, string destino)
        {
            // Merges recursively. Same-named files are overwritten, while files in the destination
            // that the source lacks stay in place.
            Directory.CreateDirectory(destino);

            foreach (var arquivo in Directory.GetFiles(origem))
            {
                var destinoArquivo = Path.Combine(destino, Path.GetFileName(arquivo));
                File.Copy(arquivo, destinoArquivo, overwrite: true);
            }

            foreach (var diretorio in Directory.GetDirectories(origem))
            {
                var destinoDir = Path.Combine(destino, Path.GetFileName(diretorio));
                CopiarDiretorio(diretorio, destinoDir);
            }
        }

        private void AtualizarStatus(string texto)
        {
            // Label writes must happen on the thread that created the control. Invoke runs the
            // assignment there and waits for it when called from another thread.
            if (InvokeRequired)
            {
                Invoke(() => lblStatus.Text = texto);
                return;
            }
            lblStatus.Text = texto;
        }

        protected override void Dispose(bool disposing)
        {
            // components is the container made in InitializeComponent. The controls added in
            // ConfigurarControles sit in Controls and are disposed by the base Form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// The Text and size set here are overwritten by ConfigurarFormulario, which runs right
        /// after this in the constructor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(450, 250);
            Text = "Smart Navigator Setup";
        }

        #endregion
    }
}
