namespace ParseModule
{
    /// <summary>
    /// Decides which messages are logged: those within level, which the start may set.
    /// </summary>
    public static class Log
    {
        public enum Type
        {
            Server
        }

        public enum Verbosity
        {
            Error,
            Entry
        }

        public static Verbosity level = Verbosity.Error;

        public static bool Validate(Type type, Verbosity verbosity)
        {
            return verbosity <= level;
        }
    }
}
