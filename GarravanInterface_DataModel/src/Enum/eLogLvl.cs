namespace GarravanInterface_DataModel.Enum
{
    /// <summary> Lower is more important: the log drops a message whose level is greater than the one set </summary>
    public enum eLogLvl
    {
        /// <summary>
        /// Aliases share a value, so Enum.Parse accepts every spelling, but ToString may print any
        /// name of that value.
        /// </summary>
        FATAL, Fatal = FATAL, fatal = FATAL,
        EXCEPTION,
        ERROR, Error = ERROR,
        WARN, Warn = WARN, WARNING = WARN, Warning = WARN,
        GOOD,
        INFO, Info = INFO, Log = INFO,
        DEBUG, Debug = DEBUG, debug = DEBUG,
        TRACE, Trace = TRACE, Finer = TRACE, INTENSIVE = TRACE,
        Verbose, detailiert = Verbose, Finest = Verbose, FULL = Verbose, intern = Verbose
    }
}
