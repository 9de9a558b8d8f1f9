namespace Microsoft.Speech.Tools.AppDev
{
    /// <summary>
    /// Log that the language model tools write their progress messages to
    /// </summary>
    public interface IAppDevToolsLog
    {
        void LogMessage(string message);
    }
}
