/*
 * Maps a user account row of the user_entity table: credentials, password question and answer,
 * approval and lock-out state, failure counters with their window starts, activity and profile
 * dates, and a roles string. ApplicationName and Username are clustering keys 1 and 2, and Email,
 * LastActivityDate, IsDeleted, IsProfileDeleted and Roles carry SecondaryIndex. Both constructors
 * end in the TableServiceEntity constructor, and the parameterless one passes it a freshly
 * generated GUID string.
 */
using System;
using Cassandra.Data.Linq;

namespace Drasatro.CassandraTableStorage.Entities
{
	[Table("user_entity"), AllowFiltering]
    public class user_entity : TableServiceEntity
    {
        /// <summary>
        /// Passes the given string straight to the TableServiceEntity constructor and sets nothing
        /// else, so every property declared here keeps its default until it is assigned.
        /// </summary>
        public user_entity(string partitionKey)
            : base(partitionKey
            )
        {

        }

        /// <summary>
        /// Guid.NewGuid().ToString() gives the hyphenated 36-character form and a different value
        /// on each call, so two entities built this way never receive the same string.
        /// </summary>
        public user_entity()
            : this(Guid.NewGuid().ToString())
        {

        }



        /// <summary>
        /// Clustering index 1 puts application_name ahead of username (index 2) in the clustering
        /// order.
        /// </summary>
        [ClusteringKey(1), Column("application_name")]
        public string ApplicationName
        {
            get;
            set;
        }

        [ClusteringKey(2), Column("username")]
        public string Username
        {
            get;
            set;
        }

        [Column("password")]
        public string Password
        {
            get;
            set;
        }

        [Column("email"), SecondaryIndex]
        public string Email
        {
            get;
            set;
        }

        [Column("password_question")]
        public string PasswordQuestion
        {
            get;
            set;
        }

        [Column("password_answer")]
        public string PasswordAnswer
        {
            get;
            set;
        }

        [Column("is_approved")]
        public bool IsApproved
        {
            get;
            set;
        }

        [Column("comment")]
        public string Comment
        {
            get;
            set;
        }

        /// <summary>
        /// A DateTimeOffset column that is never assigned holds default(DateTimeOffset), which is
        /// year 1 with a zero offset and not null; this also applies to the other date columns
        /// below.
        /// </summary>
        [Column("creation_date")]
        public DateTimeOffset CreationDate
        {
            get;
            set;
        }

        [Column("last_login_date")]
        public DateTimeOffset LastLoginDate
        {
            get;
            set;
        }

        [Column("last_password_changed_date")]
        public DateTimeOffset LastPasswordChangedDate
        {
            get;
            set;
        }

        [Column("last_activity_date"), SecondaryIndex]
        public DateTimeOffset LastActivityDate
        {
            get;
            set;
        }

        [Column("is_locked_out")]
        public bool IsLockedOut
        {
            get;
            set;
        }

        [Column("last_locked_out_date")]
        public DateTimeOffset LastLockedOutDate
        {
            get;
            set;
        }

        /// <summary>
        /// No code here ties a failure count to its window-start column or resets it. Both are
        /// plain values that whoever writes the row has to keep in step.
        /// </summary>
        [Column("failed_password_attempt_count")]
        public int FailedPasswordAttemptCount
        {
            get;
            set;
        }

        [Column("failed_password_attempt_window_start")]
        public DateTimeOffset FailedPasswordAttemptWindowStart
        {
            get;
            set;
        }

        [Column("failed_password_answer_attempt_count")]
        public int FailedPasswordAnswerAttemptCount
        {
            get;
            set;
        }

        [Column("failed_password_answer_attempt_window_start")]
        public DateTimeOffset FailedPasswordAnswerAttemptWindowStart
        {
            get;
            set;
        }

        [Column("is_deleted"), SecondaryIndex]
        public bool IsDeleted
        {
            get;
            set;
        }

        [SecondaryIndex, Column("is_profile_deleted")]
        public bool IsProfileDeleted
        {
            get;
            set;
        }

        [Column("gender")]
        public int Gender
        {
            get;
            set;
        }
        
        [Column("last_profile_updated_date")]
        public DateTimeOffset LastProfileUpdatedDate
        {
            get;
            set;
        }
        
        [Column("birthday")]
        public DateTimeOffset Birthday
        {
            get;
            set;
        }
        
        [Column("portrait_blob_address_uri")]
        public string PortraitBlobAddressUri
        {
            get;
            set;
        }

		/// <summary>
		/// Roles is a single string column, not a collection, so several roles have to share one
		/// value in whatever format the writer chooses.
		/// </summary>
		[Column("roles"), SecondaryIndex]
		public string Roles 
		{ 
			get; 
			set; 
		}
	}
}
