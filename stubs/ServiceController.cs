// Sustituto del control de servicios de Windows (System.ServiceProcess): solo lo que usa ReiniciarServicio.
// El estado de un servicio es el valor Status de HKLM\SYSTEM\CurrentControlSet\Services\<nombre>;
// sin ese valor el servicio esta parado, y sin esa clave no existe.
using System;
using System.Threading;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController
    {
        private const string KEY_SERVICES = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\";

        private readonly string m_Nombre;

        public ServiceController(string name)
        {
            m_Nombre = name;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                object estado = Registry.GetValue(KEY_SERVICES + m_Nombre, "Status", "Stopped");
                if (estado == null)
                {
                    throw new InvalidOperationException("Service " + m_Nombre + " was not found on this computer.");
                }
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)estado);
            }
        }

        public void Stop()
        {
            if (Status == ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot stop service " + m_Nombre + ": it is not started.");
            }
            // The status becomes Stopped at once in this stub, while Windows first reports
            // StopPending.
            Registry.SetValue(KEY_SERVICES + m_Nombre, "Status", ServiceControllerStatus.Stopped.ToString());
        }

        public void Start()
        {
            if (Status != ServiceControllerStatus.Stopped)
            {
                throw new InvalidOperationException("Cannot start service " + m_Nombre + ": it is not stopped.");
            }
            // Start sets Running at once here, while Windows reports StartPending until the
            // service is up.
            Registry.SetValue(KEY_SERVICES + m_Nombre, "Status", ServiceControllerStatus.Running.ToString());
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime limite = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= limite)
                {
                    throw new TimeoutException("The service did not reach status " + desiredStatus + " in time.");
                }
                Thread.Sleep(250);
            }
        }
    }
}
