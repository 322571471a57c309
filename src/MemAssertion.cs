/*
 * Runs memory assertions for a memory profiler by passing type lists to native functions in the
 * ProfilerCallBack library. Every public check first takes a call-stack id, then builds two
 * strings for each type: a null-terminated reflection-style name for the native side and a
 * readable name for reports. It then asks the native side to check a profiler snapshot. A session
 * opened with BeginAssertions stores one snapshot per thread, which all checks in that session
 * share, and collects failures into a per-thread flag that EndAssertions reports once. Outside a
 * session, each check takes its own fast snapshot and reports a failure immediately. When the
 * profiler is not running, every check returns true without doing any work.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace GaltaVan.NetMemProfiler
{
    /// <summary>
    /// Only static members and a private constructor, so the class is never instantiated; its
    /// per-thread state lives in MemProfiler.ThreadData.
    /// </summary>
    public sealed class MemAssertion
    {
        /// <summary>
        /// Returns false when the assertion fails, and every caller then records a leak. The types
        /// argument is a list of entries, each ending in '\0', and CharSet.Unicode passes all
        /// strings as UTF-16.
        /// </summary>
        [DllImport("ProfilerCallBack", EntryPoint = "AssertNoInstancesOfTypes",
            CharSet=CharSet.Unicode)]
        static extern bool AssertNoInstancesOfTypes(int snapShotId, string types, bool thisThreadOnly, bool includeSubclasses, int cmpGcCount, int callStackId, string assertionText, string typesText);

        /// <summary>
        /// Same parameters as AssertNoInstancesOfTypes. The NoNewInstancesExcept family calls it,
        /// and so does the parameterless NoNewInstances with an empty type list.
        /// </summary>
        [DllImport("ProfilerCallBack", EntryPoint = "AssertNoInstancesExceptOfTypes",
            CharSet=CharSet.Unicode)]
        static extern bool AssertNoInstancesExceptOfTypes(int snapShotId, string types, bool thisThreadOnly, bool includeSubclasses, int cmpGcCount, int callStackId, string assertionText, string typesText);

        /// <summary>
        /// Called from SetMemoryLeakDetected outside a session, or from EndAssertions if the
        /// session recorded a failure.
        /// </summary>
        [DllImport("ProfilerCallBack", EntryPoint = "ReportMemoryLeaks")]
        static extern void ReportMemoryLeaks();

        /// <summary>
        /// Read in each public assertion method, so the stack it identifies is the one that method
        /// runs in.
        /// </summary>
        [DllImport("ProfilerCallBack", EntryPoint = "GetCallStackId")]
        static extern int GetCallStackId();
        

        /// <summary>
        /// Until Init sets this, BeginAssertions takes no snapshot and EndAssertions does not throw
        /// for a missing session.
        /// </summary>
        static bool isInitialized = false;
        /// <summary>
        /// Runs one empty begin/end pair so that both code paths run once. Because isInitialized is
        /// still false during that pair, no snapshot is taken and EndAssertions cannot throw. Later
        /// calls do nothing.
        /// </summary>
        internal static void Init()
        {
            if (!isInitialized)
            {
                // Trig lazy initialization of MemAssertion
                using (AssertionsSession session = BeginAssertions())
                {
                }

                isInitialized = true;
            }
        }


        private MemAssertion() { }


        /// <summary>
        /// Per-thread failure flag for the current session. The getter never creates thread data
        /// and returns false if there is none. The setter creates thread data if needed. Both do
        /// nothing useful when not profiling.
        /// </summary>
        static bool MemoryLeakDetected
        {
            get
            {
                if (MemProfiler.IsProfiling)
                {
                    MemProfiler.ThreadData threadData = MemProfiler.GetThreadData();
                    if (threadData != null)
                        return threadData.memoryLeakDetected;
                }
                return false;
            }
            set
            {
                if (MemProfiler.IsProfiling)
                {
                    MemProfiler.ThreadData threadData = MemProfiler.CreateThreadData();
                    threadData.memoryLeakDetected = value;
                }
            }
        }

        /// <summary>
        /// Reached from every Core method when the native check returns false.
        /// </summary>
        private static void SetMemoryLeakDetected()
        {
            // Outside an assertions session the leak is reported immediately,
            // otherwise it is reported when the session ends.
            if (CurrAssertionsSnapShot == null )
                ReportMemoryLeaks();
            else
                MemoryLeakDetected = true;
        }


        /// <summary>
        /// For the native side the name is lower-cased and mscorlib.dll is replaced by a fixed
        /// name, so "MyLib.DLL" becomes "mylib.dll". For display the module name is returned
        /// unchanged.
        /// </summary>
        static string GetModuleName(System.Reflection.Module module, bool forApi)
        {
            if( forApi )
            {
                string name = module.Name.ToLower();
                if (name == "mscorlib.dll")
                    return "commonlanguageruntimelibrary";

                return name;
            }
            else
            {
                return module.Name;
            }
        }

        /// <summary>
        /// Writes the reflection-style name the native side expects. For example, List&lt;int&gt;
        /// with both modules named mscorlib.dll becomes
        /// "System.Collections.Generic.List`1[[System.Int32, commonlanguageruntimelibrary]],
        /// commonlanguageruntimelibrary". The backtick arity stays in the name.
        /// </summary>
        static void AppendTypeString(Type type, bool includeGenericTypeArgs, bool includeModule, StringBuilder dest )
        {
            if (type.IsNested)
            {
                // Write containing type first, then '+' and this type's own name
                Type containingType = type.DeclaringType;
                // The containing type is written without arguments or module, because
                // GetGenericArguments on the nested type already returns the containing type's
                // arguments, and the module is appended once at the end.
                AppendTypeString(containingType, false, false, dest);
                dest.Append("+" + type.Name);
            }
            else // Nested types "inherit" the namespace from the containing type.
                dest.Append(type.Namespace + (type.Namespace == null ? "" : ".") + type.Name);

            if (includeGenericTypeArgs)
            {
                Type[] genericArgs = type.GetGenericArguments();
                
                if (genericArgs.Length > 0)
                {
                    dest.Append("[");
                    for (int i = 0; i < genericArgs.Length; i++)
                    {
                        dest.Append("[");
                        // Each argument is fully qualified with its own module inside its own
                        // brackets, as in [[A, m][B, m]].
                        AppendTypeString(genericArgs[i], true, true, dest);
                        dest.Append("]");
                    }

                    dest.Append("]");
                }
            }

            if (includeModule)
            {
                // Always follow with comma and lower-case module name
                dest.Append(", ");
                dest.Append(GetModuleName(type.Module, true));
            }
        }

        
        /// <summary>
        /// Builds the display name. For example, Dictionary&lt;string, int&gt; becomes
        /// "System.Collections.Generic.Dictionary&lt;System.String, System.Int32&gt;", and an open
        /// definition becomes "Dictionary&lt;,&gt;". The return value is the number of generic
        /// arguments of this type, its containing types' included.
        /// </summary>
        static int AppendPrettyTypeString(Type type, StringBuilder dest)
        {
            // Counts the generic arguments that the containing levels have already written, so
            // this level writes only the ones it adds. For example, Outer<int>.Inner<string> has
            // arguments [int, string]; Outer writes <System.Int32> and returns 1, so Inner writes
            // only <System.String>.
            int containingTypeGenericArgCount = 0;
            if (type.IsNested)
            {
                // Write containing type first, then '.' and this type's own name without the
                // backtick arity suffix
                Type containingType = type.DeclaringType;
                // DeclaringType is always the open definition, so a constructed nested type
                // passes its leading arguments on to the containing type, which writes them.
                if (containingType.IsGenericTypeDefinition && type.IsConstructedGenericType)
                    containingType = containingType.MakeGenericType(type.GetGenericArguments()[..containingType.GetGenericArguments().Length]);
                containingTypeGenericArgCount = AppendPrettyTypeString(containingType, dest);
                // Split drops the arity suffix, so "Inner`1" becomes "Inner".
                dest.Append("." + type.Name.Split('`')[0]);
            }
            else // Nested types "inherit" the namespace from the containing type.
            {
                string typeName = type.Name;
                // The last backtick is used, so "Dictionary`2" becomes "Dictionary". Names without
                // a backtick are written unchanged.
                int idxBQ = typeName.LastIndexOf('`');
                if (idxBQ >= 0)
                    typeName = typeName.Substring(0, idxBQ);

                dest.Append(type.Namespace + (type.Namespace == null ? "" : ".") + typeName);
            }

            Type[] genericArgs = type.GetGenericArguments();
            // A nested type that adds no arguments of its own, such as Outer<int>.Inner, gets no
            // angle brackets, and the count passed up stays 1.
            if (genericArgs.Length > containingTypeGenericArgCount)
            {
                // For an open definition the argument names are left out and commas are written
                // without spaces, which gives "Dictionary<,>". A constructed type uses ", "
                // between argument names.
                bool isTypeDefinition = type.IsGenericTypeDefinition;                
                dest.Append("<");
                for (int i = containingTypeGenericArgCount; i < genericArgs.Length; i++)
                {
                    if (i > containingTypeGenericArgCount)
                    {
                        if (isTypeDefinition)
                            dest.Append(",");
                        else
                            dest.Append(", ");
                    }

                    // For type definitions, generic pseudotypes are dropped 
                    if (!isTypeDefinition )                        
                        AppendPrettyTypeString(genericArgs[i], dest);
                }
                dest.Append(">");

                // GetGenericArguments on a nested type also includes the containing type's
                // arguments, which the containing type has already written and this level skips.
                containingTypeGenericArgCount = genericArgs.Length;
            }

            // The returned total lets a nested type one level further in know how many arguments
            // have already been written.
            return containingTypeGenericArgCount;
        }

        /// <summary>
        /// With forApi, each entry ends in '\0' and no separator is added; with display, entries
        /// are joined by ", ". For example, string and List&lt;int&gt; for display give
        /// "System.String, System.Collections.Generic.List&lt;System.Int32&gt;". An empty array
        /// gives an empty string.
        /// </summary>
        static string CreateTypesString(Type[] types, bool forApi)
        {
            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < types.Length; i++)
            {
                Type type = types[i];

                if (!forApi && i > 0)
                    sb.Append(", ");
                
                // Constructed generics always take the bracketed path. Open definitions take it
                // only for display, so for the native side they are written as FullName plus
                // module, such as "System.Collections.Generic.List`1, …".
                if (type.IsGenericType && (!forApi || !type.IsGenericTypeDefinition))
                { // Include generic type parameters
                    if (forApi)
                    {
                        AppendTypeString(type, true, true, sb);
                        sb.Append('\0');
                    }
                    else
                    {
                        AppendPrettyTypeString(type, sb);
                    }
                    continue;
                }

                // FullName marks nested types with '+', matching the reflection-style format
                // AppendTypeString writes.
                sb.Append(types[i].FullName);
                
                if( forApi )
                    sb.Append(", " + GetModuleName(types[i].Module, forApi) + '\0');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Formats a single type exactly like one entry of CreateTypesString. For the native side
        /// this includes the trailing '\0', so the native functions receive the same list format
        /// for one type or many.
        /// </summary>
        static string CreateTypeString(Type type, bool forApi)
        {
            if (type.IsGenericType && ( !forApi || !type.IsGenericTypeDefinition))
            { // Include generic type parameters
                StringBuilder sb = new StringBuilder();
                if (forApi)
                {
                    AppendTypeString(type, true, true, sb);
                    sb.Append('\0');
                }
                else
                {
                    AppendPrettyTypeString(type, sb);
                }
                return sb.ToString();
            }
            else
            {
                if (forApi)
                    return type.FullName + ", " + GetModuleName(type.Module, forApi) + '\0';
                else
                    return type.FullName;
            }
        }


        
        /// <summary>
        /// Snapshot of the current thread's open session. A non-null value marks the thread as
        /// inside a session, and null means no session. Reads never create thread data, writes may.
        /// </summary>
        static MemProfiler.InternalMemSnapShot CurrAssertionsSnapShot
        {
            get
            {
                if (MemProfiler.IsProfiling)
                {
                    MemProfiler.ThreadData threadData = MemProfiler.GetThreadData();
                    if (threadData != null)
                        return threadData.currAssertionsSnapShot;
                }

                return null;
            }
            set
            {
                if( MemProfiler.IsProfiling )
                {
                    MemProfiler.ThreadData threadData = MemProfiler.CreateThreadData();
                    threadData.currAssertionsSnapShot = value;
                }
            }
        }


        /// <summary>
        /// Sessions cannot be nested on one thread: a second Begin before End throws. The snapshot
        /// taken here is the one all checks in the session use.
        /// </summary>
        public static AssertionsSession BeginAssertions()
        {
            if (CurrAssertionsSnapShot != null)
                throw new InvalidOperationException("Cannot begin new assertions when assertions are already being performed.");

            // Before Init, no snapshot is stored, so the thread still counts as outside a session.
            if( isInitialized )
                CurrAssertionsSnapShot = MemProfiler.FastInternalSnapShot();

            return new AssertionsSession();
        }

        /// <summary>
        /// After Init, calling this without an open session throws, including a second Dispose of
        /// the same session. Any failure recorded during the session is reported once here, and
        /// then both per-thread values are cleared for the next session.
        /// </summary>
        public static void EndAssertions()
        {
            if (isInitialized && CurrAssertionsSnapShot == null)
                throw new InvalidOperationException("Cannot end assertions unless assertions have been started.");

            if (MemoryLeakDetected)
                ReportMemoryLeaks();

            CurrAssertionsSnapShot = null;
            MemoryLeakDetected = false;
        }


        /// <summary>
        /// Returned by BeginAssertions so a using block ends the session. It holds no state, and
        /// every Dispose calls EndAssertions.
        /// </summary>
        public struct AssertionsSession : IDisposable
        {
            public void Dispose()
            {
                MemAssertion.EndAssertions();
            }
        }



        /// <summary>
        /// The call-stack id is taken in this public method, which NoInlining keeps as its own
        /// frame. When profiling is off, the assertion passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoInstances(Type type)
        {
            if (MemProfiler.IsProfiling)
                return NoInstancesCore(type, false, GetCallStackId());
            else
                return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoInstances(Type type, bool includeSubclasses)
        {
            if (MemProfiler.IsProfiling)
                return NoInstancesCore(type, includeSubclasses, GetCallStackId());
            else
                return true;
        }
            
        /// <summary>
        /// Checks every thread (thisThreadOnly false) and passes 0 as the comparison GC count. The
        /// readable type name is built first and only passed to the native side as report text.
        /// </summary>
        static bool NoInstancesCore(Type type, bool includeSubclasses, int callStackId)
        {
            if (MemProfiler.IsProfiling)
            {
                string assertionText = includeSubclasses ? "NoInstances of Type (including subclasses)" : "NoInstances of Type";

                string typeText = CreateTypeString(type, false);

                // Inside a session the shared session snapshot is used; otherwise a fresh snapshot
                // is taken for this one check.
                MemProfiler.InternalMemSnapShot snapShot = CurrAssertionsSnapShot;
                if (snapShot == null)
                    snapShot = MemProfiler.FastInternalSnapShot();

                // On failure, the leak is either reported at once or flagged for EndAssertions,
                // depending on whether a session is open.
                if (!AssertNoInstancesOfTypes(snapShot.SnapShotId, CreateTypeString(type, true), false, includeSubclasses,
                    0, callStackId, assertionText, typeText))
                {
                    SetMemoryLeakDetected();
                    return false;
                }
                
                // Keep the snapshot alive until the assertion has been performed
                GC.KeepAlive(snapShot);

                return true;
            }
            else
                return true;
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoInstances(Type[] types)
        {
            if (MemProfiler.IsProfiling)
                return NoInstancesCore(types, false, GetCallStackId());
            else
                return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoInstances(Type[] types, bool includeSubclasses)
        {
            if (MemProfiler.IsProfiling)
                return NoInstancesCore(types, includeSubclasses, GetCallStackId());
            else
                return true;
        }


        /// <summary>
        /// Same flow as the single-type NoInstancesCore, but the type strings are built as lists
        /// with CreateTypesString.
        /// </summary>
        static bool NoInstancesCore(Type[] types, bool includeSubclasses, int callStackId)
        {
            if (MemProfiler.IsProfiling)
            {
                string assertionText = includeSubclasses ? "NoInstances of Type(s) (including subclasses)" : "NoInstances of Type(s)";

                string typesText = CreateTypesString(types, false);

                MemProfiler.InternalMemSnapShot snapShot = CurrAssertionsSnapShot;
                if (snapShot == null)
                    snapShot = MemProfiler.FastInternalSnapShot();

                if (!AssertNoInstancesOfTypes(snapShot.SnapShotId, CreateTypesString(types, true), false, includeSubclasses,
                    0, callStackId, assertionText, typesText))
                {
                    SetMemoryLeakDetected();
                    return false;
                }

                // Keep the snapshot alive until the assertion has been performed
                GC.KeepAlive(snapShot);

                return true;
            }
            else
                return true;
        }


        /// <summary>
        /// All NoNewInstances overloads fill in defaults and forward to a helper: MemSnapShot.Empty
        /// when no comparison snapshot is given, AssertionsThread.Caller when no thread scope is
        /// given, and no subclasses. Each overload reads its own call-stack id.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances()
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, AssertionsThread.Caller, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, assertionsThread, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type type)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, type, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type type, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, type, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type type, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, type, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type type, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, type, assertionsThread, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type[] types)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, types, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type[] types, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, types, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type[] types, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, types, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(Type[] types, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(MemSnapShot.Empty, types, assertionsThread, false, GetCallStackId()) : true;
        }

        /// <summary>
        /// The overloads that take a snapshot pass it through, and the helper reads its GC count as
        /// the point to compare against.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, AssertionsThread.Caller, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, assertionsThread, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type type)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, type, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type type, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, type, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type type, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, type, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type type, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, type, assertionsThread, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type[] types)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, types, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type[] types, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, types, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type[] types, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, types, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstances(MemSnapShot comparisonSnapshot, Type[] types, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesHelper(comparisonSnapshot, types, assertionsThread, false, GetCallStackId()) : true;
        }

        /// <summary>
        /// Checks for new instances of any type. The check is built as an Except assertion with an
        /// empty exception list and empty type text. Caller sets thisThreadOnly; All checks all
        /// threads; any other enum value throws before anything is checked.
        /// </summary>
        static bool NoNewInstancesHelper(MemSnapShot sinceSnapshot, AssertionsThread assertionsThread, int callStackId)
        {
            string assertionsText;
            switch (assertionsThread)
            {
                case AssertionsThread.Caller:
                    // This helper tests against MemSnapShot.Empty, while the typed helpers use
                    // HasGcCount to pick the "since specified snapshot" wording.
                    if (sinceSnapshot != MemSnapShot.Empty)
                        assertionsText = "NoNewInstances since specified snapshot in current thread.";
                    else
                        assertionsText = "NoNewInstances in current thread.";
                    break;
                case AssertionsThread.All:
                    if (sinceSnapshot != MemSnapShot.Empty)
                        assertionsText = "NoNewInstances since specified snapshot.";
                    else
                        assertionsText = "NoNewInstances.";
                    break;
                default:
                    throw new ArgumentException("Invalid value supplied for assertionsThread", "assertionsThread");
            }

            // Type.EmptyTypes gives an empty API string, so no type is excepted.
            return NoNewInstancesExceptCore(sinceSnapshot, Type.EmptyTypes, assertionsThread == AssertionsThread.Caller, false, callStackId, assertionsText, "");
        }


        /// <summary>
        /// Picks the report text from the thread scope, from whether the snapshot has a GC count,
        /// and from includeSubclasses, then builds the display name and runs the check. An invalid
        /// AssertionsThread throws ArgumentException.
        /// </summary>
        static bool NoNewInstancesHelper(MemSnapShot comparisonSnapshot, Type type, AssertionsThread assertionsThread, bool includeSubclasses, int callStackId)
        {
            string assertionsText;
            switch (assertionsThread)
            {
                case AssertionsThread.Caller:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstances of Type (including subclasses), since specified snapshot in current thread." : "NoNewInstances of Type, since specified snapshot in current thread.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstances of Type (including subclasses), in current thread." : "NoNewInstances of Type, in current thread.";
                    break;
                case AssertionsThread.All:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstances of Type (including subclasses), since specified snapshot." : "NoNewInstances of Type, since specified snapshot.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstances of Type (including subclasses)." : "NoNewInstances of Type.";
                    break;
                default:
                    throw new ArgumentException("Invalid value supplied for assertionsThread", "assertionsThread");
            }

            return NoNewInstancesCore(comparisonSnapshot, type, assertionsThread == AssertionsThread.Caller, includeSubclasses, callStackId, assertionsText, CreateTypeString(type, false));
        }

        /// <summary>
        /// Same as the single-type helper but with "Types" wording and list strings.
        /// </summary>
        static bool NoNewInstancesHelper(MemSnapShot comparisonSnapshot, Type[] types, AssertionsThread assertionsThread, bool includeSubclasses, int callStackId)
        {
            // A one-element array is handled as a single type, so it gets the "of Type" text and
            // the single-type strings. A null array is not redirected and fails when
            // CreateTypesString reads its Length.
            if( types != null && types.Length == 1 )
                return NoNewInstancesHelper(comparisonSnapshot, types[0], assertionsThread, includeSubclasses, callStackId);

            string assertionsText;
            switch (assertionsThread)
            {
                case AssertionsThread.Caller:
                    if (comparisonSnapshot.HasGcCount )
                        assertionsText = includeSubclasses ? "NoNewInstances of Types (including subclasses), since specified snapshot in current thread." : "NoNewInstances of Types, since specified snapshot in current thread.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstances of Types (including subclasses), in current thread." : "NoNewInstances of Types, in current thread.";
                    break;
                case AssertionsThread.All:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstances of Types (including subclasses), since specified snapshot." : "NoNewInstances of Types, since specified snapshot.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstances of Types (including subclasses)." : "NoNewInstances of Types.";
                    break;
                default:
                    throw new ArgumentException("Invalid value supplied for assertionsThread", "assertionsThread");
            }

            return NoNewInstancesCore(comparisonSnapshot, types, assertionsThread == AssertionsThread.Caller, includeSubclasses, callStackId, assertionsText, CreateTypesString(types, false));
        }

        /// <summary>
        /// Works out which GC count to compare against, then runs AssertNoInstancesOfTypes with the
        /// session snapshot or a fresh one.
        /// </summary>
        static bool NoNewInstancesCore(MemSnapShot comparisonSnapshot, Type type, bool thisThreadOnly, 
            bool includeSubclasses, int callStackId, string assertionsText, string typeText)
        {
            if (MemProfiler.IsProfiling)
            {
                MemProfiler.InternalMemSnapShot snapShot = CurrAssertionsSnapShot;
                if (snapShot == null)
                    snapShot = MemProfiler.FastInternalSnapShot();

                // The supplied snapshot's GC count is used first, then MemProfiler.LastSnapShot's.
                // For example, a snapshot with GcCount 12 passes 12; Empty with a last snapshot at
                // 7 passes 7; with neither, 0 is passed, the same value NoInstances uses.
                int cmpGc = 0;
                if (comparisonSnapshot.HasGcCount)
                    cmpGc = comparisonSnapshot.GcCount;
                else
                {
                    // No snapshot was supplied, compare with the last one
                    MemSnapShot lastCallSnapshot = MemProfiler.LastSnapShot;
                    if (lastCallSnapshot.HasGcCount)
                        cmpGc = lastCallSnapshot.GcCount;
                }

                // Here thisThreadOnly comes from the helper, unlike NoInstancesCore, which always
                // passes false.
                if (!AssertNoInstancesOfTypes(snapShot.SnapShotId, CreateTypeString(type, true), thisThreadOnly, includeSubclasses,
                    cmpGc, callStackId, assertionsText, typeText))
                {
                    SetMemoryLeakDetected();
                    return false;
                }

                // Keep the snapshot alive until the assertion has been performed
                GC.KeepAlive(snapShot);

                return true;
            }
            else
                return true;
        }

        /// <summary>
        /// List version of NoNewInstancesCore with the same fallback order for the GC count:
        /// supplied snapshot, then last snapshot, then 0.
        /// </summary>
        static bool NoNewInstancesCore(MemSnapShot comparisonSnapshot, Type[] types, bool thisThreadOnly,
            bool includeSubclasses, int callStackId, string assertionsText, string typesText)
        {
            if (MemProfiler.IsProfiling)
            {
                MemProfiler.InternalMemSnapShot snapShot = CurrAssertionsSnapShot;
                if (snapShot == null)
                    snapShot = MemProfiler.FastInternalSnapShot();

                int cmpGc = 0;
                if (comparisonSnapshot.HasGcCount)
                    cmpGc = comparisonSnapshot.GcCount;
                else
                {
                    // No snapshot was supplied, compare with the last one
                    MemSnapShot lastCallSnapshot = MemProfiler.LastSnapShot;
                    if (lastCallSnapshot.HasGcCount)
                        cmpGc = lastCallSnapshot.GcCount;
                }

                if (!AssertNoInstancesOfTypes(snapShot.SnapShotId, CreateTypesString(types, true), thisThreadOnly, includeSubclasses,
                    cmpGc, callStackId, assertionsText, typesText))
                {
                    SetMemoryLeakDetected();
                    return false;
                }

                // Keep the snapshot alive until the assertion has been performed
                GC.KeepAlive(snapShot);

                return true;
            }
            else
                return true;
        }



        /// <summary>
        /// The NoNewInstancesExcept overloads use the same default filling as NoNewInstances, but
        /// they forward to the Except helpers, which call the AssertNoInstancesExceptOfTypes native
        /// entry.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type type)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, type, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type type, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, type, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type type, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, type, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type type, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, type, assertionsThread, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type[] types)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, types, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type[] types, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, types, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type[] types, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, types, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(Type[] types, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(MemSnapShot.Empty, types, assertionsThread, false, GetCallStackId()) : true;
        }

        /// <summary>
        /// Overloads with a comparison snapshot; if it has no GC count, the Core method falls back
        /// to MemProfiler.LastSnapShot.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type type)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, type, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type type, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, type, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type type, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, type, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type type, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, type, assertionsThread, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type[] types)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, types, AssertionsThread.Caller, false, GetCallStackId()) : true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type[] types, bool includeSubclasses)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, types, AssertionsThread.Caller, includeSubclasses, GetCallStackId()) : true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type[] types, bool includeSubclasses, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, types, assertionsThread, includeSubclasses, GetCallStackId()) : true;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool NoNewInstancesExcept(MemSnapShot comparisonSnapshot, Type[] types, AssertionsThread assertionsThread)
        {
            return MemProfiler.IsProfiling ? NoNewInstancesExceptHelper(comparisonSnapshot, types, assertionsThread, false, GetCallStackId()) : true;
        }


        /// <summary>
        /// Same text selection as the single-type NoNewInstancesHelper, with "NoNewInstancesExcept"
        /// wording, and it routes to the Except core.
        /// </summary>
        static bool NoNewInstancesExceptHelper(MemSnapShot comparisonSnapshot, Type type, AssertionsThread assertionsThread , bool includeSubclasses, int callStackId)
        {
            string assertionsText;
            switch (assertionsThread)
            {
                case AssertionsThread.Caller:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Type (including subclasses), since specified snapshot in current thread." : "NoNewInstancesExcept of Type, since specified snapshot in current thread.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Type (including subclasses), in current thread." : "NoNewInstancesExcept of Type, in current thread.";
                    break;
                case AssertionsThread.All:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Type (including subclasses), since specified snapshot." : "NoNewInstancesExcept of Type, since specified snapshot.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Type (including subclasses)." : "NoNewInstancesExcept of Type.";
                    break;
                default:
                    throw new ArgumentException("Invalid value supplied for assertionsThread", "assertionsThread");
            }

            return NoNewInstancesExceptCore(comparisonSnapshot, type, assertionsThread == AssertionsThread.Caller, includeSubclasses, callStackId, assertionsText, CreateTypeString(type, false));
        }

        /// <summary>
        /// A one-element array is handled as a single type here too; larger or empty arrays use the
        /// "Types" wording and list strings.
        /// </summary>
        static bool NoNewInstancesExceptHelper(MemSnapShot comparisonSnapshot, Type[] types, AssertionsThread assertionsThread, bool includeSubclasses, int callStackId)
        {
            if( types != null && types.Length == 1 )
                return NoNewInstancesExceptHelper(comparisonSnapshot, types[0], assertionsThread, includeSubclasses, callStackId);

            string assertionsText;
            switch (assertionsThread)
            {
                case AssertionsThread.Caller:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Types (including subclasses), since specified snapshot in current thread." : "NoNewInstancesExcept of Types, since specified snapshot in current thread.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Types (including subclasses), in current thread." : "NoNewInstancesExcept of Types, in current thread.";
                    break;
                case AssertionsThread.All:
                    if (comparisonSnapshot.HasGcCount)
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Types (including subclasses), since specified snapshot." : "NoNewInstancesExcept of Types, since specified snapshot.";
                    else
                        assertionsText = includeSubclasses ? "NoNewInstancesExcept of Types (including subclasses)." : "NoNewInstancesExcept of Types.";
                    break;
                default:
                    throw new ArgumentException("Invalid value supplied for assertionsThread", "assertionsThread");
            }

            return NoNewInstancesExceptCore(comparisonSnapshot, types, assertionsThread == AssertionsThread.Caller, includeSubclasses, callStackId, assertionsText, CreateTypesString(types, false));
        }


        /// <summary>
        /// Same snapshot choice and GC-count fallback as NoNewInstancesCore; only the native entry
        /// differs.
        /// </summary>
        static bool NoNewInstancesExceptCore(MemSnapShot comparisonSnapshot, Type type, bool thisThreadOnly,
            bool includeSubclasses, int callStackId, string assertionsText, string typeText)
        {
            if (MemProfiler.IsProfiling)
            {
                MemProfiler.InternalMemSnapShot snapShot = CurrAssertionsSnapShot;
                if (snapShot == null)
                    snapShot = MemProfiler.FastInternalSnapShot();

                int cmpGc = 0;
                if (comparisonSnapshot.HasGcCount)
                    cmpGc = comparisonSnapshot.GcCount;
                else
                {
                    // No snapshot was supplied, compare with the last one
                    MemSnapShot lastCallSnapshot = MemProfiler.LastSnapShot;
                    if (lastCallSnapshot.HasGcCount)
                        cmpGc = lastCallSnapshot.GcCount;
                }
                    

                // A false result is recorded through SetMemoryLeakDetected, the same way as for
                // the other assertion kinds.
                if (!AssertNoInstancesExceptOfTypes(snapShot.SnapShotId, CreateTypeString(type, true), thisThreadOnly, includeSubclasses,
                    cmpGc, callStackId, assertionsText, typeText))
                {
                    SetMemoryLeakDetected();
                    return false;
                }

                // Keep the snapshot alive until the assertion has been performed
                GC.KeepAlive(snapShot);

                return true;
            }
            else
                return true;

        }
        
        /// <summary>
        /// List version, also reached by the parameterless NoNewInstances with an empty array,
        /// whose API string is empty.
        /// </summary>
        static bool NoNewInstancesExceptCore(MemSnapShot comparisonSnapshot, Type[] types, bool thisThreadOnly,
            bool includeSubclasses, int callStackId, string assertionsText, string typesText)
        {
            if (MemProfiler.IsProfiling)
            {
                MemProfiler.InternalMemSnapShot snapShot = CurrAssertionsSnapShot;
                if( snapShot == null )
                    snapShot = MemProfiler.FastInternalSnapShot();

                int cmpGc = 0;
                if (comparisonSnapshot.HasGcCount)
                    cmpGc = comparisonSnapshot.GcCount;
                else
                {
                    // No snapshot was supplied, compare with the last one
                    MemSnapShot lastCallSnapshot = MemProfiler.LastSnapShot;
                    if (lastCallSnapshot.HasGcCount)
                        cmpGc = lastCallSnapshot.GcCount;
                }

                if (!AssertNoInstancesExceptOfTypes(snapShot.SnapShotId, CreateTypesString(types, true), thisThreadOnly, includeSubclasses,
                    cmpGc, callStackId, assertionsText, typesText))
                {
                    SetMemoryLeakDetected();
                    return false;
                }
                
                // Keep the snapshot alive until the assertion has been performed
                GC.KeepAlive(snapShot);

                return true;
            }
            else
                return true;
        }
    }
}
