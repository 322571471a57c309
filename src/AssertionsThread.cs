#region Using directives


#endregion

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// Selects which threads a leak check waits on before inspecting memory.
    /// </summary>
    public enum AssertionsThread
    {
        Caller,

        All
    }
}
