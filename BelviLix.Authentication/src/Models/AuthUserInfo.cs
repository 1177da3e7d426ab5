/*
 * Read-only user details built by AuthSession.UserInfo.
 */
namespace BelviLix.Authentication.Models
{
    public struct AuthUserInfo
    {
        #region Constructors 

        /// <summary>
        /// Name arrives already joined as first name, a space and last name; a session that is not
        /// signed in yields default with all fields null.
        /// </summary>
        public AuthUserInfo(string id, string name, string email)
        {
            Id = id;
            Name = name;
            Email = email;
        }

        #endregion



        #region Properties 

        /// <summary>
        /// Id
        /// </summary>
        public string Id { get; }


        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; }


        /// <summary>
        /// Email adress
        /// </summary>
        public string Email { get; }

        #endregion
    }
}
