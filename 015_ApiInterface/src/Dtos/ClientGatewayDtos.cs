/*
 * Response envelope and company DTOs deserialized from gateway replies.
 */
using System;
using System.Reflection;

namespace ApiInterface.Dtos
{
	public class BaseApiResponse<T> where T : class
	{
		/// <summary>
		/// Data starts as a fresh T when T is concrete with a public parameterless constructor, and
		/// as null otherwise; Message starts as "Ok.".
		/// </summary>
		public BaseApiResponse()
		{
			if (typeof(T).GetConstructor(Type.EmptyTypes) != null && !typeof(T).IsAbstract)
				Data = Activator.CreateInstance(typeof(T)) as T;

			Message = "Ok.";
		}

		public T Data { get; set; }
		public string Message { get; set; }
	}

	public class CompanyIdentityDto
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}

	public class CompanyDto : CompanyIdentityDto
	{
        public CompanyDefaultDto CompanyDefault { get; set; }
        public PublicLinkSettingsDto PublicLinkSettings { get; set; }
	}

	public class PublicLinkSettingsDto
	{
		public bool Enabled { get; set; }
	}
}
