/*
 * Holds a user's identity, contact and profile fields as plain settable properties, with no
 * validation or defaults.
 */
namespace ApiInterface.Dtos
{
    public class UserDto
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string AltEmail { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public long LastLoginTime { get; set; }

        public string ProfilePicture { get; set; }

        public string Company { get; set; }
        public string Title { get; set; }
        public string Telephone { get; set; }
        public string AdUser { get; set; }
        /// <summary>
        /// Null until assigned, since no company object is created by default.
        /// </summary>
        public CompanyIdentityDto PrimaryCompany {  get; set; }
    }
}
