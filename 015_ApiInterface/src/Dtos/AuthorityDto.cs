/*
 * Carries the authority string that UmbrellaApiClient.GetAuthorityUrl reads.
 */
namespace ApiInterface.Dtos
{
	public class AuthorityDto
	{
		public string Authority { get; set; }
	}
}
