// Stand-in for Windows PowerShell's hosting API (System.Management.Automation), which Mono lacks
// and no registry serves for net48. It holds only what Peepitos.exe calls. Each Invoke hands the
// script to PowerShell 7 (pwsh on PATH) in a process of its own and reads back, line by line, its
// Information and Error records, how it ended and its LASTEXITCODE.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Management.Automation.Runspaces;

namespace Microsoft.PowerShell
{
    public enum ExecutionPolicy { Default, Bypass }
}

namespace System.Management.Automation.Runspaces
{
    public enum PSThreadOptions { Default, ReuseThread }

    public class InitialSessionState
    {
        public Microsoft.PowerShell.ExecutionPolicy ExecutionPolicy { get; set; }
        public static InitialSessionState CreateDefault() { return new InitialSessionState(); }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(InitialSessionState iss) { return new Runspace(iss); }
    }

    /// <summary>Aqui no hay nada que abrir: cada Invoke arranca su propio pwsh con estos ajustes.</summary>
    public class Runspace : IDisposable
    {
        internal readonly InitialSessionState Sesion;
        internal Runspace(InitialSessionState iss) { Sesion = iss; SessionStateProxy = new SessionStateProxy(); }
        public ApartmentState ApartmentState { get; set; }
        public PSThreadOptions ThreadOptions { get; set; }
        public SessionStateProxy SessionStateProxy { get; private set; }
        public void Open() {}
        public void Dispose() {}
    }
}

namespace System.Management.Automation
{
    public class SessionStateProxy
    {
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public object GetVariable(string name) { object v; return Variables.TryGetValue(name, out v) ? v : null; }
    }

    public class DataAddedEventArgs : EventArgs
    {
        public int Index { get; private set; }
        internal DataAddedEventArgs(int index) { Index = index; }
    }

    public class PSDataCollection<T> : IEnumerable<T>
    {
        private readonly List<T> datos = new List<T>();
        public event EventHandler<DataAddedEventArgs> DataAdded;
        public T this[int index] { get { return datos[index]; } }

        public void Add(T item)
        {
            datos.Add(item);
            EventHandler<DataAddedEventArgs> h = DataAdded;
            if (h != null) h(this, new DataAddedEventArgs(datos.Count - 1));
        }

        public IEnumerator<T> GetEnumerator() { return datos.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class InformationRecord
    {
        public object MessageData { get; private set; }
        internal InformationRecord(object messageData) { MessageData = messageData; }
    }

    public class ErrorRecord
    {
        private readonly string mensaje;
        internal ErrorRecord(string mensaje) { this.mensaje = mensaje; }
        public override string ToString() { return mensaje; }
    }

    public class RuntimeException : Exception
    {
        public RuntimeException(string message) : base(message) {}
    }

    public class PSDataStreams
    {
        public readonly PSDataCollection<InformationRecord> Information = new PSDataCollection<InformationRecord>();
        public readonly PSDataCollection<ErrorRecord> Error = new PSDataCollection<ErrorRecord>();
    }

    public class PowerShell : IDisposable
    {
        // El script me manda cada registro en una linea: \u0001, una letra (I informacion, E error,
        // C acabado con su LASTEXITCODE, X error que lo para) y el texto en base64, que asi no hay
        // caracter que lo rompa. Los nombres y valores de los parametros le llegan igual.
        private const string Envoltorio =
            "function Desde64($t) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($t)) }\n"
            + "function Anota($c, $t) { [Console]::Out.WriteLine([string][char]1 + $c + [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes([string]$t))) }\n"
            + "$p = @{}\n"
            + "<PARAMETROS>"
            + "try {\n"
            + "  <LLAMADA> @p 2>&1 6>&1 | ForEach-Object {\n"
            + "    if ($_ -is [System.Management.Automation.InformationRecord]) { Anota I $_.MessageData }\n"
            + "    elseif ($_ -is [System.Management.Automation.ErrorRecord]) { Anota E $_ }\n"
            + "  }\n"
            + "  Anota C $global:LASTEXITCODE\n"
            + "} catch { Anota X $_.Exception.Message }\n";

        private string comando;
        private bool local;
        private readonly StringBuilder parametros = new StringBuilder();

        public Runspace Runspace { get; set; }
        public PSDataStreams Streams { get; private set; }

        private PowerShell() { Streams = new PSDataStreams(); }
        public static PowerShell Create() { return new PowerShell(); }

        public PowerShell AddCommand(string command, bool useLocalScope)
        {
            comando = command; local = useLocalScope;
            return this;
        }

        /// <summary>Sin valor es un interruptor.</summary>
        public PowerShell AddParameter(string name) { return AddParameter(name, true); }

        public PowerShell AddParameter(string name, object value)
        {
            string v = value is bool ? ((bool)value ? "$true" : "$false") : Texto(Convert.ToString(value));
            parametros.Append("$p[" + Texto(name) + "] = " + v + "\n");
            return this;
        }

        /// <summary>El texto como expresion de PowerShell que lo devuelve tal cual.</summary>
        private static string Texto(string s) { return "(Desde64 '" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")) + "')"; }

        public void Invoke()
        {
            // Con useLocalScope va en un ambito propio (&); sin el, en el de la sesion (.).
            string envoltorio = Envoltorio.Replace("<PARAMETROS>", parametros.ToString())
                .Replace("<LLAMADA>", (local ? "& " : ". ") + Texto(comando));
            string args = "-NoProfile -NonInteractive -OutputFormat Text"
                + (Runspace.Sesion.ExecutionPolicy == Microsoft.PowerShell.ExecutionPolicy.Bypass ? " -ExecutionPolicy Bypass" : "")
                + " -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(envoltorio));
            ProcessStartInfo psi = new ProcessStartInfo("pwsh", args);
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;

            using (Process pwsh = Process.Start(psi)) {
                pwsh.StandardInput.Close();
                bool acabado = false;
                string fallo = null, linea;
                // Leo hasta el registro final y no hasta el fin de la salida: el juego que abra
                // el script hereda esa salida y la tendria abierta mientras juegan.
                while (!acabado && (linea = pwsh.StandardOutput.ReadLine()) != null) {
                    if (linea.Length < 2 || linea[0] != '\u0001') continue;
                    string dato = Encoding.UTF8.GetString(Convert.FromBase64String(linea.Substring(2)));
                    switch (linea[1]) {
                        case 'I': Streams.Information.Add(new InformationRecord(dato)); break;
                        case 'E': Streams.Error.Add(new ErrorRecord(dato)); break;
                        case 'X': fallo = dato; acabado = true; break;
                        case 'C':
                            int n;
                            Runspace.SessionStateProxy.Variables["LASTEXITCODE"] = dato.Length == 0 ? null : Int32.TryParse(dato, out n) ? (object)n : dato;
                            acabado = true;
                            break;
                    }
                }
                pwsh.WaitForExit();
                if (fallo != null) throw new RuntimeException(fallo);
                if (!acabado) throw new RuntimeException("PowerShell ha terminado sin acabar " + comando + " (codigo " + pwsh.ExitCode + ").");
            }
        }

        public void Dispose() {}
    }
}
