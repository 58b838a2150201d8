/*
 * Request and result shapes for public links. ClientGatewayApiClient.CreatePublicLink sends
 * CreatePublicLinkDto as the JSON body and reads PublicLinkResultDto.FullLink from the reply.
 */
using System.Collections.Generic;

namespace ApiInterface.Dtos
{
    public class CreatePublicLinkDto
    {
        public string ShareId { get; set; }
        public string InternalName { get; set; }
		public int DaysToExpire { get; set; }
		public int DownloadLimit { get; set; }
        public string Message { get; set; }
        public bool EnablePassword { get; set; }
        public string Password { get; set; }
        public LinkTypes PublicLinkType { get; set; }
        public List<Collaborator> Collaborators { get; set; }
        public LinkSharingOptions SharingOptions { get; set; }
    }

    public class Collaborator
    {
        /// <summary>
        /// This is the only constructor, so every Collaborator is created with an email value.
        /// </summary>
        public Collaborator(string email)
        {
            Email = email;
        }

        public string Email { get; set; }
    }

    public class PublicLinkDto
    {
        public int Id { get; set; }
		public string FileName { get; set; }
		public bool IsDirectory { get; set; }
        public string Url { get; set; }
    }

    public class PublicLinkResultDto
    {
        public string FullLink { get; set; }
    }
}
