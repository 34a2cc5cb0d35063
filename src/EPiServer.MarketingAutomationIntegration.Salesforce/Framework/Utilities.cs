/*
 * Reads and writes named cookies on the current ASP.NET request and response. Both methods do
 * nothing when there is no current HTTP context or request. A missing cookie and an empty cookie
 * are both reported as null. Writing always resets the expiry to one year from now.
 */
namespace EPiServer.MarketingAutomationIntegration.Salesforce.Framework
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Web;

	[ExcludeFromCodeCoverage]
	public class Utilities
	{
		public static string GetTrackingCookie(string cookieName)
		{
			// Returning null here lets callers run outside a web request without throwing.
			if (HttpContext.Current == null || HttpContext.Current.Request == null)
				return null;
			var trackingCookie = HttpContext.Current.Request.Cookies[cookieName];

			// A cookie that exists but has an empty value is treated the same as a missing one.
			if (trackingCookie == null || String.IsNullOrEmpty(trackingCookie.Value))
				return null;

			return trackingCookie.Value;
		}

		public static void UpsertTrackingCookie(string cookieName, object value)
		{
			// Null values, or values whose string form is empty, are ignored, so an existing
			// cookie is never blanked.
			if (HttpContext.Current != null && HttpContext.Current.Request != null && value != null && !String.IsNullOrEmpty(value.ToString()))
			{
				var trackingCookie = HttpContext.Current.Request.Cookies[cookieName];
				// If the browser already sent the cookie, that request cookie object is reused and
				// sent back. Set replaces any cookie of the same name already queued on the
				// response instead of adding a second one.
				if (trackingCookie != null)
				{
					trackingCookie.Value = value.ToString();
					trackingCookie.Expires = System.DateTime.Now.AddYears(1);
					HttpContext.Current.Response.Cookies.Set(trackingCookie);
				}
				else
				{
					var newTrackingCookie = new HttpCookie(cookieName) { Value = value.ToString(), Expires = System.DateTime.Now.AddYears(1) };
					HttpContext.Current.Response.Cookies.Add(newTrackingCookie);
				}
			}
		}
	}
}
