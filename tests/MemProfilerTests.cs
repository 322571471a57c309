/*
 * Tests MemProfiler and MemAssertion by running them under the profiler that profiler.runsettings
 * configures, then reading what that profiler appends to the file named by PROFILERCALLBACK_LOG.
 * Log captures only the text appended during one call, and Assertion wraps it to check an
 * assertion's boolean result as well. Leaky is the type the profiler treats as alive, so
 * assertions on it fail, while assertions on Clean pass. Outer, its nested types and Global<T>
 * exercise how type keys and display texts are formatted. The profiler keeps per-thread state,
 * namely the last snapshot and any open session, so a test that opens a session must also end it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// The tests read the stand-in's shared log, so they run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

// A generic type outside any namespace.
public class Global<T> { }

namespace GaltaVan.NetMemProfiler.Tests
{
	// profiler.runsettings names Leaky in PROFILERCALLBACK_LIVE_TYPES, so the stand-in sees it as alive.
	public class Leaky { }

	public class Clean { }

	public class Outer
	{
		public class Inner { }

		public class G<T> { }
	}

	/// <summary>
	/// Runs the library under the profiler stand-in, with what profiler.runsettings sets, and reads
	/// what the stand-in receives from its log (PROFILERCALLBACK_LOG).
	/// </summary>
	public class MemProfilerTests
	{
		/// <summary>
		/// These pieces build the expected type keys: a full type name, then a comma and the module
		/// file name in lower case, for example "GaltaVan.NetMemProfiler.Tests.Leaky,
		/// galtavan.netmemprofiler.tests.dll".
		/// </summary>
		const string Ns = "GaltaVan.NetMemProfiler.Tests.";
		const string Dll = ", galtavan.netmemprofiler.tests.dll";
		const string Corelib = ", system.private.corelib.dll";
		const string LeakyKey = Ns + "Leaky" + Dll;

		/// <summary>
		/// Returns what the stand-in logged during the call.
		/// </summary>
		static string Log( Action call )
		{
			// A relative PROFILERCALLBACK_LOG is resolved against the current directory; if the
			// variable is unset, GetFullPath receives null and throws.
			string path = Path.GetFullPath( Environment.GetEnvironmentVariable( "PROFILERCALLBACK_LOG" ) );
			// The length recorded before the call lets the read skip everything earlier tests
			// logged; a file that does not exist yet counts as length zero.
			long start = File.Exists( path ) ? new FileInfo( path ).Length : 0;
			call();
			// If nothing was ever logged, the result is an empty string; the AssertionsThread test
			// relies on this through Assert.Empty.
			if( !File.Exists( path ) )
				return "";
			using( FileStream stream = File.OpenRead( path ) )
			{
				// Only bytes appended after start are read, and StreamReader decodes them as
				// UTF-8, which the real-time comment test depends on.
				stream.Seek( start, SeekOrigin.Begin );
				return new StreamReader( stream ).ReadToEnd();
			}
		}

		/// <summary>
		/// Checks the assertion's result and returns what the stand-in logged for it.
		/// </summary>
		static string Assertion( Func<bool> assertion, bool expected )
		{
			// Starting from the opposite of expected means the check passes only if the
			// assertion's own return value was stored.
			bool result = !expected;
			string log = Log( () => result = assertion() );
			Assert.Equal( expected, result );
			return log;
		}

		/// <summary>
		/// Returns the first gcCount value in the log, so "... gcCount=7 ..." gives 7; if the log
		/// has no such field, the match yields no digits and int.Parse throws.
		/// </summary>
		static int GcCountOf( string log )
		{
			return int.Parse( Regex.Match( log, @"gcCount=(\d+)" ).Groups[1].Value );
		}

		/// <summary>
		/// An exception on the new thread is caught and then asserted on the calling thread, so a
		/// failure inside it becomes an ordinary test failure instead of escaping the thread.
		/// </summary>
		static void OnNewThread( Action action )
		{
			Exception error = null;
			Thread thread = new Thread( () => { try { action(); } catch( Exception e ) { error = e; } } );
			thread.Start();
			thread.Join();
			Assert.Null( error );
		}

		/// <summary>
		/// Runs Example as a child process with COR_PROFILER removed or set. When withLibrary is
		/// false, only Example and the library are copied to a temporary folder, leaving the rest
		/// of the test output behind. Only the last case expects profiling.
		/// </summary>
		[Theory]
		[InlineData( null, true, false )]
		[InlineData( "{00000000-0000-0000-0000-000000000000}", true, false )]
		[InlineData( "{fa6880b7-74a8-4593-a3c9-926db8dfd9df}", false, false )]
		[InlineData( "{0fd31215-018a-4225-8856-922470393c6b}", true, true )]
		public void IsProfilingOnlyUnderTheProfilerElseEveryCallDoesNothing( string corProfiler, bool withLibrary, bool profiling )
		{
			// The test process itself must be profiled, since the settings this test copies come
			// from that run.
			Assert.True( MemProfiler.IsProfiling );

			// temp always holds the log path, so the log starts absent in every case; dir is the
			// folder Example.dll is run from.
			string temp = Directory.CreateTempSubdirectory().FullName, dir = AppContext.BaseDirectory;
			if( !withLibrary )
			{
				dir = temp;
				foreach( string file in new[] { "Example.dll", "Example.runtimeconfig.json", "GaltaVan.NetMemProfiler.dll" } )
					File.Copy( Path.Combine( AppContext.BaseDirectory, file ), Path.Combine( dir, file ) );
			}
			string log = Path.Combine( temp, "profilercallback.log" );

			ProcessStartInfo start = new ProcessStartInfo( "dotnet", "\"" + Path.Combine( dir, "Example.dll" ) + "\"" );
			start.RedirectStandardOutput = true;
			// The child's environment starts as a copy of this process's environment, which has
			// COR_PROFILER set; removing it makes the null case run without one.
			start.Environment.Remove( "COR_PROFILER" );
			if( corProfiler != null )
				start.Environment["COR_PROFILER"] = corProfiler;
			// Naming Customer as live makes at least one of Example's assertions return false when
			// the profiler is loaded.
			start.Environment["PROFILERCALLBACK_LIVE_TYPES"] = "Example.Customer, example.dll";
			// The log is placed in the fresh temporary folder, so whether it exists afterwards
			// shows whether the profiler wrote anything.
			start.Environment["PROFILERCALLBACK_LOG"] = log;
			string[] lines;
			using( Process example = Process.Start( start ) )
			{
				// Standard output is read to the end before WaitForExit, so a full pipe cannot
				// block the child.
				lines = example.StandardOutput.ReadToEnd().Split( '\n', StringSplitOptions.RemoveEmptyEntries );
				example.WaitForExit();
				Assert.Equal( 0, example.ExitCode );
			}

			Assert.Equal( "IsProfiling: " + profiling, lines[0] );
			// Without a profiler every assertion line prints True; with one, the live Customer
			// makes at least one print False. "All end with True" is therefore exactly the
			// opposite of profiling.
			Assert.Equal( !profiling, lines.Skip( 1 ).All( line => line.EndsWith( "True" ) ) );
			Assert.Equal( profiling, File.Exists( log ) );
			Directory.Delete( temp, true );
		}

		/// <summary>
		/// A snapshot compares by its GC count. FastSnapShot returns the thread's last full
		/// snapshot, so it equals named. A later full snapshot differs from it, Equals with a plain
		/// int is false, and Empty equals the default value and hashes to 0.
		/// </summary>
		[Fact]
		public void SnapShotsCarryTheirGcCountAndBecomeTheLastOne()
		{
			MemSnapShot named = MemSnapShot.Empty, unnamed = MemSnapShot.Empty;
			Assert.Contains( "CollectFullSnapShot name=[named]", Log( () => named = MemProfiler.FullSnapShot( "named" ) ) );
			MemSnapShot fast = MemProfiler.FastSnapShot();
			Assert.True( fast == named );
			Assert.False( fast != named );
			Assert.True( fast.Equals( named ) );
			Assert.Equal( named.GetHashCode(), fast.GetHashCode() );

			// The new snapshot's GC count is read from what the profiler logged when taking it.
			int count = GcCountOf( Log( () => unnamed = MemProfiler.FullSnapShot() ) );
			Assert.True( unnamed != fast );
			Assert.False( unnamed == fast );
			Assert.False( unnamed.Equals( fast ) );
			Assert.False( unnamed.Equals( count ) );
			Assert.True( unnamed != MemSnapShot.Empty );
			Assert.True( default( MemSnapShot ) == MemSnapShot.Empty );
			Assert.Equal( 0, MemSnapShot.Empty.GetHashCode() );

			// With no snapshot argument, NoNewInstances compares against this thread's last full
			// snapshot, unnamed. The trailing space keeps a count of 12 from matching
			// "cmpGcCount=123".
			Assert.Contains( "cmpGcCount=" + count + " ", Assertion( () => MemAssertion.NoNewInstances( typeof( Clean ) ), true ) );
		}

		[Fact]
		public void RealTimeCommentReachesTheProfiler()
		{
			// The text includes non-ASCII letters and a character outside the Basic Multilingual
			// Plane, which must reach the log intact.
			Assert.Contains( "AddRealTimeComment [Käse ✓ 𝄞]", Log( () => MemProfiler.AddRealTimeComment( "Käse ✓ 𝄞" ) ) );
		}

		/// <summary>
		/// NoInstances covers all threads and compares against no snapshot. Its text depends on
		/// whether one type or an array is given and on includeSubclasses. Any array containing
		/// Leaky fails.
		/// </summary>
		[Fact]
		public void NoInstancesOnAllThreadsWithoutGcComparison()
		{
			// Taking a snapshot first shows that cmpGcCount stays 0 even when a last snapshot
			// exists.
			MemProfiler.FullSnapShot();
			string log = Assertion( () => MemAssertion.NoInstances( typeof( Leaky ) ), false );
			Assert.Contains( "AssertNoInstancesOfTypes snapShot=", log );
			Assert.Contains( "thisThreadOnly=0 includeSubclasses=0 cmpGcCount=0 ", log );
			Assert.Contains( "text=[NoInstances of Type]", log );
			log = Assertion( () => MemAssertion.NoInstances( typeof( Clean ), true ), true );
			Assert.Contains( "thisThreadOnly=0 includeSubclasses=1 cmpGcCount=0 ", log );
			Assert.Contains( "text=[NoInstances of Type (including subclasses)]", log );
			log = Assertion( () => MemAssertion.NoInstances( new[] { typeof( Clean ), typeof( Leaky ) } ), false );
			Assert.Contains( "thisThreadOnly=0 includeSubclasses=0 cmpGcCount=0 ", log );
			Assert.Contains( "text=[NoInstances of Type(s)]", log );
			log = Assertion( () => MemAssertion.NoInstances( new[] { typeof( Clean ) }, true ), true );
			Assert.Contains( "text=[NoInstances of Type(s) (including subclasses)]", log );
		}

		/// <summary>
		/// The overload lambdas are built before CheckOverloads runs and read this field only when
		/// invoked, so they see the snapshot assigned at the start of CheckOverloads.
		/// </summary>
		MemSnapShot since;

		/// <summary>
		/// Checks each overload's entry point, keys, flags, comparison count, text and result: the
		/// count is that of the given snapshot, since, where one is given, else this thread's last.
		/// </summary>
		void CheckOverloads( string entryPoint, string typeKeys, string typesKeys, bool result,
			params (Func<bool> assertion, string text, int thisThreadOnly, int includeSubclasses)[] overloads )
		{
			// Two snapshots are taken so their counts differ. If since has count 5 and "last" has
			// count 6, every "since specified snapshot" overload expects cmpGcCount=5 and every
			// other overload expects 6.
			int sinceCount = GcCountOf( Log( () => since = MemProfiler.FullSnapShot() ) );
			int lastCount = GcCountOf( Log( () => MemProfiler.FullSnapShot( "last" ) ) );
			foreach( var overload in overloads )
			{
				// Overloads whose text names no type are expected to log through
				// AssertNoInstancesExceptOfTypes with empty keys, and to return false because
				// nothing excludes the live Leaky. " of Types" is tested second because " of Type"
				// also matches it.
				bool noTypes = !overload.text.Contains( " of Type" );
				string keys = noTypes ? "" : overload.text.Contains( " of Types" ) ? typesKeys : typeKeys;
				int count = overload.text.Contains( "since specified snapshot" ) ? sinceCount : lastCount;
				string log = Assertion( overload.assertion, noTypes ? false : result );
				Assert.Contains( ( noTypes ? "AssertNoInstancesExceptOfTypes" : entryPoint ) + " snapShot=", log );
				Assert.Contains( "keys=[" + keys + "] thisThreadOnly=" + overload.thisThreadOnly + " includeSubclasses="
					+ overload.includeSubclasses + " cmpGcCount=" + count + " ", log );
				Assert.Contains( "text=[" + overload.text + "]", log );
			}
		}

		/// <summary>
		/// Every type list here contains Leaky, so every overload fails. Overloads without an
		/// AssertionsThread argument log thisThreadOnly=1, and those given All log 0.
		/// </summary>
		[Fact]
		public void NoNewInstancesEveryOverload()
		{
			Type leaky = typeof( Leaky );
			Type[] types = { typeof( Clean ), typeof( Leaky ) };
			CheckOverloads( "AssertNoInstancesOfTypes", LeakyKey, Ns + "Clean" + Dll + "; " + LeakyKey, false,
				( () => MemAssertion.NoNewInstances(), "NoNewInstances in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstances( AssertionsThread.All ), "NoNewInstances.", 0, 0 ),
				( () => MemAssertion.NoNewInstances( leaky ), "NoNewInstances of Type, in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstances( leaky, true ), "NoNewInstances of Type (including subclasses), in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstances( leaky, true, AssertionsThread.All ), "NoNewInstances of Type (including subclasses).", 0, 1 ),
				( () => MemAssertion.NoNewInstances( leaky, AssertionsThread.All ), "NoNewInstances of Type.", 0, 0 ),
				( () => MemAssertion.NoNewInstances( types ), "NoNewInstances of Types, in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstances( types, true ), "NoNewInstances of Types (including subclasses), in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstances( types, true, AssertionsThread.All ), "NoNewInstances of Types (including subclasses).", 0, 1 ),
				( () => MemAssertion.NoNewInstances( types, AssertionsThread.All ), "NoNewInstances of Types.", 0, 0 ),
				( () => MemAssertion.NoNewInstances( since ), "NoNewInstances since specified snapshot in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstances( since, AssertionsThread.All ), "NoNewInstances since specified snapshot.", 0, 0 ),
				( () => MemAssertion.NoNewInstances( since, leaky ), "NoNewInstances of Type, since specified snapshot in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstances( since, leaky, true ), "NoNewInstances of Type (including subclasses), since specified snapshot in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstances( since, leaky, true, AssertionsThread.All ), "NoNewInstances of Type (including subclasses), since specified snapshot.", 0, 1 ),
				( () => MemAssertion.NoNewInstances( since, leaky, AssertionsThread.All ), "NoNewInstances of Type, since specified snapshot.", 0, 0 ),
				( () => MemAssertion.NoNewInstances( since, types ), "NoNewInstances of Types, since specified snapshot in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstances( since, types, true ), "NoNewInstances of Types (including subclasses), since specified snapshot in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstances( since, types, true, AssertionsThread.All ), "NoNewInstances of Types (including subclasses), since specified snapshot.", 0, 1 ),
				( () => MemAssertion.NoNewInstances( since, types, AssertionsThread.All ), "NoNewInstances of Types, since specified snapshot.", 0, 0 ) );
		}

		[Fact]
		public void NoNewInstancesExceptEveryOverload()
		{
			Type leaky = typeof( Leaky );
			Type[] types = { typeof( Clean ), typeof( Leaky ) };
			// Excluding only Clean still leaves the live Leaky counted, so this call fails. Every
			// overload below excludes Leaky and passes.
			Assertion( () => MemAssertion.NoNewInstancesExcept( typeof( Clean ) ), false );
			CheckOverloads( "AssertNoInstancesExceptOfTypes", LeakyKey, Ns + "Clean" + Dll + "; " + LeakyKey, true,
				( () => MemAssertion.NoNewInstancesExcept( leaky ), "NoNewInstancesExcept of Type, in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( leaky, true ), "NoNewInstancesExcept of Type (including subclasses), in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( leaky, true, AssertionsThread.All ), "NoNewInstancesExcept of Type (including subclasses).", 0, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( leaky, AssertionsThread.All ), "NoNewInstancesExcept of Type.", 0, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( types ), "NoNewInstancesExcept of Types, in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( types, true ), "NoNewInstancesExcept of Types (including subclasses), in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( types, true, AssertionsThread.All ), "NoNewInstancesExcept of Types (including subclasses).", 0, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( types, AssertionsThread.All ), "NoNewInstancesExcept of Types.", 0, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( since, leaky ), "NoNewInstancesExcept of Type, since specified snapshot in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( since, leaky, true ), "NoNewInstancesExcept of Type (including subclasses), since specified snapshot in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( since, leaky, true, AssertionsThread.All ), "NoNewInstancesExcept of Type (including subclasses), since specified snapshot.", 0, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( since, leaky, AssertionsThread.All ), "NoNewInstancesExcept of Type, since specified snapshot.", 0, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( since, types ), "NoNewInstancesExcept of Types, since specified snapshot in current thread.", 1, 0 ),
				( () => MemAssertion.NoNewInstancesExcept( since, types, true ), "NoNewInstancesExcept of Types (including subclasses), since specified snapshot in current thread.", 1, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( since, types, true, AssertionsThread.All ), "NoNewInstancesExcept of Types (including subclasses), since specified snapshot.", 0, 1 ),
				( () => MemAssertion.NoNewInstancesExcept( since, types, AssertionsThread.All ), "NoNewInstancesExcept of Types, since specified snapshot.", 0, 0 ) );
		}

		/// <summary>
		/// Inside a session, assertions share one snapshot and report nothing. Disposing the
		/// session reports both failures once, and afterwards a lone failing assertion reports
		/// straight away with leaks=1.
		/// </summary>
		[Fact]
		public void SessionSharesOneSnapShotAndReportsItsLeaksOnceWhenItEnds()
		{
			string inSession = null;
			string log = Log( () =>
			{
				using( MemAssertion.BeginAssertions() )
				{
					inSession = Log( () =>
					{
						Assert.False( MemAssertion.NoInstances( typeof( Leaky ) ) );
						Assert.True( MemAssertion.NoInstances( typeof( Clean ) ) );
						Assert.False( MemAssertion.NoNewInstances( new[] { typeof( Clean ), typeof( Leaky ) } ) );
					} );
				}
			} );
			Assert.DoesNotContain( "ReportMemoryLeaks", inSession );
			// All snapshot ids logged by the three session assertions must reduce to a single
			// distinct value.
			Assert.Single( Regex.Matches( inSession, @"snapShot=(\d+)" ).Select( match => match.Groups[1].Value ).Distinct() );
			// The outer log begins with everything logged inside the session, so the report is
			// appended only on Dispose.
			Assert.StartsWith( inSession, log );
			Assert.Single( Regex.Matches( log, "ReportMemoryLeaks" ) );
			Assert.Contains( "ReportMemoryLeaks leaks=2", log );
			Assert.Contains( "leak: NoInstances of Type [" + Ns + "Leaky]", log );
			// Reported leak texts list types by full name joined with ", ", without module names.
			Assert.Contains( "leak: NoNewInstances of Types, in current thread. [" + Ns + "Clean, " + Ns + "Leaky]", log );

			Assert.Contains( "ReportMemoryLeaks leaks=1", Assertion( () => MemAssertion.NoInstances( typeof( Leaky ) ), false ) );
		}

		/// <summary>
		/// Keys use '+' for nesting, put each generic argument with its own module in brackets, and
		/// give an open generic no arguments. Display texts use '.', angle brackets and "&lt;,&gt;"
		/// for an open generic; several keys are joined with "; " and several types with ", ".
		/// </summary>
		[Fact]
		public void TypeKeysAndTheTextsShownForThem()
		{
			string list = "System.Collections.Generic.List`1[[" + Ns + "Outer+Inner" + Dll + "]]" + Corelib;
			string dictionary = "System.Collections.Generic.Dictionary`2" + Corelib;
			string log = Assertion( () => MemAssertion.NoInstances( typeof( List<Outer.Inner> ) ), true );
			Assert.Contains( "keys=[" + list + "]", log );
			Assert.Contains( "types=[System.Collections.Generic.List<" + Ns + "Outer.Inner>]", log );
			log = Assertion( () => MemAssertion.NoInstances( typeof( Outer.G<int> ) ), true );
			Assert.Contains( "keys=[" + Ns + "Outer+G`1[[System.Int32" + Corelib + "]]" + Dll + "]", log );
			Assert.Contains( "types=[" + Ns + "Outer.G<System.Int32>]", log );
			log = Assertion( () => MemAssertion.NoInstances( typeof( Global<int> ) ), true );
			Assert.Contains( "keys=[Global`1[[System.Int32" + Corelib + "]]" + Dll + "]", log );
			Assert.Contains( "types=[Global<System.Int32>]", log );
			log = Assertion( () => MemAssertion.NoInstances( typeof( Dictionary<string, int> ) ), true );
			Assert.Contains( "keys=[System.Collections.Generic.Dictionary`2[[System.String" + Corelib + "][System.Int32" + Corelib + "]]" + Corelib + "]", log );
			Assert.Contains( "types=[System.Collections.Generic.Dictionary<System.String, System.Int32>]", log );
			log = Assertion( () => MemAssertion.NoInstances( typeof( Dictionary<,> ) ), true );
			Assert.Contains( "keys=[" + dictionary + "]", log );
			Assert.Contains( "types=[System.Collections.Generic.Dictionary<,>]", log );

			// Leaky in the array makes the whole assertion fail, although the other two types pass
			// on their own.
			log = Assertion( () => MemAssertion.NoInstances( new[] { typeof( Leaky ), typeof( List<Outer.Inner> ), typeof( Dictionary<,> ) } ), false );
			Assert.Contains( "keys=[" + LeakyKey + "; " + list + "; " + dictionary + "]", log );
			Assert.Contains( "types=[" + Ns + "Leaky, System.Collections.Generic.List<" + Ns + "Outer.Inner>, System.Collections.Generic.Dictionary<,>]", log );

			// A one-element array takes the single-type path.
			log = Assertion( () => MemAssertion.NoNewInstances( new[] { typeof( Leaky ) } ), false );
			Assert.Contains( "keys=[" + LeakyKey + "]", log );
			Assert.Contains( "text=[NoNewInstances of Type, in current thread.] types=[" + Ns + "Leaky]", log );
			log = Assertion( () => MemAssertion.NoNewInstancesExcept( new[] { typeof( Leaky ) }, AssertionsThread.All ), true );
			Assert.Contains( "text=[NoNewInstancesExcept of Type.] types=[" + Ns + "Leaky]", log );
		}

		/// <summary>
		/// Casting produces an AssertionsThread that is neither All nor the caller's thread. Every
		/// overload given it throws an ArgumentException naming assertionsThread, and the empty log
		/// shows the profiler was never reached.
		/// </summary>
		[Fact]
		public void AssertionsThreadOtherThanCallerOrAllThrowsBeforeTheProfilerIsCalled()
		{
			AssertionsThread other = (AssertionsThread)2;
			Type[] types = { typeof( Clean ), typeof( Leaky ) };
			Assert.Empty( Log( () =>
			{
				Assert.Throws<ArgumentException>( "assertionsThread", () => MemAssertion.NoNewInstances( other ) );
				Assert.Throws<ArgumentException>( "assertionsThread", () => MemAssertion.NoNewInstances( typeof( Clean ), other ) );
				Assert.Throws<ArgumentException>( "assertionsThread", () => MemAssertion.NoNewInstances( types, other ) );
				Assert.Throws<ArgumentException>( "assertionsThread", () => MemAssertion.NoNewInstancesExcept( typeof( Clean ), other ) );
				Assert.Throws<ArgumentException>( "assertionsThread", () => MemAssertion.NoNewInstancesExcept( types, other ) );
			} ) );
		}

		[Fact]
		public void SessionsAndLastSnapShotsArePerThread()
		{
			MemProfiler.FullSnapShot();
			// Left open so that the second BeginAssertions on the same thread can be shown to
			// throw; it is ended at the bottom of the test.
			MemAssertion.BeginAssertions();
			Assert.Throws<InvalidOperationException>( () => MemAssertion.BeginAssertions() );

			// The new thread has no last snapshot, so cmpGcCount is 0. The main thread's session
			// does not cover it, so a failure reports immediately. Ending without a session
			// throws, and the thread can still open and close a session of its own.
			OnNewThread( () =>
			{
				// This thread has no last snapshot and no session of its own.
				Assert.Contains( "cmpGcCount=0 ", Assertion( () => MemAssertion.NoNewInstances( typeof( Clean ) ), true ) );
				Assert.Contains( "ReportMemoryLeaks leaks=1", Assertion( () => MemAssertion.NoInstances( typeof( Leaky ) ), false ) );
				Assert.Throws<InvalidOperationException>( () => MemAssertion.EndAssertions() );
				using( MemAssertion.BeginAssertions() )
				{
				}
			} );

			MemAssertion.EndAssertions();
			// After a session ends, ending again on the same thread throws
			// InvalidOperationException.
			Assert.Throws<InvalidOperationException>( () => MemAssertion.EndAssertions() );
		}
	}
}
