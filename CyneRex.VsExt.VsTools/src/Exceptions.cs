using System;

namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Error of the VS tools.
    /// </summary>
    public class VisualStudioToolsException : Exception
    {
        public VisualStudioToolsException(string message) : base(message) { }

        public VisualStudioToolsException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// The Visual Studio setup query API is not registered.
    /// </summary>
    public class VisualStudioNotInstalledException : VisualStudioToolsException
    {
        public VisualStudioNotInstalledException(string message) : base(message) { }
    }

    /// <summary>
    /// regasm could not register the COM data model.
    /// </summary>
    public class RegisterComDataModelException : Exception
    {
        public RegisterComDataModelException(string message) : base(message) { }

        public RegisterComDataModelException(string message, Exception innerException) : base(message, innerException) { }
    }
}
