/*
 * Holds an optional number that MemProfiler fills with a GC count or a snapshot id, while Empty
 * and default values hold none.
 */
namespace GaltaVan.NetMemProfiler
{
	/// <summary>
	/// Represents the snapshot of the memory situation when a snapshot is
	/// performed.
	/// </summary>
	public struct MemSnapShot
	{
		private int gcCount;
		private bool hasGcCount;

		internal MemSnapShot( int gcCount )
		{
			this.gcCount = gcCount;
			hasGcCount = true;
		}
		
		public static readonly MemSnapShot Empty = new MemSnapShot();

		internal bool HasGcCount
		{
			get { return hasGcCount; }
		}

		internal int GcCount
		{
			get { return gcCount; }
		}

		public static bool operator == ( MemSnapShot x, MemSnapShot y )
		{
			// Presence is compared first, so Empty never equals a snapshot holding 0, while two
			// empty snapshots are always equal.
			return x.hasGcCount ? y.hasGcCount && x.gcCount == y.gcCount : !y.hasGcCount;
		}

		public static bool operator != ( MemSnapShot x, MemSnapShot y )
		{
			return x.hasGcCount ? !y.hasGcCount || x.gcCount != y.gcCount : y.hasGcCount;
		}

		public override bool Equals( object obj )
		{	
			return (obj is MemSnapShot) ? (MemSnapShot)obj == this : false;
		}
		
		public override int GetHashCode()
		{
			// Empty and a snapshot holding 0 share hash 0.
			return hasGcCount ? gcCount : 0;
		}
	}
}
