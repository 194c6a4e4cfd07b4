namespace AssemblyUpdater.Application
{
    /// <summary>
    /// Exit codes. 0 and values from 8 up to 127 mean success; 128 and above mean an error.
    /// </summary>
    public struct ReturnValues
    {
        public const byte Success = 0; // General success
        public const byte FirstSuccessStatus = 8; // First number only for successful status (no error)
        public const byte UpToDate = 9;
        /// <summary>
        /// Equals 10.
        /// </summary>
        public const byte ContainsUpdaterConfigurations = FirstSuccessStatus+2;
        public const byte UpdatesApplied = FirstSuccessStatus+3; // Updates applied

        public const byte FirstErrorStatus = 128; // First number only for error status (no success)
        public const byte InvalidCommandLine = 129; // Command line error
        public const byte OperationCancelled = 130;
        public const byte InternalError = 131; // Internal error occurred
    }
}
