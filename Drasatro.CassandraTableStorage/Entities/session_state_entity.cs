/*
 * Describes the session_state_entity row for one session within one application: session_id is the
 * partition key and application_name the clustering key, followed by expiry, lock date, lock id
 * and lock flag, time-out, an items string and flags. Expires, LockId and Locked carry
 * SecondaryIndex, so queries may filter on them.
 */
using System;
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
	[Table("session_state_entity"), AllowFiltering]
	public class session_state_entity 
	{
		[PartitionKey(0), Column("session_id")]
		public virtual string SessionId 
		{ 
			get; 
			set; 
		}

		[ClusteringKey(1), Column("application_name")]
		public string ApplicationName 
		{ 
			get; 
			set; 
		}

		[SecondaryIndex, Column("expires")]
		public DateTimeOffset Expires 
		{ 
			get; 
			set; 
		}

		[Column("lock_date")]
		public DateTimeOffset LockDate 
		{ 
			get; 
			set; 
		}

		[Column("lock_id"), SecondaryIndex]
		public int LockId 
		{ 
			get; 
			set; 
		}

		[Column("time_out")]
		public int TimeOut 
		{ 
			get; 
			set; 
		}

		[Column("locked"), SecondaryIndex]
		public bool Locked 
		{ 
			get; 
			set; 
		}

		[Column("session_items")]
		public string SessionItems 
		{ 
			get; 
			set; 
		}

		[Column("flags")]
		public int Flags 
		{ 
			get; 
			set; 
		}
	}
}
