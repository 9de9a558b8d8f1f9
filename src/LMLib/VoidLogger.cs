namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Log that discards every message
    /// </summary>
    public class VoidLogger : IAppDevToolsLog
    {
        public void LogMessage(string message)
        {
        }
    }
}
