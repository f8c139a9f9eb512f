using System;

namespace CrmToOnlineExecutable
{
    public enum EntryType
    {
        Error,
        Warning,
        Information,
    }

    public delegate void ExecutionEndedEventHandler(Plugin plugin);

    public delegate string GetProgressValue();

    /// <summary>
    /// As a struct, a PlugInStep is copied on assignment and when passed by value, so changing a
    /// copy's fields leaves the original unchanged.
    /// </summary>
    public struct PlugInStep
    {
        #region Public Fields

        public string Entity;
        public Guid Id;
        public string MessageName;

        public string PlugInName;

        public int Stage;

        #endregion Public Fields
    }

    public delegate void SetProgressDescription(string text, int level);

    public delegate void SetProgressValue(int value, int level);

    public enum StoppingPoint
    {
        /// <summary>
        /// Never has the value zero, so a StoppingPoint that was never set equals Never.
        /// </summary>
        Never,
        OnErrors,
        OnWarnings,
        Always
    }

    /// <summary>
    /// Each named value other than None and All is one distinct bit, so values combine with bitwise
    /// OR and are tested with bitwise AND.
    /// </summary>
    [Flags]
    public enum Tracing
    {
        /// <summary>
        /// Zero is the default, so an unset Tracing value equals None.
        /// </summary>
        None = 0,
        FunctionCalls = 1,
        Data = 2,
        ServerCalls = 4,
        Configuration = 8,
        FileAccess = 16,
        Metadata = 32,
        /// <summary>
        /// ~0 sets every bit, so All also contains any bit not named here.
        /// </summary>
        All = ~0
    }

    public delegate void WriteError(string value);

    public delegate void WriteLog(string value);
}
