/*
 * Ignores the form it is given and only asks Startup.ModuleInitializer to prepare the runtime.
 */
namespace MessageBoxUi
{
    using System.Runtime.CompilerServices;

    internal partial class ProgressForm
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PrepareForm(object form)
        {
            Startup.ModuleInitializer.PrepareRuntime();
        }
    }
}
