/*
 * Client-side user record that extends the API user DTO with a multi-company flag and a domain.
 * The copy constructor takes the listed DTO fields one by one; anything else, including Domain,
 * stays at its default.
 */
using ApiInterface.Dtos;

namespace BRIVABEX.ClientPC.Models
{
    public class UserInfo : UserDto
    {
        public UserInfo()
        {
        }

        public UserInfo(UserDto dto, bool isInMultipleCompanies)
        {
            Id = dto.Id;
            Email = dto.Email;
            AltEmail = dto.AltEmail;
            FirstName = dto.FirstName;
            LastName = dto.LastName;
            LastLoginTime = dto.LastLoginTime;
            ProfilePicture = dto.ProfilePicture;
            Company = dto.Company;
            Title = dto.Title;
            Telephone = dto.Telephone;
            AdUser = dto.AdUser;
            UserInMultipleCompanies = isInMultipleCompanies;
        }

        public bool UserInMultipleCompanies { get; set; }
        public string Domain { get; set; }
    }
}
