// Sustituto de Windows PowerShell con el complemento de Exchange: solo lo que usa DesinstaladorTransporte.
// Un complemento se carga si esta registrado en HKLM\SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns;
// sus cmdlets Disable-TransportAgent y Uninstall-TransportAgent cambian el agents.config de su ApplicationBase.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace System.Management.Automation
{
    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message)
        {
        }
    }

    public class PSObject
    {
        public readonly List<PSPropertyInfo> Properties = new List<PSPropertyInfo>();
    }

    public class PSPropertyInfo
    {
        public string Name;
        public object Value;
    }
}

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        private const string KEY_SNAPINS = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\";

        internal string m_ApplicationBase;

        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            m_ApplicationBase = (string)Registry.GetValue(KEY_SNAPINS + name, "ApplicationBase", null);
            if (m_ApplicationBase == null)
            {
                throw new PSSnapInException("The Windows PowerShell snap-in '" + name + "' is not installed on this computer.");
            }
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(runspaceConfiguration.m_ApplicationBase);
        }
    }

    public class Runspace
    {
        private readonly string m_ApplicationBase;

        internal Runspace(string applicationBase)
        {
            m_ApplicationBase = applicationBase;
        }

        /// <summary>
        /// Open does nothing in this stub; in PowerShell a runspace must be opened before its
        /// pipelines can run.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(m_ApplicationBase);
        }
    }

    public class Command
    {
        internal readonly string m_Texto;

        /// <summary>
        /// isScript is ignored here, and the text is always parsed as a single cmdlet call.
        /// </summary>
        public Command(string command, bool isScript)
        {
            m_Texto = command;
        }
    }

    public class PipelineReader<T>
    {
        internal readonly Queue<T> m_Cola = new Queue<T>();

        public int Count
        {
            get { return m_Cola.Count; }
        }

        public T Read()
        {
            return m_Cola.Dequeue();
        }
    }

    public class Pipeline : IDisposable
    {
        private const string DISABLE = "Disable-TransportAgent";
        private const string UNINSTALL = "Uninstall-TransportAgent";

        private readonly string m_ApplicationBase;

        public readonly Collection<Command> Commands = new Collection<Command>();
        public readonly PipelineReader<object> Error = new PipelineReader<object>();
        public readonly PipelineReader<PSObject> Output = new PipelineReader<PSObject>();

        internal Pipeline(string applicationBase)
        {
            m_ApplicationBase = applicationBase;
        }

        // Los cmdlets de agentes no leen la entrada ni escriben salida
        public Collection<PSObject> Invoke(IEnumerable input)
        {
            foreach (Command comando in Commands)
            {
                Match partes = Regex.Match(comando.m_Texto, @"^(\S+)(?: -Identity ""([^""]*)"")?(?: -confirm:\$false)?$");
                string cmdlet = partes.Groups[1].Value;
                if (m_ApplicationBase == null || (cmdlet != DISABLE && cmdlet != UNINSTALL))
                {
                    // Unknown commands throw InvalidOperationException here, while PowerShell
                    // throws CommandNotFoundException.
                    throw new InvalidOperationException("The term '" + cmdlet + "' is not recognized as the name of a cmdlet.");
                }

                string fichero = Path.Combine(m_ApplicationBase, "agents.config");
                XmlDocument agentes = new XmlDocument();
                agentes.PreserveWhitespace = true;
                agentes.Load(fichero);

                XmlElement agente = null;
                foreach (XmlElement elemento in agentes.SelectNodes("/configuration/mexRuntime/agentList/agent"))
                {
                    if (elemento.GetAttribute("name") == partes.Groups[2].Value)
                    {
                        agente = elemento;
                    }
                }

                if (agente == null)
                {
                    // The error stream gets a plain string here, unlike PowerShell, whose errors
                    // are error records.
                    Error.m_Cola.Enqueue("Transport agent \"" + partes.Groups[2].Value + "\" not found.");
                    continue;
                }

                if (cmdlet == DISABLE)
                {
                    agente.SetAttribute("enabled", "false");
                }
                else
                {
                    agente.ParentNode.RemoveChild(agente);
                }
                agentes.Save(fichero);
            }
            return new Collection<PSObject>();
        }

        public void Dispose()
        {
        }
    }
}
