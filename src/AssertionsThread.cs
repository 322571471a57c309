#region Using directives


#endregion

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// Selects which threads' new instances an assertion checks: the calling thread's (Caller) or all (All).
    /// </summary>
    public enum AssertionsThread
    {
        Caller,

        All
    }
}
