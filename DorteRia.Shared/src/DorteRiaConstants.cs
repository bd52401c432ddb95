/*
 * Names and paths shared by the app and the supervisor service.
 */
namespace DorteRia.Shared;

public static class DorteRiaConstants
{
    public const string AppDisplayName = "DorteRia";
    public const string ServiceName = "DorteRiaSupervisor";
    public const string SupervisorPipeName = "DorteRia.Supervisor";
    public const string StartupRegistryValueName = "DorteRia";

    /// <summary>
    /// Resolves under the machine-wide common application data folder, so all users and the service
    /// share one data directory and database file.
    /// </summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "DorteRia");

    public static string DatabasePath => Path.Combine(DataDirectory, "dorteria.db");

    /// <summary>
    /// The Local prefix limits the mutex to the current session. The user-name suffix gives each
    /// user their own single instance.
    /// </summary>
    public static string SingleInstanceMutexName => "Local\\DorteRia.SingleInstance." + Environment.UserName;

    public static string SingleInstancePipeName => "DorteRia.Activate." + Environment.UserName;
}
