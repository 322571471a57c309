using System;
using System.Collections.Generic;
using GaltaVan.NetMemProfiler;

namespace Example
{
	class Customer { }

	class Order { }

	/// <summary>
	/// Asserts on two classes of its own and prints each result. Under a profiler (COR_PROFILER) an
	/// assertion on a class named in PROFILERCALLBACK_LIVE_TYPES returns false and is reported as a
	/// leak; without one every call returns true.
	/// </summary>
	static class Program
	{
		static void Main()
		{
			Console.WriteLine( "IsProfiling: " + MemProfiler.IsProfiling );
			MemSnapShot snapShot = MemProfiler.FastSnapShot();

			List<object> kept = new List<object> { new Customer(), new Customer(), new Order() };

			Console.WriteLine( "NoNewInstances(snapShot, Customer): " + MemAssertion.NoNewInstances( snapShot, typeof( Customer ) ) );
			Console.WriteLine( "NoInstances(Order): " + MemAssertion.NoInstances( typeof( Order ) ) );
			Console.WriteLine( "NoNewInstancesExcept(Customer): " + MemAssertion.NoNewInstancesExcept( typeof( Customer ) ) );

			using( MemAssertion.BeginAssertions() )
			{
				Console.WriteLine( "In session, NoInstances(Customer): " + MemAssertion.NoInstances( typeof( Customer ) ) );
				Console.WriteLine( "In session, NoNewInstances(Customer, Order; All): " + MemAssertion.NoNewInstances( new Type[] { typeof( Customer ), typeof( Order ) }, AssertionsThread.All ) );
			}

			MemSnapShot fullSnapShot = MemProfiler.FullSnapShot( "End of example" );
			Console.WriteLine( "FullSnapShot(\"End of example\") is Empty: " + ( fullSnapShot == MemSnapShot.Empty ) );
			MemProfiler.AddRealTimeComment( "Example done with " + kept.Count + " objects kept" );
			GC.KeepAlive( kept );
		}
	}
}
