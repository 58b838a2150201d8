/*
 * Adds no members of its own; it only passes the token handler to ApiClient, so the inherited
 * Execute methods can attach and refresh tokens.
 */
using Common;

namespace ApiInterface
{
	public class FileCacheApiClient : ApiClient
	{
		public FileCacheApiClient(ITokenHandler tokenHandler) : base(tokenHandler)
		{
		}
	}
}
