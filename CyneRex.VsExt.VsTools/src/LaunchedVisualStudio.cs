namespace CyneRex.VsExt.VsTools
{
    /// <summary>
    /// Expects COM interop object of type EnvDTE.DTE
    /// </summary>
    public class LaunchedVisualStudio
    {
        /// <summary>
        /// Expects COM interop object of type EnvDTE.DTE
        /// </summary>
        public object Dte
        {
            get;
            private set;
        }

        /// <summary>
        /// The initializer is always overwritten by the constructor, so a null passed in replaces
        /// this default.
        /// </summary>
        public int? SignalRPort { get; private set; } = DataModel.VsIntegrationConst.VsExtensionBadPort;

        public LaunchedVisualStudio(object dte, int? signalRPort)
        {
            Dte = dte;
            SignalRPort = signalRPort;
        }  
    }

    /// <summary>
    /// Connection to Visual Studio
    /// </summary>
    public class VisualStudioConnection: LaunchedVisualStudio
    {

        public DataModel.IVsHub Client
        {
            get;
            set;
        }

        /// <summary>
        /// Copies the DTE object and port from an existing instance; vs must not be null.
        /// </summary>
        public VisualStudioConnection(LaunchedVisualStudio vs, DataModel.IVsHub client)
            :base(vs.Dte, vs.SignalRPort)
        {
            Client = client;
        }
    }
}
