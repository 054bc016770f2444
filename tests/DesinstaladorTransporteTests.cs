/*
 * Each test gets its own temporary folder, where exchange.sh builds an Exchange installation for a
 * given version, and then runs DesinstaladorTransporte.exe under mono with MONO_REGISTRY_PATH
 * pointing at that folder. The tests check three things: the exit code, the standard output, and
 * the agents.config left in the bin subfolder. Mono keeps that registry as files under
 * LocalMachine, so a test can break the installation by editing or deleting those folders before
 * the run. Dispose deletes the whole folder after each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ObvoVik.Exchange.TransportAgent
{
    // Cada prueba arranca DesinstaladorTransporte.exe con mono sobre un Exchange sustituto (stubs/exchange.sh)
    public class DesinstaladorTransporteTests : IDisposable
    {
        private const string ROUTING = "ObvoVik for Exchange Servers Routing Agent";
        private const string SMTP = "ObvoVik for Exchange Servers SMTP Agent";
        private const string OTRO = "Transport Rule Agent";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own folder and
        /// registry, and tests cannot see each other's changes.
        /// </summary>
        private readonly string m_Carpeta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        // Ejecuta un fichero de la carpeta de las pruebas, con el registro de Mono en m_Carpeta
        private string Ejecutar(string Proceso, string Fichero, string Parametros, out int ExitCode)
        {
            string ruta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Fichero);
            // The script or executable path is quoted so that a BaseDirectory containing spaces
            // stays one argument.
            ProcessStartInfo info = new ProcessStartInfo(Proceso, "\"" + ruta + "\" " + Parametros);
            info.RedirectStandardOutput = true;
            info.UseShellExecute = false;
            // Registry reads and writes of the child process, including those made through the
            // stubs, go to this folder rather than the real registry.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = m_Carpeta;

            Process p = Process.Start(info);
            // Standard output is read to the end before WaitForExit, so a child that fills the
            // pipe buffer cannot block both processes.
            string salida = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            ExitCode = p.ExitCode;
            return salida;
        }

        public void Dispose()
        {
            Directory.Delete(m_Carpeta, true);
        }

        private string Agentes
        {
            // The file is read again on each access, so the value reflects the state after the
            // last run.
            get { return File.ReadAllText(Path.Combine(m_Carpeta, "bin", "agents.config")); }
        }

        private void Preparar(string version)
        {
            int ExitCode;
            // The first argument is the target folder and the second the Exchange version; a
            // nonzero exit fails the test at this point.
            Ejecutar("bash", "exchange.sh", "\"" + m_Carpeta + "\" " + version, out ExitCode);
            Assert.Equal(0, ExitCode);
        }

        private string Desinstalar(string Parametros, out int ExitCode)
        {
            return Ejecutar("mono", "DesinstaladorTransporte.exe", Parametros, out ExitCode);
        }

        [Fact]
        public void Exchange2013DesinstalaLosDosAgentes()
        {
            Preparar("2013");
            int ExitCode;
            string salida = Desinstalar("/u", out ExitCode);

            Assert.Equal(0, ExitCode);
            Assert.Contains("Uninstall-TransportAgent -Identity \"" + SMTP + "\"", salida);
            Assert.Contains("Desinstalador Transporte - End0", salida);
            // On 2013 both ObvoVik agents must be gone while the unrelated agent stays, which
            // shows that only the named entries are removed.
            Assert.DoesNotContain(ROUTING, Agentes);
            Assert.DoesNotContain(SMTP, Agentes);
            Assert.Contains(OTRO, Agentes);
        }

        [Theory]
        [InlineData("2010")]
        [InlineData("2007")]
        public void AntesDe2013SoloDesinstalaElAgenteRouting(string version)
        {
            Preparar(version);
            int ExitCode;
            string salida = Desinstalar("/u", out ExitCode);

            Assert.Equal(0, ExitCode);
            // Before 2013, no command for the SMTP agent may even be printed, and its entry stays
            // in agents.config.
            Assert.DoesNotContain(SMTP, salida);
            Assert.DoesNotContain(ROUTING, Agentes);
            Assert.Contains(SMTP, Agentes);
        }

        [Theory]
        [InlineData("Running")]
        [InlineData("Stopped")]
        public void ReiniciaElServicioDeTransporte(string estado)
        {
            Preparar("2013");
            // Mono stores the service key in lowercase folders, with its values in values.xml.
            string servicio = Path.Combine(m_Carpeta, "LocalMachine", "system", "currentcontrolset", "services", "msexchangetransport", "values.xml");
            // With "Running" the file is left unchanged; with "Stopped" the service starts out
            // stopped.
            File.WriteAllText(servicio, File.ReadAllText(servicio).Replace(">Running<", ">" + estado + "<"));
            int ExitCode;
            string salida = Desinstalar("/u", out ExitCode);

            Assert.DoesNotContain("Exception", salida);
            // Whatever the starting state, the service must end up Running and no exception may be
            // printed.
            Assert.Contains(">Running<", File.ReadAllText(servicio));
        }

        [Fact]
        public void ErroresTerminanConEXIT_FAILURE()
        {
            int ExitCode;
            // With no arguments the program must print the parameter error and exit with 1.
            string salida = Desinstalar("", out ExitCode);
            Assert.Equal(1, ExitCode);
            Assert.Contains("Error parametros", salida);

            // An unsupported version must give exit 1 before any command is printed, leaving
            // agents.config untouched.
            Preparar("2003");
            salida = Desinstalar("/u", out ExitCode);
            Assert.Equal(1, ExitCode);
            Assert.DoesNotContain("Command =", salida);
            Assert.Contains(ROUTING, Agentes);

            Preparar("2013");
            // Deleting the system hive removes the service keys, so the transport role is reported
            // as not installed.
            Directory.Delete(Path.Combine(m_Carpeta, "LocalMachine", "system"), true);
            salida = Desinstalar("/u", out ExitCode);
            Assert.Equal(1, ExitCode);
            Assert.Contains("Exchange ROL transporte instalado = False", salida);
            Assert.Contains(ROUTING, Agentes);

            // Rol de transporte sin complemento de Exchange: los comandos fallan
            Preparar("2013");
            // Without the software hive, no snap-in ApplicationBase is found, and the stub
            // Pipeline rejects every cmdlet with this message.
            Directory.Delete(Path.Combine(m_Carpeta, "LocalMachine", "software"), true);
            salida = Desinstalar("/u", out ExitCode);
            Assert.Equal(1, ExitCode);
            Assert.Contains("Exception = The term 'Uninstall-TransportAgent' is not recognized", salida);
            Assert.Contains(ROUTING, Agentes);
        }

        [Fact]
        public void AgenteYaDesinstaladoNoDetieneLosDemasComandos()
        {
            Preparar("2013");
            // Renaming the SMTP entry makes its Uninstall command find no agent, so the stub
            // queues one error instead of throwing.
            File.WriteAllText(Path.Combine(m_Carpeta, "bin", "agents.config"), Agentes.Replace(SMTP, "Otro agente"));
            int ExitCode;
            string salida = Desinstalar("/u", out ExitCode);

            Assert.Equal(1, ExitCode);
            // The missing agent yields exit 1 and exactly one reported error, yet the Routing
            // agent must still be removed, so later commands keep running.
            Assert.Contains("Error count: 1" + Environment.NewLine + "Transport agent \"" + SMTP + "\" not found.", salida);
            Assert.DoesNotContain(ROUTING, Agentes);
        }
    }
}
