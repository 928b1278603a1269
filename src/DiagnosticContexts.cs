namespace Lantedor.IntrusionExtensions.ICT.Driver
{
    /// <summary>
    /// Contains the string constants that describe the context of a diagnostic
    /// </summary>
    public static class DiagnosticContexts
    {
        /// <summary>
        /// A diagnostic in the context of an AcUnit
        /// </summary>
        public const string AccessControlUnit = "AccessControlUnit";

        /// <summary>
        /// A diagnostic in the context of a Configuration
        /// </summary>
        public const string Configuration = "Configuration";

        /// <summary>
        /// A diagnostic in the context of a Connection
        /// </summary>
        public const string Connection = "Connection";

        /// <summary>
        /// A diagnostic in the context of a Driver
        /// </summary>
        public const string Driver = "Driver";

        /// <summary>
        /// A diagnostic in the context of an Extension
        /// </summary>
        public const string Extension = "Extension";

        /// <summary>
        /// A diagnostic in the context of a connection initialization
        /// </summary>
        public const string Initialization = "Initialization";

        /// <summary>
        /// A diagnostic in the context of a Server
        /// </summary>
        public const string Server = "Server";
    }
}
