/*
 * Plain response and link DTOs with no behavior. JsonResponse<T> has the same Data and Message
 * shape as BaseApiResponse, but it is abstract and sets no defaults.
 */
using System;

namespace ApiInterface
{
	public class GeneralResponce
	{
		public String ResponceMessage { get; set; }
	}

	public class CreateDirectLinkResponse : GeneralResponce
	{
		public Boolean responce { get; set; }
		public String LinkId;
	}

	public class DirectLinkUrl
	{
		public String DomainToken { get; set; }
		public String DirectLinkId { get; set; }
		public String UserId { get; set; }
	}	

	public abstract class JsonResponse<T>
		where T : class
	{
		public T Data { get; set; }
		public String Message { get; set; }
	}
}
