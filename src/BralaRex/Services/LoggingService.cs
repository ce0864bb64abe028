namespace BralaRex.Services
{
    /// <summary>
    /// Logging helpers for the services. IbtParser.cs imports it statically and uses no member yet.
    /// </summary>
    public static class LoggingService
    {
    }
}
