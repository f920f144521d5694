using System.Runtime.CompilerServices;

namespace HeimToolz
{
    /// <summary>
    /// Arms both bootstraps when the assembly's code is first touched, before the core plug-in is
    /// constructed, so their postfixes sit on HeimToolzPlugin.Awake before it runs.
    /// </summary>
    internal static class ModuleInit
    {
        [ModuleInitializer]
        internal static void Init()
        {
            HeimToolzUnified.RuntimeBootstrap.ModuleInit();
            HeimToolzUpdate110.RuntimePatchBootstrap.ModuleInit();
        }
    }
}
