using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.Win32;
using System.ServiceProcess;


namespace ObvoVik.Exchange.TransportAgent
{
    internal class DesinstaladorTransporte
    {
        private const int EXIT_SUCCESS = 0;
        private const int EXIT_FAILURE = 1;

        // Constantes Registry
        private const string HKLM = @"HKEY_LOCAL_MACHINE\";

        private const string TRANSPORT_ROUTING_AGENT = "ObvoVik for Exchange Servers Routing Agent";
        private const string TRANSPORT_SMTP_AGENT = "ObvoVik for Exchange Servers SMTP Agent";
        private const string AGENT_ROUTING_FACTORY = "ObvoVik.Exchange.TransportAgent.PSINExRoutingAgentFactory";
        private const string AGENT_SMTP_FACTORY = "ObvoVik.Exchange.TransportAgent.PSINExSMTPReceiveAgentFactory";
        private const string POWERSHELL2007 = @"Microsoft.Exchange.Management.PowerShell.Admin";
        private const string POWERSHELL2010 = @"Microsoft.Exchange.Management.PowerShell.E2010";
        private const string EXCHANGE_TRANPORTE64_SERVICE = @"MSExchangeTransport";

        private const string KEY_POWERSHELL2010 = HKLM + @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\Microsoft.Exchange.Management.PowerShell.E2010";
        private const string KEY_POWERSHELL2007 = HKLM + @"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\Microsoft.Exchange.Management.PowerShell.Admin";
        private const string KEY_EXCHANGE_SETUP = HKLM + @"SOFTWARE\Microsoft\Exchange\Setup";
        private const string KEY_EXCHANGE_MSEXCHANGETRANSPORT = HKLM + @"SYSTEM\CurrentControlSet\Services\MSExchangeTransport";
        private const string VALUE_NEWESTBUILD = "NewestBuild";
        private const string VALUE_VERSION = "Version";
        private const string VALUE_IMAGEPATH = "ImagePath";

        /// <summary>
        /// Values are ordered by release because callers compare with &gt;= to mean "this version
        /// or later". Keep new entries in ascending order.
        /// </summary>
        private enum ExchangeVersion
        {
            unknown = 0,
            v2003 = 1,
            v2007 = 2,
            v2010 = 3,
            v2013 = 4
        };

        private static ExchangeVersion m_ExchangeVersion;
        private static bool m_ExchangeInstalado;

        private static int Main(string[] args)
        {
            Output("Desinstalador Transporte - Begin");

            // Exactly one argument is required. Otherwise the program exits with 1 before reading
            // the registry.
            if (args.GetLength(0) != 1 )
            {
                Output("Desinstalador Transporte - Error parametros EXIT_FAILURE");
                return EXIT_FAILURE;
            }
  
            int ExitCode = EXIT_FAILURE;
            try
            {
                m_ExchangeInstalado = EstaExchangeInstalado();
                if (m_ExchangeInstalado)
                {
                    GetVersionExchange(out m_ExchangeVersion);
                }

                // Exchange 2003 ends here with exit code 1, before any command runs and without
                // the closing log line.
                if ( m_ExchangeVersion == ExchangeVersion.v2003)
                {
                    return EXIT_FAILURE;
                }

                bool bCorrect = false;
                string Command;
                StringCollection Commands;

                // With no transport role, bCorrect stays false, so the exit code is 1 even though
                // nothing was removed.
                if ( m_ExchangeInstalado )
                {
                    bCorrect = true;

                    // Desinstalar el rol de Transporte
                    GetCommandDesactivar(out Command, true);
                    Commands = new StringCollection();
                    Commands.Add(Command);

                    // The >= tests rely on the enum order. m_ExchangeVersion stays at its default,
                    // unknown, when the transport role is absent.
                    if (m_ExchangeVersion >= ExchangeVersion.v2013)
                    {
                        GetCommandDesactivar(out Command, false);
                        Commands.Add(Command);
                    }

                    GetCommandDesinstalar(out Command, true);
                    Commands.Add(Command);

                    if (m_ExchangeVersion >= ExchangeVersion.v2013)
                    {
                        GetCommandDesinstalar(out Command, false);
                        Commands.Add(Command);
                    }
                    
                    bCorrect = EjecutarComandosExchange(Commands);
                    // The restart runs even when a command failed. It catches its own exceptions,
                    // so it never changes the exit code.
                    ReiniciarServicio(EXCHANGE_TRANPORTE64_SERVICE);
                } 
                
                ExitCode = (bCorrect) ? EXIT_SUCCESS : EXIT_FAILURE;
            }
            catch (Exception e)
            {
                Output("Exception = " + e.Message); 
            }

            Output("Desinstalador Transporte - End" + ExitCode);

            return ExitCode;
        }

        /// <summary>
        /// The result only tells whether the process started. The child's exit code is not checked.
        /// </summary>
        private static bool EjecutarComando(string Process, string Parameters)
        {
            bool Resultado = false;
            try
            {
                Output("Process = " + Process);
                Output("Parameters = " + Parameters);

                ProcessStartInfo processStartInfo = new ProcessStartInfo(Process, Parameters);
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;

                Process p = new Process();
                p.StartInfo = processStartInfo;
                Resultado = p.Start();

                // ReadToEnd blocks until the child closes its standard output.
                string msg = p.StandardOutput.ReadToEnd();
                Output(msg);
            }
            catch (Exception e)
            {
                Output("Exception = " + e.Message);
                Resultado = false;
            }
            return Resultado;
        }

        /// <summary>
        /// Waits up to 5 minutes for a pending state to settle. A stopped or stopping service is
        /// only started. Running or paused services are stopped and then started. A wait timeout
        /// throws and is logged, and the start is skipped.
        /// </summary>
        private static void ReiniciarServicio(string servicio)
        {
            ServiceController service = new ServiceController(servicio);
            try
            {
                bool doStart = true;
                switch (service.Status)
                {
                    case ServiceControllerStatus.ContinuePending:
                        service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));
                        break;
                    case ServiceControllerStatus.PausePending:
                        service.WaitForStatus(ServiceControllerStatus.Paused, new TimeSpan(0, 5, 0));
                        break;
                    case ServiceControllerStatus.StartPending:
                        service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 5, 0));
                        break;
                    case ServiceControllerStatus.StopPending:
                        service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
                        doStart = false;
                        break;
                    case ServiceControllerStatus.Stopped:
                        doStart = false;
                        break;
                }
                if (doStart)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 5, 0));
                }
                service.Start();
            }
            catch (Exception e)
            {
                Output("Exception = " + e.Message);
            }
        }

        private static void GetCommandDesinstalar(out string Command, bool routing)
        {
            // Builds, for example: Uninstall-TransportAgent -Identity "ObvoVik for Exchange
            // Servers Routing Agent" -confirm:$false. -confirm:$false suppresses the prompt, which
            // would otherwise stall a non-interactive run.
            Command = @"Uninstall-TransportAgent -Identity """;
            if (routing)
            {
                Command += TRANSPORT_ROUTING_AGENT;
            }
            else
            {
                Command += TRANSPORT_SMTP_AGENT;
            }
            Command += @""" -confirm:$false";
        }

        private static void GetCommandDesactivar(out string Command, bool routing)
        {
            // Same form as the uninstall command, but with Disable-TransportAgent.
            Command = @"Disable-TransportAgent -Identity """;
            if (routing)
            {
                Command += TRANSPORT_ROUTING_AGENT;
            }
            else
            {
                Command += TRANSPORT_SMTP_AGENT;
            }

            Command += @""" -confirm:$false";
        }

        private static void GetVersionExchange(out ExchangeVersion version)
        {
            try
            {
                string m_Version;

                // Registry.GetValue returns null when the key is missing and the "error" default
                // when only the value is missing, so both cases mean not found.
                m_Version = (string)Registry.GetValue(KEY_POWERSHELL2010, VALUE_VERSION, "error");
                if (m_Version != null && m_Version != "error")
                {
                    if (m_Version == "14.0.0.0")
                    {
                        version = ExchangeVersion.v2010;
                    }
                    else
                    {
                        version = ExchangeVersion.v2013;
                    }
                }
                else
                {
                    m_Version = (string)Registry.GetValue(KEY_POWERSHELL2007, VALUE_VERSION, "error");
                    if (m_Version != null && m_Version != "error")
                    {
                        version = ExchangeVersion.v2007;
                    }
                    else
                    {
                        int m_NewestBuild = 0;
                        object tmp = Registry.GetValue(KEY_EXCHANGE_SETUP, VALUE_NEWESTBUILD, null);
                        if (!(tmp is null))
                        {
                            // A NewestBuild value that is not a DWORD makes this cast throw. The
                            // catch below then reports unknown.
                            m_NewestBuild = (int) tmp;
                        }

                        // Only this exact build maps to v2003. Any other build, or a missing value
                        // (left at 0), gives unknown.
                        if (m_NewestBuild == 6944)
                        {
                            version = ExchangeVersion.v2003;
                        }
                        else
                        {
                            version = ExchangeVersion.unknown;
                        }

                    }
                }
            }
            catch (Exception e)
            {
                Output("Exception = " + e.Message);
                version = ExchangeVersion.unknown;
            }
          
            Output("Exchange version = " + version.ToString()); 
        }

        private static bool EstaExchangeInstalado()
        {
            bool Resultado = false;

            try
            {
                string m_ImagePath;

                // The transport role counts as installed only if its service key has an ImagePath
                // value.
                m_ImagePath = (string)Registry.GetValue(KEY_EXCHANGE_MSEXCHANGETRANSPORT, VALUE_IMAGEPATH, "error");

                if (m_ImagePath != null && m_ImagePath != "error")
                {
                    Resultado = true;
                }
            }
            catch (Exception e)
            {
                Output("Exception = " + e.Message);
                Resultado = false;
            }

            Output("Exchange ROL transporte instalado = " + Resultado);
            return Resultado;
        }

        /// <summary>
        /// Returns false if any command writes to the error stream or throws. The remaining
        /// commands still run, each in its own pipeline.
        /// </summary>
        private static bool EjecutarComandosExchange(System.Collections.Specialized.StringCollection ExchangeCommands)
        {
            bool Resultado = true;
            try
            {
                RunspaceConfiguration runspaceConfiguration = RunspaceConfiguration.Create();
                PSSnapInException snapInException = null;
                // For unknown versions no Exchange snap-in is loaded, so the agent cmdlets will
                // not resolve.
                if (m_ExchangeVersion == ExchangeVersion.v2007)
                {
                    runspaceConfiguration.AddPSSnapIn(POWERSHELL2007, out snapInException);
                }
                else if (m_ExchangeVersion >= ExchangeVersion.v2010)
                {
                    runspaceConfiguration.AddPSSnapIn(POWERSHELL2010, out snapInException);
                }

                Runspace runspace = RunspaceFactory.CreateRunspace(runspaceConfiguration);
                runspace.Open();

                Pipeline pipeInstall = null;

                foreach (string Command in ExchangeCommands)
                {
                    // isScript is true, so the whole string is parsed as PowerShell, quotes and
                    // switches included.
                    System.Management.Automation.Runspaces.Command commandInstall = new System.Management.Automation.Runspaces.Command(Command, true);

                    Output("Command = " + Command);

                    try
                    {
                        pipeInstall = runspace.CreatePipeline();
                        pipeInstall.Commands.Add(commandInstall);

                        System.Collections.ObjectModel.Collection<PSObject> psOutput = pipeInstall.Invoke(Command);

                        PipelineReader<object> error = pipeInstall.Error;
                        if (error != null && error.Count > 0)
                        {
                            Output("Error count: " + error.Count.ToString());
                            // Only the first error record is logged. The count shows how many
                            // there were.
                            Output(error.Read().ToString());
                            Resultado = false;
                        }

                        PipelineReader<PSObject> outputs = pipeInstall.Output;
                        if (outputs != null && outputs.Count > 0)
                        {
                            Output("Output count: " + outputs.Count.ToString());
                            Output(outputs.Read().ToString());
                        }

                        foreach (var getPsOutput in psOutput)
                        {
                            foreach (var item in getPsOutput.Properties)
                            {
                                Output(item.Name + " = " + item.Value);
                            }
                        }

                        pipeInstall.Dispose();
                        pipeInstall = null;
                    }
                    catch (Exception e)
                    {
                        Output("Exception = " + e.Message);
                        Resultado = false;
                    }
                    commandInstall = null;
                }

                runspace.Close();

            }
            catch (Exception e)
            {
                Output("Exception = " + e.Message);
                Resultado = false;
            }
            return Resultado;
        }

        private static void Output(String MessageString)
        {
            System.Console.WriteLine(MessageString);
        }
    }
}
