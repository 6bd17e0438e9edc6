using System;
using System.Web;
using System.Web.Security;
using System.Web.Profile;

namespace Drasatro
{
    /// <summary>
    /// Profile properties.
    /// </summary>
    public class ProfileCommon : ProfileBase
    {
        /// <summary>
        /// Your birthdate if entered.
        /// </summary>
        public virtual DateTimeOffset Birthdate
        {
            get { return ((DateTimeOffset)(this.GetPropertyValue("Birthdate"))); }
            set { this.SetPropertyValue("Birthdate", value); }
        }

        /// <summary>
        /// Your gender.
        /// </summary>
        public virtual int Gender
        {
            get { return ((int)(this.GetPropertyValue("Gender"))); }
            set { this.SetPropertyValue("Gender", value); }
        }

        /// <summary>
        /// Your portrait if uploaded.
        /// </summary>
        public virtual string PortraitBlobAddressUri
        {
            get { return ((string)(this.GetPropertyValue("PortraitBlobAddressUri"))); }
            set { this.SetPropertyValue("PortraitBlobAddressUri", value); }
        }

        /// <summary>
        /// Finds the Profile object of the specified user.
        /// </summary>
        /// <param name="username">The username of the specified user.</param>
        /// <returns>Returns the Profile object of the specified user.</returns>
        public virtual ProfileCommon GetProfile(string username)
        {
            return ((ProfileCommon)(ProfileCommon.Create(username)));
        }
    }
}
