/*
 * Wraps the advapi32 service control manager calls. Each public method opens the local service
 * control manager, works on one service handle and closes every handle it opened in finally
 * blocks, so a failing call still releases them. Each failure becomes a Win32Exception built from
 * the error code that the failing call left. SetLastError = true on each import keeps that code
 * readable through Marshal.GetLastWin32Error.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Dorvetra.IntegrationAgent
{
    /// <summary>
    /// Registers and removes the agent with the Windows service control manager.
    /// </summary>
    public static class ServiceInstaller
    {
        /// <summary>
        /// These are the values of the Win32 service API constants of the same names, passed as
        /// they are to the calls below.
        /// </summary>
        private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
        private const uint SERVICE_ALL_ACCESS = 0xF01FF;
        private const uint SERVICE_WIN32_OWN_PROCESS = 0x10;
        private const uint SERVICE_INTERACTIVE_PROCESS = 0x100;
        private const uint SERVICE_AUTO_START = 0x2;
        private const uint SERVICE_ERROR_NORMAL = 0x1;
        private const uint DELETE = 0x10000;

        /// <summary>
        /// CharSet.Unicode binds the wide-character entry points, so the names and paths pass as
        /// UTF-16 strings.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName, uint access,
            uint serviceType, uint startType, uint errorControl, string binaryPathName, string loadOrderGroup,
            IntPtr tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint access);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        /// <summary>
        /// Installs an automatically started service running binPath under LocalSystem.
        /// </summary>
        public static void Install(string name, string displayName, string binPath, bool interactive)
        {
            // A null machine name and database name open the active database on the local machine.
            // Full access to it normally requires administrator rights, and without them the
            // handle is zero and the exception follows.
            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManager == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                // The interactive flag is ORed into the own-process type, so with interactive set
                // the type is 0x10 | 0x100 = 0x110.
                uint serviceType = SERVICE_WIN32_OWN_PROCESS | (interactive ? SERVICE_INTERACTIVE_PROCESS : 0);
                // The null load order group, dependencies, account and password give a service
                // with no group or dependencies that runs as LocalSystem. A name that is already
                // installed makes CreateService fail, and that error becomes the exception.
                IntPtr service = CreateService(scManager, name, displayName, SERVICE_ALL_ACCESS, serviceType,
                    SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, binPath, null, IntPtr.Zero, null, null, null);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // The service handle is needed only to confirm the creation, so it is closed at
                // once; the manager handle is closed in finally.
                CloseServiceHandle(service);
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }

        /// <summary>
        /// Marks the service for deletion; it is removed once stopped.
        /// </summary>
        public static void Uninstall(string name)
        {
            IntPtr scManager = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
            if (scManager == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                // Only DELETE access is requested, which is all that DeleteService needs.
                IntPtr service = OpenService(scManager, name, DELETE);
                if (service == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                try
                {
                    // A service that is already marked for deletion, or that is missing, makes the
                    // call fail, and that error code becomes the exception.
                    if (!DeleteService(service))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    // The inner finally releases the service handle even when DeleteService
                    // throws, before the outer finally releases the manager.
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scManager);
            }
        }
    }
}
