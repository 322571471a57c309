using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// Provides access to the memory profiling engine.
	/// </summary>
	public sealed class MemProfiler
	{
		private static object syncRoot = new object();

		[DllImport( "ProfilerCallBack", EntryPoint="IsProfilerActive" )]
		static extern bool IsProfilerActive();

		private static bool isProfiling;
		
		private static LocalDataStoreSlot threadDataSlot;

		internal sealed class ThreadData
		{
			internal MemSnapShot lastSnapShot;
			
			internal InternalMemSnapShot currAssertionsSnapShot;
			
			internal bool memoryLeakDetected;
		};

		private MemProfiler()
		{	
			
		}

		/// <summary>
		/// Native calls are made only when COR_PROFILER names one of these two profiler GUIDs, so
		/// the ProfilerCallBack DLL is not loaded otherwise. If the DLL is missing or access is
		/// denied, the exception is swallowed and isProfiling stays false, so every public call
		/// does nothing.
		/// </summary>
		static MemProfiler()
		{
			try
			{
				string cor_profiler = Environment.GetEnvironmentVariable("COR_PROFILER");
				if( cor_profiler != null )
				{
					cor_profiler = cor_profiler.ToUpper();
					if( cor_profiler=="{FA6880B7-74A8-4593-A3C9-926DB8DFD9DF}"
						|| cor_profiler=="{0FD31215-018A-4225-8856-922470393C6B}" )
					{
						isProfiling = MemProfiler.IsProfilerActive();
						if( isProfiling )
						{
                            // The slot is allocated only while profiling, so every use of
                            // threadDataSlot must be guarded by isProfiling.
                            threadDataSlot = Thread.AllocateDataSlot();
                            MemAssertion.Init();
						}
					}
				}
			}
            catch( System.Security.SecurityException )
			{
				// Just ignore security exceptions
			}
            catch( System.DllNotFoundException )
            {
                // Just ignore exceptions loading the dll
            }
		}

		/// <summary>
		/// Returns this thread's data, creating it on first use; each thread gets its own instance.
		/// </summary>
		internal static MemProfiler.ThreadData CreateThreadData()
		{
			if( !isProfiling )
				throw new InvalidOperationException( "Cannot create thread data when not profiling.");

			ThreadData data = Thread.GetData( threadDataSlot ) as ThreadData;
			if( data == null )
			{
				data = new ThreadData();
				Thread.SetData( threadDataSlot, data );
			}
	
			return data;
		}

		internal static MemProfiler.ThreadData GetThreadData()
		{
			// Without the isProfiling check the slot would be unallocated.
			return isProfiling ? Thread.GetData( threadDataSlot ) as ThreadData : null;
		}

		/// <summary>
		/// Gets a value indicating whether memory profiling is active.
		/// </summary>
		public static bool IsProfiling
		{
			get	{ return isProfiling; }
		}

		[DllImport( "ProfilerCallBack", EntryPoint="CollectFastSnapShot" )]
		private static extern int CollectFastSnapShot();

		[DllImport( "ProfilerCallBack", EntryPoint="GetGcCount" )]
		private static extern int GetGcCount();

		/// <summary>
		/// Creates a fast snapshot of the memory situation.
		/// </summary>
		public static MemSnapShot FastSnapShot()
		{
			if( !isProfiling )
				return MemSnapShot.Empty;

			MemSnapShot snapShot = MemSnapShot.Empty;

			// The lock keeps native snapshot calls from different threads from interleaving.
			lock( syncRoot )
			{
				ThreadData data = CreateThreadData();

				// Clear last snapshot.
				data.lastSnapShot = new MemSnapShot();
			
				int gcCount = GetGcCount();

				data.lastSnapShot = new MemSnapShot( gcCount );

				snapShot = data.lastSnapShot;
			}

			return snapShot;
		}

		internal static MemSnapShot LastSnapShot
		{
			get 
			{
				if( ! isProfiling ) 
					return MemSnapShot.Empty;
				
				ThreadData data = GetThreadData();
				if( data != null )
				{
					return data.lastSnapShot;
				}

				return MemSnapShot.Empty;
			}
		}

		/// <summary>
		/// Owns a native snapshot id; the finalizer releases it, so the native snapshot lives as
		/// long as this object is reachable.
		/// </summary>
		internal sealed class InternalMemSnapShot
		{
			private int snapShotId;

			[DllImport( "ProfilerCallBack", EntryPoint="ReleaseSnapShot" )]
			static extern void ReleaseSnapShot( int snapShotId );
	
			internal InternalMemSnapShot( int snapShotId )
			{
				this.snapShotId = snapShotId;
			}

			internal int SnapShotId
			{
				get { return snapShotId; }
			}

			~InternalMemSnapShot()
			{
				ReleaseSnapShot( snapShotId );
			}
		};

		internal static InternalMemSnapShot FastInternalSnapShot()
		{
			InternalMemSnapShot snapShot = null;
			lock( syncRoot )
			{
				// Run GC to give more correct results.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
			
				int snapShotId = CollectFastSnapShot();
				snapShot = new InternalMemSnapShot( snapShotId );
			}

			return snapShot;
		}

		[DllImport( "ProfilerCallBack", EntryPoint="CollectFullSnapShot", 
             CharSet=CharSet.Unicode )]
		private static extern int CollectFullSnapShot( string snapShotName );

		/// <summary>
		/// Creates a full snapshot of the memory situation.
		/// </summary>
		public static MemSnapShot FullSnapShot()
		{	
			if( !isProfiling )
				return MemSnapShot.Empty;

			MemSnapShot snapShot = MemSnapShot.Empty;

			lock( syncRoot )
			{
				ThreadData data = CreateThreadData();

				// Clear last snapshot.
				data.lastSnapShot = new MemSnapShot();
			
				// Run GC to give more correct results.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				
				int snapShotId = CollectFullSnapShot(null);

				data.lastSnapShot = new MemSnapShot( snapShotId );

				snapShot = data.lastSnapShot;
			}

			return snapShot;
		}

		/// <summary>
		/// Creates a full snapshot of the memory situation.
		/// </summary>
		/// <param name="snapShotName">The name of the snap shot. This can be null or an empty string.</param>
		/// <returns>A full MemSnapShot for the current memory snapshot.</returns>
		public static MemSnapShot FullSnapShot( string snapShotName )
		{
			if( !isProfiling )
				return MemSnapShot.Empty;

			MemSnapShot snapShot = MemSnapShot.Empty;

			lock( syncRoot )
			{
				ThreadData data = CreateThreadData();

				// Clear last snapshot.
				data.lastSnapShot = new MemSnapShot();
			
				// Run GC to give more correct results.
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
				
				int snapShotId = CollectFullSnapShot(snapShotName);

				data.lastSnapShot = new MemSnapShot( snapShotId );

				snapShot = data.lastSnapShot;
			}

			return snapShot;
		}

		[DllImport( "ProfilerCallBack", EntryPoint="AddRealTimeCommentCore", 
             CharSet=CharSet.Unicode )]
		private static extern
		void AddRealTimeCommentCore( string comment );

		/// <summary>
		/// Sends the comment to the real-time view only while profiling; otherwise it is dropped.
		/// </summary>
		public static void AddRealTimeComment( string comment )
		{
			if( isProfiling )
				AddRealTimeCommentCore( comment );
		}
	}
}
