using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;

namespace Peepitos
{
    /// <summary>Un parámetro que se les reenvía tal cual a los scripts de siempre.</summary>
    internal class Par
    {
        public string Nombre;
        public object Valor;
    }

    internal static class Programa
    {
        private const string Titulo = "Peepitos Forever";

        private static string ExePath = Assembly.GetExecutingAssembly().Location;
        private static string ExeDir = Path.GetDirectoryName(ExePath);

        // --- Dónde deja Peepitos sus datos: lo que diga PEEPITOS_DATOS o, si no, la
        //     carpeta de siempre dentro de LocalAppData.
        private static string DirDatos()
        {
            // An empty variable counts as unset.
            string v = Environment.GetEnvironmentVariable("PEEPITOS_DATOS");
            if (!String.IsNullOrEmpty(v)) return v;

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PeepitosLauncher");
        }

        private static void Log(string msg)
        {
            try {
                Directory.CreateDirectory(DirDatos());
                // Written without a BOM. Any failure while logging is swallowed so it never hides
                // the real error.
                File.AppendAllText(Path.Combine(DirDatos(), "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [exe] " + msg + "\r\n", new UTF8Encoding(false));
            } catch (Exception) {}
        }

        private static void Aviso(string msg, MessageBoxIcon icono)
        {
            // If the box can't be shown, the exit code still carries the result.
            try { MessageBox.Show(msg, Titulo, MessageBoxButtons.OK, icono); } catch (Exception) {}
        }

        // --- Un Peepitos instalado es una carpeta con sus scripts dentro y algo que los
        //     arranque. Le doy mas de un sitio donde buscar, por si alguien lo movio.

        private static bool Instalado(string dir)
        {
            // Peepitos.ps1 alone is not enough. There must also be an app folder or
            // PeepitosLauncher.ps1.
            if (!File.Exists(Path.Combine(dir, "Peepitos.ps1"))) return false;
            return Directory.Exists(Path.Combine(dir, "app")) || File.Exists(Path.Combine(dir, "PeepitosLauncher.ps1"));
        }

        private static string Buscar(string dir, string nombre)
        {
            // The app subfolder wins over a loose file with the same name.
            string anidado = Path.Combine(Path.Combine(dir, "app"), nombre);
            if (File.Exists(anidado)) return anidado;
            string suelto = Path.Combine(dir, nombre);
            if (File.Exists(suelto)) return suelto;
            return null;
        }

        /// <summary>Miro si el parametro ya viene en la lista.</summary>
        private static bool Tiene(List<Par> pars, string nombre)
        {
            foreach (Par p in pars)
                if (String.Equals(p.Nombre, nombre, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Names match case-insensitively, as in PowerShell. An existing entry is overwritten
        /// rather than duplicated, so the list never holds the same name twice.
        /// </summary>
        private static void Poner(List<Par> pars, string nombre, object valor)
        {
            foreach (Par p in pars)
                if (String.Equals(p.Nombre, nombre, StringComparison.OrdinalIgnoreCase)) { p.Valor = valor; return; }
            pars.Add(new Par { Nombre = nombre, Valor = valor });
        }

        // --------------------------------------------------------------

        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Separo los recados de quien me abre de los parametros que se le pasan
            // a PowerShell. Un recado lleva dos guiones delante (--); un parametro, uno.
            string accion = null;
            string aDonde = null;                       // lo pide el desinstalador con --quitar
            List<Par> pars = new List<Par>();

            for (int i = 0; i < args.Length; i++) {
                string a = args[i];
                // Checked before the single-dash case, because every "--x" also starts with "-".
                // If several are given, the last one wins.
                if (a.StartsWith("--")) {
                    accion = a.Substring(2).ToLowerInvariant();
                    // --quitar always takes the next argument as the folder, even if it starts
                    // with a dash. If it is the last argument, aDonde stays null.
                    if (accion == "quitar" && i + 1 < args.Length) aDonde = args[++i];
                } else if (a.StartsWith("-") && a.Length > 1) {
                    Par p = new Par { Nombre = a.Substring(1) };
                    // A value is taken only if the next argument doesn't start with a dash. So
                    // "-Nivel -3" turns Nivel into a switch, and -3 is then read as a parameter of
                    // its own.
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("-")) p.Valor = args[++i];
                    else p.Valor = true;                // si no, es un interruptor
                    pars.Add(p);
                }
                // Lo que no tiene guion me lo ha colado alguien a mano. Lo dejo estar.
            }

            try {
                switch (accion) {
                    case "al-dia":
                        // Lo pongo al dia sin ventanas, pero solo si ya estoy instalado.
                        if (!Instalado(ExeDir)) {
                            Aviso("Peepitos no esta instalado en esta carpeta. Abre Peepitos.exe una vez para instalarlo.", MessageBoxIcon.Information);
                            return 1;
                        }
                        // These replace any value the caller passed for the same names.
                        Poner(pars, "SinVentana", true); Poner(pars, "SiJuegoCerrado", true); Poner(pars, "Silencioso", true);
                        return Correr(Path.Combine(ExeDir, "Peepitos.ps1"), pars, null);

                    case "radio":
                        {
                            string radio = Buscar(ExeDir, "PeepitosRadio.ps1");
                            if (radio != null) return Correr(radio, pars, null);
                            Aviso("No encuentro la radio. Abre Peepitos.exe para volver a instalar Peepitos.", MessageBoxIcon.Warning);
                            return 1;
                        }

                    case "desinstalar":
                        return Desinstalar(pars);

                    case "quitar":
                        // Me llama el desinstalador desde otra carpeta, que es la que va a borrar.
                        {
                            // Only the folder given after --quitar is searched, never ExeDir.
                            string d = aDonde != null ? Buscar(aDonde, "desinstalar.ps1") : null;
                            if (d != null) return Correr(d, pars, null);
                            Aviso("No encuentro el desinstalador de Peepitos.", MessageBoxIcon.Warning);
                            return 1;
                        }

                    case null:
                        // Yo mismo con doble clic. Si Peepitos no esta, lo instalo yo.
                        if (Instalado(ExeDir)) return Correr(Path.Combine(ExeDir, "Peepitos.ps1"), pars, null);
                        return Instalar(pars);

                    default:
                        Aviso("Peepitos.exe\r\n\r\n"
                            + "  (sin nada)   instala o abre Peepitos\r\n"
                            + "  --al-dia      lo pone al dia sin ventanas\r\n"
                            + "  --radio       abre la Radio Peepitos\r\n"
                            + "  --desinstalar lo quita de este ordenador",
                            MessageBoxIcon.Information);
                        return 0;
                }
            } catch (Exception ex) {
                Log("ERROR: " + ex.ToString());
                Aviso("No he podido abrir Peepitos:\r\n\r\n" + ex.Message + "\r\n\r\nSi se repite, pasale a Nacho este archivo:\r\n" + Path.Combine(DirDatos(), "log.txt"), MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Ejecuto un script por dentro, en un runspace propio.
        /// Va en un thread STA porque un thread normal no puede abrir ventanas y los
        /// scripts abren varias.
        /// </summary>
        private static int Correr(string script, List<Par> pars, Action<string> info)
        {
            InitialSessionState iss = InitialSessionState.CreateDefault();
            // Lets the extracted scripts run whatever the machine's policy is. If setting it
            // fails, the default policy stays.
            try { iss.ExecutionPolicy = Microsoft.PowerShell.ExecutionPolicy.Bypass; } catch (Exception) {}

            Runspace rs = RunspaceFactory.CreateRunspace(iss);
            try {
                // The scripts open windows, which need STA. ReuseThread keeps every call on that
                // same thread.
                rs.ApartmentState = ApartmentState.STA;
                rs.ThreadOptions = PSThreadOptions.ReuseThread;
                rs.Open();

                using (PowerShell ps = PowerShell.Create()) {
                    ps.Runspace = rs;
                    // The second argument runs the script in its own local scope.
                    ps.AddCommand(script, true);
                    foreach (Par p in pars) {
                        // Any bool, true or false, goes in as a bare switch with no value.
                        if (p.Valor is bool) ps.AddParameter(p.Nombre);
                        else ps.AddParameter(p.Nombre, p.Valor);
                    }

                    // Los mensajes (Write-Information) los saco aqui en vivo, para que la
                    // ventanita de "Instalando Peepitos" vaya contando lo que pasa.
                    if (info != null) {
                        ps.Streams.Information.DataAdded += (s, e) => {
                            try {
                                // e.Index points at the record just added. A null message is
                                // turned into an empty string, and empty ones are not reported.
                                string msg = ps.Streams.Information[e.Index].MessageData == null ? "" : ps.Streams.Information[e.Index].MessageData.ToString();
                                if (msg.Length > 0) info(msg);
                            } catch (Exception) {}
                        };
                    }

                    try {
                        ps.Invoke();
                    } catch (RuntimeException ex) {
                        // Lo que ha fallado es el propio script: me lo quedo escrito
                        // antes de pasarle el error al de al lado.
                        Log("El script " + Path.GetFileName(script) + " ha fallado: " + ex.Message);
                        throw new Exception(ex.Message);
                    }

                    // Non-terminating errors are only logged. They never change the return code.
                    foreach (ErrorRecord er in ps.Streams.Error)
                        Log(Path.GetFileName(script) + ": " + er.ToString());

                    // LASTEXITCODE is only set if the script calls exit or runs a native program.
                    // If it is missing or not a number, the result is 0.
                    object code = rs.SessionStateProxy.GetVariable("LASTEXITCODE");
                    int n; return (code != null && Int32.TryParse(code.ToString(), out n)) ? n : 0;
                }
            } finally { if (rs != null) rs.Dispose(); }
        }

        /// <summary>Saco un recurso que va dentro del exe y lo escribo en una carpeta.</summary>
        private static void Sacar(string recurso, string destino)
        {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(recurso)) {
                // A missing resource means the script can't be extracted, so this stops before
                // anything runs.
                if (s == null) throw new Exception("Este Peepitos.exe esta incompleto (falta " + recurso + "). Vuelve a bajarlo.");
                using (FileStream f = File.Create(destino)) s.CopyTo(f);
            }
        }

        // --- La instalación: este .exe trae los scripts dentro y ejecuta instalar.ps1.

        private static int Instalar(List<Par> pars)
        {
            // This must be read before Poner forces Silencioso to true below. Otherwise the
            // progress window and the message boxes would never show.
            bool silencioso = Tiene(pars, "Silencioso");

            // Los scripts se sacan a una carpeta temporal y se ejecutan de ahi; la
            // carpeta se borra al terminar.
            string work = Path.Combine(Path.GetTempPath(), "peepitos-inst-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);

            try {
                Sacar("instalar.ps1", Path.Combine(work, "instalar.ps1"));
                Sacar("Peepitos.ps1", Path.Combine(work, "Peepitos.ps1"));
                Sacar("instalar.json", Path.Combine(work, "instalar.json"));

                string resultado = Path.Combine(work, "resultado.txt");

                // An -Exe given by the caller is kept. Resultado and Silencioso are always
                // overwritten.
                if (!Tiene(pars, "Exe")) Poner(pars, "Exe", ExePath);
                Poner(pars, "Resultado", resultado);
                Poner(pars, "Silencioso", true);       // un exe no puede salir escribiendo a una consola

                int codigo = 0;
                Exception fallo = null;
                string script = Path.Combine(work, "instalar.ps1");

                if (silencioso) {
                    try { codigo = Correr(script, pars, null); } catch (Exception ex) { fallo = ex; }
                } else {
                    using (Progreso win = new Progreso()) {
                        // The worker starts only once the form is shown, so its handle exists.
                        // Estado and Cerrar do nothing while IsHandleCreated is false, and Cerrar
                        // would then never close the window.
                        win.Shown += (s, e) => {
                            Thread t = new Thread(() => {
                                try { codigo = Correr(script, pars, win.Estado); } catch (Exception ex) { fallo = ex; }
                                win.Cerrar();
                            });
                            // The script runs on its own STA thread so the UI thread stays free to
                            // pump messages. It is a background thread, so it never keeps the
                            // process alive on its own.
                            t.SetApartmentState(ApartmentState.STA);
                            t.IsBackground = true;
                            t.Start();
                        };
                        Application.Run(win);
                    }
                }

                string estado = ""; string final = ""; string texto = "";
                if (File.Exists(resultado)) {
                    string[] l = File.ReadAllText(resultado, Encoding.UTF8).Replace("\r\n", "\n").Split('\n');
                    if (l.Length > 0) estado = l[0].Trim();
                    if (l.Length > 1) final = l[1].Trim();
                    if (l.Length > 2) texto = String.Join("\r\n", l, 2, l.Length - 2).Trim();
                }

                // All three must hold. A script that exits 0 without writing OK still counts as a
                // failure.
                bool ok = fallo == null && codigo == 0 && estado == "OK";

                if (fallo != null) {
                    Log("ERROR al instalar: " + fallo.Message);
                    texto = "No he podido instalar Peepitos:\r\n\r\n" + fallo.Message;
                } else if (!ok && texto.Length == 0) {
                    texto = "No he podido instalar Peepitos. Mira el registro: " + Path.Combine(DirDatos(), "log.txt");
                }

                if (!silencioso && texto.Length > 0)
                    Aviso(texto, ok ? MessageBoxIcon.Information : MessageBoxIcon.Error);

                // La instalacion ya esta hecha, asi que ya se puede abrir lo instalado.
                if (ok && !silencioso && final.Length > 0 && File.Exists(final)) {
                    ProcessStartInfo start = new ProcessStartInfo(final);
                    start.WorkingDirectory = Path.GetDirectoryName(final);
                    start.UseShellExecute = false;
                    Process.Start(start);
                }

                return ok ? 0 : 1;

            } finally {
                // The temporary folder is removed on every exit, including failures. If it can't
                // be deleted, it is left behind.
                try { Directory.Delete(work, true); } catch (Exception) {}
            }
        }

        // --------------------------------------------------------------
        // Quitar Peepitos. El script de quitar esta dentro de la propia carpeta que
        // vamos a borrar, asi que para poder borrarla hay que copiarse a si mismo en
        // un temporal y lanzarlo desde alli.

        private static int Desinstalar(List<Par> pars)
        {
            if (!Instalado(ExeDir) || Buscar(ExeDir, "desinstalar.ps1") == null) {
                // Si no hay nada instalado, no me invento que lo he quitado.
                Aviso("Peepitos no esta instalado en esta carpeta, asi que no hay nada que quitar.", MessageBoxIcon.Information);
                return 1;
            }

            string temp = Path.Combine(Path.GetTempPath(), "Peepitos-quitar-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            string copia = Path.Combine(temp, "Peepitos.exe");
            File.Copy(ExePath, copia, true);

            // The copy needs the original folder, because its own ExeDir will be the temporary
            // one. Every parameter is passed on again in the -Name value form that Main parses.
            StringBuilder args = new StringBuilder("--quitar " + Citar(ExeDir));
            foreach (Par p in pars) {
                args.Append(" -" + p.Nombre);
                if (!(p.Valor is bool)) args.Append(" " + Citar(Convert.ToString(p.Valor)));
            }

            ProcessStartInfo psi = new ProcessStartInfo(copia, args.ToString());
            psi.WorkingDirectory = temp;
            psi.UseShellExecute = false;
            // This returns 0 as soon as the copy starts, without waiting for it to finish.
            Process.Start(psi);
            return 0;
        }

        /// <summary>Pongo un valor entre comillas para la linea de comandos, escapando comillas y barras.</summary>
        private static string Citar(string s)
        {
            // Builds one argument the way the Windows command-line parser reads it back.
            // Backslashes are only special before a quote: a run of n backslashes followed by a
            // quote becomes 2n+1 backslashes and the quote, so a\"b becomes "a\\\"b".
            StringBuilder sb = new StringBuilder("\"");
            int barras = 0;
            foreach (char c in s ?? "") {
                if (c == '\\') { barras++; continue; }
                if (c == '"') sb.Append('\\', barras * 2 + 1);
                else sb.Append('\\', barras);
                barras = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so they don't escape the closing quote. For
            // example, C:\Peepitos\ becomes "C:\Peepitos\\".
            sb.Append('\\', barras * 2);
            return sb.Append('"').ToString();
        }
    }

    // --- La ventanita de cuando me instalo, para que no se vea una consola negra.

    internal class Progreso : Form
    {
        private Label estado;

        public Progreso()
        {
            Text = "Instalar Peepitos";
            ClientSize = new Size(440, 150);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ControlBox = false;          // no me la cierran a medias
            BackColor = Color.White;
            Font = new Font("Segoe UI", 10F);

            // El icono del propio exe.
            try {
                Icon ic = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
                if (ic != null) {
                    Icon = ic;                      // el de la barra de titulo y la barra de tareas
                    PictureBox pic = new PictureBox();
                    // Asks for the 48x48 image. Icon picks the closest size the file contains.
                    pic.Image = new Icon(ic, 48, 48).ToBitmap();
                    pic.SizeMode = PictureBoxSizeMode.Zoom;
                    pic.Location = new Point(18, 18); pic.Size = new Size(56, 56);
                    Controls.Add(pic);
                }
            } catch (Exception) {}

            Label arriba = new Label();
            arriba.Text = "Instalando Peepitos...";
            arriba.Font = new Font("Segoe UI Semibold", 13F);
            arriba.AutoSize = true;
            arriba.Location = new Point(86, 20);
            Controls.Add(arriba);

            estado = new Label();
            estado.Text = "Un momento, que lo estoy dejando todo listo.";
            estado.ForeColor = Color.FromArgb(90, 90, 90);
            estado.AutoSize = false;
            estado.AutoEllipsis = true;
            estado.Location = new Point(88, 52); estado.Size = new Size(336, 24);
            Controls.Add(estado);

            ProgressBar barra = new ProgressBar();
            barra.Style = ProgressBarStyle.Marquee;   // una raya corriendo: no cuento porcentajes que no son ciertos
            barra.MarqueeAnimationSpeed = 30;
            barra.Location = new Point(20, 100); barra.Size = new Size(400, 16);
            Controls.Add(barra);
        }

        public void Estado(string texto)
        {
            try {
                // Called from the worker thread, so the change is posted to the UI thread. If the
                // form is already gone, the call is ignored.
                if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => estado.Text = texto));
            } catch (Exception) {}
        }

        public void Cerrar()
        {
            try {
                if (IsHandleCreated) BeginInvoke((MethodInvoker)(() => Close()));
            } catch (Exception) {}
        }
    }
}
